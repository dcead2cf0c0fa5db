/*
 * Lists the numeric result codes that describe the outcome of an activation request, with values
 * grouped by range.
 */
using System.Diagnostics.CodeAnalysis;

namespace WDActivation
{
    public enum ActivationResultCode
    {
        /// <summary>
        /// The 1xx values are successes; AuthenticateServer requires a matching signed valcode for
        /// ActivateSuccess and QueryByInstallIDVerfified.
        /// </summary>
        ActivateSuccess = 100,
        QueryByInstallIDVerfified = 101,

        // These are for automatic activation
        AutoActivateExistingCode = 102,
        AutoActivateNewCode = 103,
        QueryBySerialSuccess = 104,

        // Deactivation 
        DeactivateSuccess = 105,
        DeactivateAlreadyInactive = 106,

        // Update InstallationID
        UpdateInstallIDSuccess = 107,

        /// <summary>
        /// The 2xx values are server-reported rejections; ActivateValidNoRecord also goes through
        /// the valcode check in AuthenticateServer.
        /// </summary>
        ActivateInvalidCode = 200,
        ActivateValidCodeInvalidEmail = 201,
        ActivateValidNoRecord = 202,
        ActivateValidExceedsLicense = 203,
        ActivateValidDeactivatedInstall = 204,
        ActivateInstallIDNotFound = 205,
        ActivateInstallIDDeactivated = 206,

        ActivateInvalidEmail = 210,

        // Revalidate using InstallID
        ActivateInvalidInstallID = 220,

        // Current machine name has non-English character
        ActivateInvalidComputerName = 230,

        // Automate Activation Error codes/Results
        AutoActivateInvalidName = 240,
        AutoActivateVerifyEmailRequired = 250,
        AutoActivateExceedsLicense = 251,
        AutoActivateValidCodeInvalidEmail = 252,
        AutoActivateInvalidSerial = 253,
        AutoActivateInvalidPIDModel = 254,
        AutoActivateDeactivatedCode = 255,

        QueryBySerialInvalidPIDModelSerial = 260,

        DeactivateCodeEmailNotFound = 270,
        UpdateInvalidCodeInstallID = 280,
        /// <summary>
        /// The 3xx values mean the server answered but could not process the request.
        /// </summary>
        SystemError = 300,
        SystemMaintenance = 301,
        /// <summary>
        /// Values of 1000 and above are outside the server's 1xx-3xx groups; the 1100-range names
        /// mark outcomes that carry a temporary activation.
        /// </summary>
        Success = 1000,
        ValidNoRecordTempActivated = 1100,

        SystemErrorTempActivated = 1101,
        SystemMaintenanceTempActivated = 1102,

        NoInternetTempActivated = 1103,

        /// <summary>
        /// Catch-all value for an outcome that matches no other code.
        /// </summary>
        UnknownError = 2000,

        // Client side result code (no response from server received)
        NoInternetAccess = 2101,
        /// <summary>
        /// Validation.Validate itself only produces NoInternetAccess from this client-side group.
        /// </summary>
        ConnectionError = 2102,
        TimeoutError = 2103,
    }
}
