/*
 * Declares the callback signature that reports free days, whether a trial started and whether the
 * product is activated, plus the enum naming each request kind sent to the activation server.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using WDException;
using WDIO;
using WDLocale;
using WDRegistry;
using WDUtilities;

namespace WDActivation
{
    // Delegate for event handler that's fired upon successful validation 
    public delegate void ActivationInfoHandler(int freeDays, bool trialStarted, bool isActivated);

    /// <summary>
    /// Validation.ActivationParamInfo holds one query template per value, and Validation.Validate
    /// picks the XML response type from it.
    /// </summary>
    public enum ActivationOperation
    {
        ManualActivation = 0,
        PurchaseActivation,
        PurchaseActivation2,
        RevalidateActivation,
        QueryByInstallID,
        QueryBySerialNo,
        ActCodeBySerial,
        Deactivate,
        UpdateInstallID,
        PurchaseActivationRetry,
        RevalidateActivationRetry
    }
}
