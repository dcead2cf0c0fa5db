/*
 * Converts result code strings into ActivationResultCode values and defines result types that pair
 * such a code with the fields each activation or query operation returns.
 */
using System;

namespace WDActivation
{
    public class ActivationCodes
    {
        #region GetActivationResultCode
        public static ActivationResultCode GetActivationResultCode(string code)
        {
            // Enum.Parse matches member names case-sensitively and also accepts numeric strings;
            // an unmatched name throws ArgumentException and null throws ArgumentNullException.
            return (ActivationResultCode)Enum.Parse(typeof(ActivationResultCode), code);
        }
        #endregion
    }

    public class Result
    {
        public ActivationResultCode Code { get; set; }
    }

    public class ActivateResult : Result
    {
        public string ActCode { get; set; }
        public string RemainingLicense { get; set; }
    }

    public class QueryByInstallIDResult : Result
    {
        public string ActCode { get; set; }
        public string Email { get; set; }
    }

    public class QueryBySerialResult : Result
    {
        public string SerialStatus { get; set; }
    }
}
