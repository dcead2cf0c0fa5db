/*
 * Manages a program's activation and free-trial state as static, lazily loaded properties that are
 * read from and written back to a data file through RegistrySettings. Each setter skips unchanged
 * values and persists the rest, and some setters also cascade: clearing Activated wipes the code
 * and trial days, and clearing TempActivated resets the retry counter. Activation calls go through
 * Validate to a server, and GetActivationState maps the answer to full activation, temporary
 * activation with an hourly retry timer, or rejection. The installation ID is a SHA-256 hash built
 * from hardware identifiers and can be migrated on the server. Every change ends in
 * NotifyActivationInfo, which raises ActivationInfo for listeners.
 */
using System;
using System.Linq;
using System.Text;
using System.Configuration;
using System.Security.Cryptography;
using System.Management;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using WDException;
using WDIO;
using WDLocale;
using WDNet;
using WDRegistry;

namespace WDActivation
{
    /// <summary>
    /// All members are static, so the cached fields act as one process-wide state shared by the UI
    /// callers and by the timer and task callbacks.
    /// </summary>
    public class Activation
    {
        #region Protected Constant

        /// <summary>
        /// Composite format template: {0} takes the installation ID, {1} the locale and {2} the
        /// numeric geo ID, as filled by GetPurchaseURL. It is used only when the PurchaseURL app
        /// setting is missing or empty.
        /// </summary>
        protected const string PURCHASE_URL = "http://purchase.example/store/country.asp?InstallID={0}&locale={1}&country={2}";

        #endregion

        #region Event

        /// <summary>
        /// Subscribers receive days left, whether the trial started and whether the software is
        /// activated. It is raised only through the NotifyActivationInfo overloads.
        /// </summary>
        public static event ActivationInfoHandler ActivationInfo;

        /// <summary>
        /// Reports the current state. FreeTrialDaysLeft is evaluated first, and that read can
        /// itself mark the trial expired through CheckIfExpired.
        /// </summary>
        public static void NotifyActivationInfo()
        {
            Activation.NotifyActivationInfo(FreeTrialDaysLeft, FreeTrialStarted, Activated);
        }

        /// <summary>
        /// Sets Activated before notifying, so listeners see state that is already persisted.
        /// Passing false clears the stored activation code through the Activated setter.
        /// </summary>
        public static void NotifyActivationInfo(bool activated)
        {
            Activation.Activated = activated;

            if (activated)
            {
                // An activated install reports Int32.MaxValue days and a started trial, whatever
                // the real trial dates are.
                Activation.NotifyActivationInfo(Int32.MaxValue, true, true);
            }
            else
            {
                Activation.NotifyActivationInfo(FreeTrialDaysLeft, FreeTrialStarted, false);
            }
        }

        /// <summary>
        /// Both the event and its log line are skipped when no handler is attached.
        /// </summary>
        public static void NotifyActivationInfo(int days, bool trialStarted, bool activated)
        {
            if (null != Activation.ActivationInfo)
            {
                Activation.ActivationInfo(days, trialStarted, activated);

                EventLogger.Singleton.LogInformation("Activation.NotifyActivationInfo", String.Format("Days={0}, trial started={1}, activated={2}", days, trialStarted.ToString(), activated.ToString()));
            }
        }

        #endregion

        #region Activation settings (names in registry)

        /// <summary>
        /// Null means not resolved yet. Once the getter or setter stores any string, including
        /// String.Empty, the config lookup never runs again.
        /// </summary>
        private static string _activationDataPath = null;

        /// <summary>
        /// Every persisted property below passes this path to RegistrySettings, so the first read
        /// of any of them resolves it.
        /// </summary>
        public static string ActivationDataPath
        {
            get
            {
                if (null == _activationDataPath)
                {
                    // The file name can come from the ActivationDataFile app setting. A missing or
                    // empty setting falls back to the default name below.
                    string path = ConfigurationManager.AppSettings["ActivationDataFile"];
                    if (String.IsNullOrEmpty(path))
                    {
                        path = "WDPA.dat";
                    }

                    // The field is assigned before CheckActivationStatus runs, so nested reads of
                    // ActivationDataPath (for example from LastCheckTime) return this cached value
                    // instead of re-entering this branch.
                    _activationDataPath = Path.Combine(System.Environment.SystemDirectory, path);

                    // A missing data file triggers a server lookup by installation ID. That lookup
                    // runs on a background task and can restore a previous activation.
                    if (!File.Exists(_activationDataPath))
                    {
                        CheckActivationStatus();
                    }
                }

                return _activationDataPath;
            }
            // Null or empty is stored as String.Empty, which the getter treats as resolved, so the
            // system-directory default is not applied afterwards.
            set
            {
                _activationDataPath = String.IsNullOrEmpty(value) ? String.Empty : value;
            }
        }

        /// <summary>
        /// Null until first read. The value is derived from ActivationCode rather than stored on
        /// its own.
        /// </summary>
        private static bool? _activated;

        /// <summary>
        /// An uncached read is true only when a non-empty activation code is stored. A false result
        /// also forces TempActivated to false, which persists that flag and resets the retry hours.
        /// </summary>
        public static bool Activated
        {
            get
            {
                if (!Activation._activated.HasValue)
                {
                    if (!String.IsNullOrEmpty(Activation.ActivationCode))
                    {
                        Activation._activated = true;
                    }
                }

                if (!Activation._activated.HasValue)
                {
                    Activation._activated = false;
                }

                if (!Activation._activated.Value)
                {
                    Activation.TempActivated = false;
                }

                return Activation._activated.Value;
            }
            // A repeated value returns early, so the clearing steps below run only on a real
            // change or on the first assignment.
            set
            {
                if (Activation._activated.HasValue)
                {
                    if (value == Activation._activated.Value)
                    {
                        return;
                    }
                }

                Activation._activated = value;

                // Deactivating empties the stored code. It sets trial days to -1, which
                // CheckIfExpired leaves alone, so this alone does not mark the trial expired.
                if (!Activation._activated.Value)
                {
                    Activation.ActivationCode = null;
                    Activation.FreeTrialDaysLeft = -1;
                }
            }
        }

        /// <summary>
        /// Set while activation is accepted only provisionally (server unreachable or no record),
        /// pending the hourly revalidation in DoValidationTimer.
        /// </summary>
        private static bool? _tempActivated;

        public static bool TempActivated
        {
            get
            {
                if (!Activation._tempActivated.HasValue)
                {
                    Activation._tempActivated = RegistrySettings.GetTempActivated(ActivationDataPath);
                }

                return Activation._tempActivated.Value;
            }
            set
            {
                if (Activation._tempActivated.HasValue)
                {
                    if (value == Activation._tempActivated.Value)
                    {
                        return;
                    }
                }

                Activation._tempActivated = value;
                // The flag is persisted before the check below, so a restart keeps the provisional
                // state.
                RegistrySettings.SetTempActivated(ActivationDataPath, Activation._tempActivated.Value);

                // Leaving provisional activation zeroes the hour counter, so the next retry cycle
                // starts counting from 0.
                if (!Activation.TempActivated)
                {
                    Activation.ValidationRetryHours = 0;
                }
            }
        }

        /// <summary>
        /// Number of online hourly retry ticks counted so far. DoValidationTimer compares it with
        /// 24 and with the configured maximum.
        /// </summary>
        private static int? _validationRetryHours;

        public static int ValidationRetryHours
        {
            get
            {
                if (!Activation._validationRetryHours.HasValue)
                {
                    Activation._validationRetryHours = RegistrySettings.GetValidationRetryHours(ActivationDataPath);
                }

                return Activation._validationRetryHours.Value;
            }
            set
            {
                if (Activation._validationRetryHours.HasValue)
                {
                    if (value == Activation._validationRetryHours.Value)
                    {
                        return;
                    }
                }

                Activation._validationRetryHours = value;
                RegistrySettings.SetValidationRetryHours(ActivationDataPath, Activation._validationRetryHours.Value);
            }
        }

        /// <summary>
        /// Null means not loaded. After any assignment the field holds a non-null string, so later
        /// reads never go back to the file.
        /// </summary>
        private static string _emailAddress;

        public static string EmailAddress
        {
            get
            {
                if (null == Activation._emailAddress)
                {
                    Activation._emailAddress = RegistrySettings.GetEmailAddress(ActivationDataPath);
                }

                return Activation._emailAddress;
            }
            set
            {
                if (value == Activation._emailAddress)
                {
                    return;
                }

                Activation._emailAddress = String.IsNullOrEmpty(value) ? String.Empty : value;
                RegistrySettings.SetEmailAddress(ActivationDataPath, Activation._emailAddress);
            }
        }

        /// <summary>
        /// The getter turns a null or empty stored code into String.Empty, so Activated can test
        /// emptiness without a null check.
        /// </summary>
        private static string _activationCode;

        public static string ActivationCode
        {
            get
            {
                if (null == Activation._activationCode)
                {
                    Activation._activationCode = RegistrySettings.GetActivationCode(ActivationDataPath);
                    if (String.IsNullOrEmpty(Activation._activationCode))
                    {
                        Activation._activationCode = String.Empty;
                    }
                }

                return Activation._activationCode;
            }
            set
            {
                if (value == Activation._activationCode)
                {
                    return;
                }

                Activation._activationCode = String.IsNullOrEmpty(value) ? String.Empty : value;
                RegistrySettings.SetActivationCode(ActivationDataPath, Activation._activationCode);
            }
        }

        private static string _computerID;

        /// <summary>
        /// Uses the value stored in the data file. If that is empty, it uses the machine name and
        /// persists it for later runs.
        /// </summary>
        public static string ComputerID
        {
            get
            {
                // Unlike the other properties, an empty cached value is treated as unloaded, so
                // every read retries until a non-empty ID is obtained.
                if (String.IsNullOrEmpty(Activation._computerID))
                {
                    Activation._computerID = RegistrySettings.GetComputerID(ActivationDataPath);
                    if (String.IsNullOrEmpty(Activation._computerID))
                    {
                        try
                        {
                            // The field is set before the write, so even if persisting throws and
                            // is only logged, this call still returns the machine name.
                            Activation._computerID = System.Environment.MachineName;

                            RegistrySettings.SetComputerID(ActivationDataPath, Activation._computerID);
                        }
                        catch (Exception ex)
                        {
                            EventLogger.Singleton.LogError("Activation.ComputerID", ex.ToString());
                        }
                    }
                }

                return Activation._computerID;
            }
            set
            {
                if (value == Activation._computerID)
                {
                    return;
                }

                Activation._computerID = String.IsNullOrEmpty(value) ? String.Empty : value;
                RegistrySettings.SetComputerID(ActivationDataPath, Activation._computerID);
            }
        }

        /// <summary>
        /// Date of the last trial-days computation. Starting at the minimum date makes the first
        /// FreeTrialDaysLeft read always compute.
        /// </summary>
        private static DateTime _today = DateTime.MinValue.ToLocalTime();

        public static DateTime Today
        {
            get { return Activation._today; }
            set { Activation._today = value; }
        }

        /// <summary>
        /// UTC time of the last server check. CheckActivationStatus, RevalidateActivation and
        /// DoValidationTimer write it, and the first two use it to allow at most one check per full
        /// day.
        /// </summary>
        private static DateTime? _lastCheckTime;

        public static DateTime LastCheckTime
        {
            get
            {
                if (!Activation._lastCheckTime.HasValue)
                {
                    Activation._lastCheckTime = RegistrySettings.GetLastCheckTime(ActivationDataPath);
                }

                return Activation._lastCheckTime.Value;
            }
            set
            {
                if (Activation._lastCheckTime.HasValue)
                {
                    if (value == Activation._lastCheckTime.Value)
                    {
                        return;
                    }
                }

                Activation._lastCheckTime = value;
                RegistrySettings.SetLastCheckTime(ActivationDataPath, Activation._lastCheckTime.Value);
            }
        }

        /// <summary>
        /// A stored value equal to DateTime.MinValue in local time means the trial has not started
        /// (see FreeTrialStarted).
        /// </summary>
        private static DateTime? _trialStartTime;

        public static DateTime TrialStartTime
        {
            get
            {
                if (!Activation._trialStartTime.HasValue)
                {
                    Activation._trialStartTime = RegistrySettings.GetTrialStartTime(ActivationDataPath);
                }

                return Activation._trialStartTime.Value;
            }
            set
            {
                if (Activation._trialStartTime.HasValue)
                {
                    if (value == Activation._trialStartTime.Value)
                    {
                        return;
                    }
                }

                Activation._trialStartTime = value;
                RegistrySettings.SetTrialStartTime(ActivationDataPath, Activation._trialStartTime.Value);
            }
        }

        /// <summary>
        /// True once StartFreeTrial has stored a real start time that differs from the minimum-date
        /// sentinel.
        /// </summary>
        public static bool FreeTrialStarted
        {
            get { return (DateTime.MinValue.ToLocalTime() != Activation.TrialStartTime); }
        }

        /// <summary>
        /// Trial length in days, loaded from the data file. StartFreeTrial overwrites it when
        /// called with a different count.
        /// </summary>
        private static int? _trialPeriod;

        public static int TrialPeriod
        {
            get
            {
                if (!Activation._trialPeriod.HasValue)
                {
                    Activation._trialPeriod = RegistrySettings.GetTrialPeriod(ActivationDataPath);
                }

                return Activation._trialPeriod.Value;
            }
            // A zero or negative length is clamped to 0 and also zeroes the days left. If a
            // days-left value is already cached, that zero makes CheckIfExpired mark the trial
            // expired.
            set
            {
                if (Activation._trialPeriod.HasValue)
                {
                    if (value == Activation._trialPeriod.Value)
                    {
                        return;
                    }
                }

                Activation._trialPeriod = value;
                if (Activation._trialPeriod.HasValue)
                {
                    if (0 >= Activation._trialPeriod.Value)
                    {
                        Activation._trialPeriod = 0;
                        Activation.FreeTrialDaysLeft = 0;
                    }
                }
                RegistrySettings.SetTrialPeriod(ActivationDataPath, Activation._trialPeriod.Value);
            }
        }

        /// <summary>
        /// Persisted expiry flag. Once true, FreeTrialDaysLeft reports 0 without recomputing.
        /// </summary>
        private static bool? _freeTrialExpired;

        /// <summary>
        /// An activated install always reads as not expired, even if the stored flag is true. The
        /// setter writes the flag every time, with no change check.
        /// </summary>
        public static bool FreeTrialExpired
        {
            get
            {
                if (Activation.Activated)
                {
                    return false;
                }

                if (!Activation._freeTrialExpired.HasValue)
                {
                    Activation._freeTrialExpired = RegistrySettings.GetFreeTrialExpired(ActivationDataPath);
                }

                return Activation._freeTrialExpired.Value;
            }
            set
            {
                Activation._freeTrialExpired = value;
                RegistrySettings.SetFreeTrialExpired(ActivationDataPath, Activation._freeTrialExpired.Value);
            }
        }

        /// <summary>
        /// Cached result. -1 is a sentinel set on deactivation and left untouched by
        /// CheckIfExpired.
        /// </summary>
        private static int? _freeTrialDaysLeft;

        /// <summary>
        /// Branches in order: a trial not started reports the full TrialPeriod; activated reports
        /// Int32.MaxValue; expired reports 0. Otherwise the count is recomputed once per calendar
        /// day. For example, with a 30-day period started 10 days and some hours ago, (now -
        /// start).Days is 10, so 20 is returned; at 30 or more days it returns 0 and the trial
        /// becomes expired.
        /// </summary>
        public static int FreeTrialDaysLeft
        {
            get
            {
                if (!Activation.FreeTrialStarted)
                {
                    _freeTrialDaysLeft = TrialPeriod;
                }
                else if (Activation.Activated)
                {
                    _freeTrialDaysLeft = Int32.MaxValue;
                }
                else if (Activation.FreeTrialExpired)
                {
                    _freeTrialDaysLeft = 0;
                }
                else
                {
                    DateTime now = DateTime.Now;

                    try
                    {
                        // Recomputes only when nothing is cached or the date part of Today differs
                        // from today's, so repeated reads within a day reuse the value.
                        if (!Activation._freeTrialDaysLeft.HasValue || Activation.Today.ToShortDateString() != now.ToShortDateString())
                        {
                            DateTime startTime = Activation.TrialStartTime;

                            if (DateTime.MinValue.ToLocalTime() == startTime)
                            {
                                startTime = now.Subtract(new TimeSpan(-Activation.TrialPeriod, 0, 0, 0));
                            }

                            // A start time in the future, for example after the clock was moved
                            // back, is clamped so the elapsed interval is 0 rather than negative.
                            if (startTime > now)
                            {
                                startTime = now;
                            }

                            // TimeSpan.Days counts whole days only, so 9 days 23 hours counts as
                            // 9.
                            int interval = (now - startTime).Days;

                            if (Activation.TrialPeriod > interval)
                            {
                                Activation._freeTrialDaysLeft = Activation.TrialPeriod - interval;
                                EventLogger.Singleton.LogInformation("Activation.FreeTrialDaysLeft", _freeTrialDaysLeft + " days left");
                            }
                            else
                            {
                                EventLogger.Singleton.LogInformation("Activation.FreeTrialDaysLeft", "0 days left");
                                Activation._freeTrialDaysLeft = 0;
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // Any failure while computing counts as no days left, which ends the trial
                        // through CheckIfExpired below.
                        Activation._freeTrialDaysLeft = 0;
                        EventLogger.Singleton.LogError("Activation.FreeTrialDaysLeft", String.Format("Free days left = {0}, set to 0 - {1}", _freeTrialDaysLeft, exception.ToString()));
                    }

                    // Recorded even after a failure, so the next recomputation waits for the date
                    // to change.
                    Activation.Today = now;
                }

                // Runs on every branch, so a 0 from a non-started trial with a zero period also
                // marks it expired.
                CheckIfExpired();

                return Activation._freeTrialDaysLeft.Value;
            }
            // Ignored until the getter has cached a value at least once, so early assignments such
            // as the one in the Activated setter have no effect.
            set
            {
                if (Activation._freeTrialDaysLeft.HasValue)
                {
                    if (value != Activation._freeTrialDaysLeft.Value)
                    {
                        Activation._freeTrialDaysLeft = value;
                        CheckIfExpired();
                    }
                }
            }
        }

        /// <summary>
        /// Converts any non-positive days-left value except the -1 sentinel into 0 and persists the
        /// expired flag. A null cached value compares false and does nothing.
        /// </summary>
        private static void CheckIfExpired()
        {
            if (0 >= Activation._freeTrialDaysLeft)
            {
                if (-1 != Activation._freeTrialDaysLeft)
                {
                    Activation._freeTrialDaysLeft = 0;

                    Activation.FreeTrialExpired = true;
                }
            }
        }

        /// <summary>
        /// Cached once non-empty, so a failed or empty lookup is retried on every read.
        /// </summary>
        private static string _motherboardUUID = String.Empty;

        /// <summary>
        /// Reads the UUID property of Win32_ComputerSystemProduct through WMI and keeps the first
        /// non-empty value. Failures are logged and an empty string is returned.
        /// </summary>
        public static string MotherboardUUID
        {
            get
            {
                try
                {
                    if (String.IsNullOrEmpty(Activation._motherboardUUID))
                    {
                        ManagementClass managementClass = new ManagementClass("Win32_ComputerSystemProduct");
                        ManagementObjectCollection managementInstances = managementClass.GetInstances();

                        foreach (ManagementObject managementObject in managementInstances)
                        {
                            // A failure on one instance, such as a null property value, is
                            // swallowed so the loop can try the next instance.
                            try
                            {
                                Activation._motherboardUUID = managementObject.Properties["UUID"].Value.ToString();
                                if (!String.IsNullOrEmpty(Activation._motherboardUUID))
                                {
                                    break;
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    EventLogger.Singleton.LogError("Activation.MotherBoardUUID", String.Format("No motherboard UUID - {0}", ex.ToString()));
                }

                return Activation._motherboardUUID;
            }
        }

        private static string _macAddress = String.Empty;

        /// <summary>
        /// The physical address of the fastest active Ethernet or Wi-Fi adapter as an unseparated
        /// hex string. It stays empty when no such adapter is up.
        /// </summary>
        public static string MACAddress
        {
            get
            {
                try
                {
                    if (String.IsNullOrEmpty(Activation._macAddress))
                    {
                        NetworkInterface fastestNIC = Activation.GetFastestNIC();

                        if (null != fastestNIC)
                        {
                            Activation._macAddress = fastestNIC.GetPhysicalAddress().ToString();
                        }
                    }
                }
                catch (Exception ex)
                {
                    EventLogger.Singleton.LogError("Activation.MACAddress", String.Format("No MAC Address - {0}", ex.ToString()));
                }

                return Activation._macAddress;
            }
        }

        private static string _nicUUID = String.Empty;

        /// <summary>
        /// The system-assigned Id of the same adapter that MACAddress uses. It serves as the second
        /// fallback source for the installation ID.
        /// </summary>
        public static string NICUUID
        {
            get
            {
                try
                {
                    if (String.IsNullOrEmpty(Activation._nicUUID))
                    {
                        NetworkInterface fastestNIC = Activation.GetFastestNIC();

                        if (null != fastestNIC)
                        {
                            Activation._nicUUID = fastestNIC.Id;
                        }
                    }
                }
                catch (Exception ex)
                {
                    EventLogger.Singleton.LogError("Activation.NICUUID", String.Format("No NIC UUID - {0}", ex.ToString()));
                }

                return Activation._nicUUID;
            }
        }

        /// <summary>
        /// Returns null if there's no network available
        /// </summary>
        private static NetworkInterface GetFastestNIC()
        {
            // Ties in Speed keep the interface seen first. An interface that throws while being
            // inspected is skipped.
            NetworkInterface fastestInterface = null;

            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                try
                {
                    // Only Ethernet and 802.11 wireless interfaces are considered, so loopback and
                    // tunnel adapters are excluded.
                    if (NetworkInterfaceType.Ethernet == networkInterface.NetworkInterfaceType || NetworkInterfaceType.Wireless80211 == networkInterface.NetworkInterfaceType)
                    {
                        if (OperationalStatus.Up == networkInterface.OperationalStatus)
                        {
                            if (null == fastestInterface || networkInterface.Speed > fastestInterface.Speed)
                            {
                                fastestInterface = networkInterface;
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            return fastestInterface;
        }

        /// <summary>
        /// Null or false means the stored installation ID has not yet been confirmed to be in the
        /// current format. The getter keeps re-running CheckInstallationID until this flag is true.
        /// </summary>
        private static bool? _installationIDUpdated;
        private static string _installationID = null;

        /// <summary>
        /// Each read first fetches the current ID (from cache, file or a newly generated one), may
        /// migrate it, and persists it when it changes. After confirmation it returns the cached
        /// value.
        /// </summary>
        public static string InstallationID
        {
            get
            {
                // The check repeats while the ID is unconfirmed, for example while offline, so a
                // later read can complete the migration.
                if (!Activation._installationIDUpdated.HasValue || !Activation._installationIDUpdated.Value || String.IsNullOrEmpty(Activation._installationID))
                {
                    string instID = Activation.CheckInstallationID();
                    if (!String.IsNullOrEmpty(instID))
                    {
                        if (instID != Activation._installationID)
                        {
                            Activation._installationID = instID;
                            RegistrySettings.SetInstallationID(ActivationDataPath, Activation._installationID);
                        }
                    }
                }

                return Activation._installationID;
            }
            // Null or empty is stored as String.Empty and written to the data file directly, with
            // no migration check.
            set
            {
                if (value == Activation._installationID)
                {
                    return;
                }

                Activation._installationID = String.IsNullOrEmpty(value) ? String.Empty : value;
                RegistrySettings.SetInstallationID(ActivationDataPath, Activation._installationID);
            }
        }

        /// <summary>
        /// Classifies the ID by shape. Empty stays empty. An ID of exactly 19 characters, or one
        /// equal to the hash of the unstripped hardware ID, is sent through UpdateInstallationID.
        /// Anything else is accepted as current and marked confirmed.
        /// </summary>
        private static string CheckInstallationID()
        {
            string instID = Activation.GetInstallationID();
            if (String.IsNullOrEmpty(instID))
            {
                instID = String.Empty;
                EventLogger.Singleton.LogInformation("Activation.CheckInstallationID", "Installation ID is empty");
            }
            else if (19 == instID.Length) // 2.0.0 installation ID
            {
                // The migration may be skipped (offline or refused by the server), in which case
                // the old ID comes back unchanged and stays unconfirmed.
                EventLogger.Singleton.LogInformation("Activation.CheckInstallationID", "2.0.0 installation ID");
                instID = UpdateInstallationID(instID);
            }
            else
            {
                // Regenerated without stripping punctuation, so it matches only an ID built the
                // same way.
                string defaultInstID = Activation.GenerateInstallationID(false);    // 2.0.1 installation ID
                if (defaultInstID == instID)
                {
                    EventLogger.Singleton.LogInformation("Activation.CheckInstallationID", "2.0.1 installation ID");
                    instID = UpdateInstallationID(instID);
                }
                else // 2.1.0 installation ID
                {
                    // Confirming here stops the getter from re-running this check on later reads.
                    EventLogger.Singleton.LogInformation("Activation.CheckInstallationID", "2.1.0 installation ID");
                    Activation._installationIDUpdated = true;
                }
            }

            return instID;
        }

        /// <summary>
        /// Hardware source in priority order: motherboard UUID, NIC Id, MAC address, then a new
        /// random GUID. The chosen value is normalised by ConvertID and hashed by EncodeID, giving
        /// 64 lowercase hex characters.
        /// </summary>
        private static string GenerateInstallationID(bool convert = true)
        {
            string instID = Activation.MotherboardUUID;
            if (String.IsNullOrEmpty(instID))
            {
                EventLogger.Singleton.LogInformation("Activation.GenerateInstallationID", "No motherboard UUID, getting NIC UUID");

                instID = Activation.NICUUID;
            }

            if (String.IsNullOrEmpty(instID))
            {
                EventLogger.Singleton.LogInformation("Activation.GenerateInstallationID", "No NIC UUID, getting MAC address");

                instID = Activation.MACAddress;
            }

            if (String.IsNullOrEmpty(instID))
            {
                EventLogger.Singleton.LogInformation("Activation.GenerateInstallationID", "No MAC address, getting Guid");

                instID = System.Guid.NewGuid().ToString();
            }

            // With convert false, punctuation such as GUID hyphens stays in the hashed input,
            // which gives a different hash from the converted form.
            instID = ConvertID(instID, convert);
            instID = EncodeID(instID);

            return instID;
        }

        /// <summary>
        /// Optionally strips all characters that are not letters or digits, then repeats the id up to 32 characters
        /// </summary>
        /// <param name="id"></param>
        /// <returns>the id unchanged if it is null or empty</returns>
        private static string ConvertID(string id, bool convert = true)
        {
            // Example: "AB-12C" strips to "AB12C" (5 characters), then doubles 5→10→20→40 and is
            // cut to 32. An input with no letters or digits becomes empty, skips the padding, and
            // is returned empty.
            string convertedID = string.Empty;
            if (convert && !String.IsNullOrEmpty(id))
            {
                foreach (char c in id.ToArray())
                {
                    if (Char.IsLetterOrDigit(c))
                    {
                        convertedID += c;
                    }
                }
            }
            else
            {
                convertedID = id;
            }

            if (!String.IsNullOrEmpty(convertedID))
            {
                // Doubling relies on convertedID being non-empty, which the check above ensures,
                // so the loop always ends.
                while (convertedID.Length < 32)
                {
                    convertedID += convertedID;
                }

                convertedID = convertedID.Substring(0, 32);
            }

            return convertedID;
        }

        /// <summary>
        /// Hashes the id with SHA-256 and returns the hash as lower-case hex
        /// </summary>
        /// <param name="id"></param>
        private static string EncodeID(string id)
        {
            // SHA-256 always yields 32 bytes, which BitConverter writes as 64 hex digits once the
            // dashes are removed.
            SHA256Managed sha = new SHA256Managed();

            byte[] infoInBytes = Encoding.UTF8.GetBytes(id);
            byte[] hashedInfo = sha.ComputeHash(infoInBytes);

            // Clear releases the hash object's resources.
            sha.Clear();

            return BitConverter.ToString(hashedInfo).Replace("-", "").ToLower();
        }

        /// <summary>
        /// Lookup order: the in-memory value, then the data file, then a freshly generated
        /// converted hash. A generated ID is returned but not persisted here; the InstallationID
        /// getter does that.
        /// </summary>
        private static string GetInstallationID()
        {
            string instID = Activation._installationID;

            try
            {
                // Exceptions from either lookup are logged and the method returns whatever it got,
                // possibly null. CheckInstallationID maps that to empty.
                if (String.IsNullOrEmpty(instID))
                {
                    instID = RegistrySettings.GetInstallationID(ActivationDataPath);
                    if (String.IsNullOrEmpty(instID))
                    {
                        try
                        {
                            instID = Activation.GenerateInstallationID(true);

                            EventLogger.Singleton.LogInformation("Activation.GetInstallationID", "Generated new installation ID");
                        }
                        catch (Exception ex)
                        {
                            EventLogger.Singleton.LogError("Activation.GetInstallationID", ex.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EventLogger.Singleton.LogError("Activation.GetInstallationID", ex.ToString());
            }

            return instID;
        }

        /// <summary>
        /// Guards against starting another migration while a server UpdateInstallID call is in
        /// progress.
        /// </summary>
        private static bool _updatingInstallID = false;

        /// <summary>
        /// Returns the new ID only when it was adopted, and otherwise the ID passed in. Without
        /// internet the old ID is kept and stays unconfirmed, so the migration is tried again on a
        /// later read.
        /// </summary>
        private static string UpdateInstallationID(string id)
        {
            string lastInstID = id;
            if (!NetworkUtilities.IsInternetConnected())
            {
                return lastInstID;
            }

            try
            {
                try
                {
                    // The finally block below also runs on this early return, so it resets the
                    // guard too.
                    if (_updatingInstallID)
                    {
                        return lastInstID;
                    }

                    string newInstID = Activation.GenerateInstallationID();

                    bool changeInstID = false;
                    // A fully activated install needs the server to re-bind its activation code
                    // from the old ID to the new one. Unactivated or provisionally activated
                    // installs switch locally.
                    if (Activation.Activated && !Activation.TempActivated)
                    {
                        // Verify the installation ID with Activation Code
                        _updatingInstallID = true;
                        string parameters = Validation.GetActivationServerParameters(ActivationOperation.UpdateInstallID, Activation.ActivationCode, id, newInstID);
                        Result res = Validation.Validate(ActivationOperation.UpdateInstallID, parameters);

                        EventLogger.Singleton.LogInformation("Activation.UpdateInstallationID", String.Format("Result = {0}", res.Code.ToString()));
                        // Only explicit success adopts the new ID. A code the server says is
                        // invalid for this ID deactivates the software. Any other result keeps the
                        // old ID for a later attempt.
                        switch (res.Code)
                        {
                            case ActivationResultCode.UpdateInstallIDSuccess:
                                changeInstID = true;
                                break;
                            case ActivationResultCode.UpdateInvalidCodeInstallID:
                                NotifyActivationInfo(false);
                                break;
                        }
                    }
                    else
                    {
                        changeInstID = true;

                        EventLogger.Singleton.LogInformation("Activation.UpdateInstallationID", "Converting to new installation ID format");
                    }

                    // The new ID is written to the data file here. The InstallationID getter
                    // writes it again only if it differs from its cached value.
                    if (changeInstID)
                    {
                        lastInstID = newInstID;
                        RegistrySettings.SetInstallationID(ActivationDataPath, lastInstID);

                        Activation._installationIDUpdated = true;
                    }
                }
                catch (Exception ex)
                {
                    EventLogger.Singleton.LogError("Activation.UpdateInstallationID", ex.ToString());
                }
            }
            finally
            {
                _updatingInstallID = false;
            }

            return lastInstID;
        }

        /// <summary>
        /// Daily countdown timer, created once by DoFreeTrialCountdown. The static field holds the
        /// reference for as long as the class is loaded.
        /// </summary>
        private static Timer trialTimer = null;
        private static TimerCallback trialTimerCallback = new TimerCallback(DoTrialTimer);

        /// <summary>
        /// Must be static method as it's working as timer's callback
        /// </summary>
        public static void DoTrialTimer(object state)
        {
            // Each tick only re-reports the state. The days-left recomputation happens inside
            // FreeTrialDaysLeft when the date has changed.
            EventLogger.Singleton.LogInformation("Activation.DoTrialTimer", "Time to do trial countdown");
            NotifyActivationInfo();
        }

        /// <summary>
        /// Reports the trial state at once. If the trial is still running, it starts a timer that
        /// reports it again every 24 hours.
        /// </summary>
        public static void DoFreeTrialCountdown()
        {
            if (!Activation.FreeTrialStarted)
            {
                return;
            }

            NotifyActivationInfo();

            // No countdown is needed once the software is activated or the trial is over.
            if (Activation.Activated || Activation.FreeTrialExpired)
            {
                return;
            }

            if (null == Activation.trialTimer)
            {
                // One day is 86,400,000 ms, used as both the first delay and the period.
                Int64 span = Convert.ToInt64(TimeSpan.FromDays(1).TotalMilliseconds);

                Activation.trialTimer = new Timer(Activation.trialTimerCallback, null, span, span);
            }
        }

        /// <summary>
        /// Starts the trial with the stored TrialPeriod, so the period itself does not change.
        /// </summary>
        public static void StartFreeTrial()
        {
            Activation.StartFreeTrial(Activation.TrialPeriod);
        }

        /// <summary>
        /// Does nothing if a trial already started, so the start date cannot be reset by calling it
        /// again. A different day count is persisted as the new period before the start time is
        /// recorded.
        /// </summary>
        public static void StartFreeTrial(int days)
        {
            if (Activation.FreeTrialStarted)
            {
                return;
            }

            if (days != Activation.TrialPeriod)
            {
                Activation.TrialPeriod = days;
            }

            // Persisting the start time is what makes FreeTrialStarted true from now on.
            Activation.TrialStartTime = DateTime.Now;

            Activation.DoFreeTrialCountdown();
        }

        /// <summary>
        /// Once a server query by installation ID has returned a typed result, further calls to
        /// CheckActivationStatus do nothing for the rest of the process lifetime.
        /// </summary>
        private static bool _checkSuccess = false;

        /// <summary>
        /// The running or last finished status check. Finished tasks are disposed and replaced on
        /// the next call.
        /// </summary>
        private static Task _checkTask = null;

        /// <summary>
        /// Runs on a background task. It asks the server whether this installation ID has a known
        /// activation and, if it is verified, stores the returned code and email. It always reports
        /// the resulting activated flag.
        /// </summary>
        private static Action asyncCheckActivationStatus = new Action(() =>
        {
            bool activated = Activation.Activated;

            QueryByInstallIDResult qresult = null;
            Result result = null;

            try
            {
                string parameters = Validation.GetActivationServerParameters(ActivationOperation.QueryByInstallID, String.Empty, String.Empty);
                result = Validation.Validate(ActivationOperation.QueryByInstallID, parameters);
                // A result that is not a QueryByInstallIDResult is logged by code and leaves the
                // success flag unset, so a later call can query again.
                qresult = result as QueryByInstallIDResult;
                if (null == qresult)
                {
                    EventLogger.Singleton.LogError("Activation.asyncCheckActivationStatus", String.Format("Code={0}", result.Code.ToString()));
                }
                else
                {
                    if (ActivationResultCode.QueryByInstallIDVerfified == result.Code)
                    {
                        Activation.SaveActivationInfo(qresult.ActCode, qresult.Email);

                        activated = true;
                    }

                    // Set for any typed answer, verified or not, so an unactivated install is not
                    // re-queried in this process.
                    _checkSuccess = true;
                }
            }
            catch (Exception ex)
            {
                EventLogger.Singleton.LogError("Activation.asyncCheckActivationStatus", ex.ToString());
            }
            finally
            {
                // The check time is recorded whether the query succeeded or failed, provided the
                // machine is online, which limits retries to one per day.
                if (NetworkUtilities.IsInternetConnected())
                {
                    Activation.LastCheckTime = DateTime.UtcNow;
                }
            }

            // When nothing was verified, this passes the value read at the start. A false value
            // also clears the stored code via the Activated setter.
            Activation.NotifyActivationInfo(activated);
        });

        /// <summary>
        /// Queues at most one background query per call. It is skipped after a successful query,
        /// when offline, or when less than a full day has passed since LastCheckTime.
        /// </summary>
        public static void CheckActivationStatus()
        {
            if (_checkSuccess)
            {
                return;
            }

            if (!NetworkUtilities.IsInternetConnected())
            {
                return;
            }

            try
            {
                DateTime now = DateTime.UtcNow;

                // Days is a whole-day count, so 23 hours gives 0 and the check is skipped. A
                // last-check time in the future gives a negative count and also skips.
                if ((now - Activation.LastCheckTime).Days < TimeSpan.FromDays(1).TotalDays)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                EventLogger.Singleton.LogError("Activation.CheckActivationStatus", ex.ToString());
            }

            // Only a task in a final state is disposed and cleared. A task still running keeps the
            // field set, so no second query is queued.
            if (_checkTask != null)
            {
                if ((TaskStatus.RanToCompletion == _checkTask.Status) || (TaskStatus.Canceled == _checkTask.Status) || (TaskStatus.Faulted == _checkTask.Status))
                {
                    _checkTask.Dispose();
                    _checkTask = null;
                }
            }

            if (_checkTask == null)
            {
                _checkTask = Task.Factory.StartNew(
                    () =>
                    {
                        Activation.asyncCheckActivationStatus.Invoke();
                    }
                    , TaskCreationOptions.PreferFairness);
            }
        }

        /// <summary>
        /// Always returns a non-null result. When the server answer has another type, such as the
        /// plain NoInternetAccess result from Validate, a new result carries that code, or
        /// UnknownError if there was no answer at all.
        /// </summary>
        public static QueryBySerialResult GetRemainingLicenses(string pid, string modelNo, string serialNo)
        {
            QueryBySerialResult qresult = null;
            Result result = null;

            try
            {
                result = Activation.Validate(ActivationOperation.QueryBySerialNo, String.Empty, String.Empty, String.Empty, String.Empty, pid, modelNo, serialNo, String.Empty);

                qresult = result as QueryBySerialResult;
                if (null == qresult)
                {
                    qresult = new QueryBySerialResult();
                    qresult.Code = (null == result) ? ActivationResultCode.UnknownError : result.Code;
                }
            }
            catch (Exception ex)
            {
                qresult = new QueryBySerialResult();
                qresult.Code = (null == result) ? ActivationResultCode.UnknownError : result.Code;

                EventLogger.Singleton.LogError("GetRemainingLicense", String.Format("Code={0}, {1}", qresult.Code.ToString(), ex.ToString()));
            }

            return qresult;
        }

        /// <summary>
        /// Without a stored code the server is not contacted. Either way, the local activation is
        /// cleared afterwards, whatever the server returned.
        /// </summary>
        public static ActivationResultCode DeactivateSoftware()
        {
            ActivationResultCode resultCode = ActivationResultCode.SystemError;

            if (String.IsNullOrEmpty(Activation.ActivationCode))
            {
                resultCode = ActivationResultCode.DeactivateCodeEmailNotFound;
            }
            else
            {
                Result res = Activation.Validate(ActivationOperation.Deactivate, Activation.ActivationCode, String.Empty, String.Empty, String.Empty, String.Empty, String.Empty, String.Empty, String.Empty);
                resultCode = res.Code;
            }

            EventLogger.Singleton.LogInformation("Activation.DeactivateSoftware", String.Format("Result = {0}", resultCode.ToString()));

            // Clears Activated and the stored code even when the server reported an error.
            Activation.NotifyActivationInfo(false);

            return resultCode;
        }

        /// <summary>
        /// Runs at most once per full day while online. An activated install re-validates its
        /// stored code and email with the server; otherwise a background status query is started.
        /// </summary>
        public static void RevalidateActivation()
        {
            if (!NetworkUtilities.IsInternetConnected())
            {
                return;
            }

            try
            {
                DateTime now = DateTime.UtcNow;

                if ((now - Activation.LastCheckTime).Days < TimeSpan.FromDays(1).TotalDays)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                EventLogger.Singleton.LogError("Activation.RevalidateActivation", ex.ToString());
            }

            try
            {
                // A revalidation that cannot reach the server goes through the retry path in
                // Activate, with the RevalidateActivationRetry type.
                if (Activation.Activated)
                {
                    Activation.ActivateSoftware(ActivationOperation.RevalidateActivation, Activation.ActivationCode, Activation.EmailAddress);
                }
                else
                {
                    Activation.CheckActivationStatus();
                }
            }
            catch (Exception ex)
            {
                EventLogger.Singleton.LogError("Activation.RevalidateActivation", ex.ToString());
            }
            finally
            {
                // The check time is stamped even if revalidation threw, so a failing server is not
                // hit again for a day.
                if (NetworkUtilities.IsInternetConnected())
                {
                    Activation.LastCheckTime = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Entry point for a user-entered code, using the PurchaseActivation operation.
        /// </summary>
        public static ActivationResultCode ActivateSoftware(string activationCode, string emailAddress)
        {
            return Activation.ActivateSoftware(ActivationOperation.PurchaseActivation, activationCode, emailAddress);
        }

        public static ActivationResultCode ActivateSoftware(ActivationOperation type, string activationCode, string emailAddress)
        {
            return Activation.Activate(type, activationCode, emailAddress, String.Empty, String.Empty, String.Empty, String.Empty, String.Empty, String.Empty);
        }

        /// <summary>
        /// Requests a code by product serial number. The activation code is empty, so an offline
        /// result cannot fall back to local token decoding (see CheckDecode).
        /// </summary>
        public static ActivationResultCode ActivateFreeUpgrade(string firstName, string lastName, string emailAddress, string pid, string modelNo, string serialNo, string locale)
        {
            return Activation.Activate(ActivationOperation.ActCodeBySerial, String.Empty, emailAddress, firstName, lastName, pid, modelNo, serialNo, locale);
        }

        /// <summary>
        /// Sends the request through Validate, classifies the answer with GetActivationState and
        /// updates the stored state. If no state case applies, or an exception occurs, the
        /// activated flag keeps the value it had before the call. The result is always reported
        /// through NotifyActivationInfo.
        /// </summary>
        public static ActivationResultCode Activate(ActivationOperation type, string activationCode, string emailAddress, string firstName, string lastName, string pid, string modelNo, string serialNo, string locale)
        {
            ActivationResultCode resultCode = ActivationResultCode.UnknownError;
            bool activated = Activation.Activated;

            try
            {
                Result result = Activation.Validate(type, activationCode, emailAddress, firstName, lastName, pid, modelNo, serialNo, locale);
                resultCode = result.Code;

                // Classification also uses the current Activated flag, so an install that is
                // already activated always lands in the Valid case.
                ActivationState validationState = GetActivationState(resultCode, type, activationCode);

                ActivateResult aresult;
                ActivationOperation opType;
                switch (validationState)
                {
                    case ActivationState.Valid:
                        // For serial-number requests the server issues the code, so it replaces
                        // the empty code passed in before it is saved.
                        if (ActivationOperation.ActCodeBySerial == type)
                        {
                            aresult = result as ActivateResult;
                            if (null != aresult)
                            {
                                activationCode = aresult.ActCode;
                            }
                        }

                        activated = true;

                        break;
                    // Activation is provisional: an hourly retry timer is started with the retry
                    // variant of the operation, and the returned code is mapped to its
                    // temporary-activation counterpart, for example SystemError to
                    // SystemErrorTempActivated.
                    case ActivationState.ValidRetry:
                    case ActivationState.DecodeValid:
                        opType = (ActivationOperation.RevalidateActivation == type) ?
                                 ActivationOperation.RevalidateActivationRetry :
                                 ActivationOperation.PurchaseActivationRetry;
                        Activation.DoValidationRetry(opType);

                        resultCode = Activation.GetTempActivatedCode(resultCode);

                        activated = true;

                        break;
                    // The server was unreachable or failing, and the code did not decode locally,
                    // so it is reported as invalid and the install is deactivated.
                    case ActivationState.DecodeInvalid:
                        resultCode = ActivationResultCode.ActivateInvalidCode;

                        activated = false;

                        break;
                }

                // Saving requires both a code and an email. A success without an email updates the
                // flag but not the stored code.
                if (activated)
                {
                    if (!String.IsNullOrEmpty(activationCode) && !String.IsNullOrEmpty(emailAddress))
                    {
                        Activation.SaveActivationInfo(activationCode, emailAddress);
                    }
                }
            }
            catch (Exception ex)
            {
                EventLogger.Singleton.LogError("Activation.Activate", ex.ToString());
                // Maps the exception to NoInternetAccess, ConnectionError, TimeoutError or
                // UnknownError.
                resultCode = Activation.CheckException(ex);
            }

            // Passing false here also clears the stored code through the Activated setter.
            Activation.NotifyActivationInfo(activated);

            EventLogger.Singleton.LogInformation("Activation.Activate", String.Format("Result = {0}", resultCode.ToString()));

            return resultCode;
        }

        /// <summary>
        /// UseDefault means the server answer needs no state change in Activate.
        /// </summary>
        private enum ActivationState
        {
            UseDefault = 0,
            Valid,
            ValidRetry,
            DecodeValid,
            DecodeInvalid
        }

        /// <summary>
        /// Rules in order: Valid when already activated or on any of the three success codes;
        /// ValidRetry when the server reports no record; otherwise, for codes that permit local
        /// decoding, DecodeValid or DecodeInvalid depending on Validation.DecodeLicenseToken.
        /// Anything else is UseDefault.
        /// </summary>
        private static ActivationState GetActivationState(ActivationResultCode result, ActivationOperation type, string activationCode)
        {
            bool valid = Activation.Activated || ActivationResultCode.ActivateSuccess == result || ActivationResultCode.AutoActivateNewCode == result || ActivationResultCode.AutoActivateExistingCode == result;
            ActivationState state = valid ? ActivationState.Valid : ActivationState.UseDefault;

            switch (state)
            {
                case ActivationState.Valid:
                    break;
                default:
                    switch (result)
                    {
                        case ActivationResultCode.ActivateValidNoRecord:
                            state = ActivationState.ValidRetry;
                            break;
                        default:
                            bool decode = CheckDecode(result, type);
                            if (decode)
                            {
                                // DecodeLicenseToken returning -1 marks the code as not decodable.
                                // Any other value counts as valid.
                                valid = (-1 != Validation.DecodeLicenseToken(activationCode));
                                if (valid)
                                {
                                    state = ActivationState.DecodeValid;
                                }
                                else
                                {
                                    state = ActivationState.DecodeInvalid;
                                }
                            }

                            break;
                    }

                    break;
            }

            return state;
        }

        /// <summary>
        /// Local decoding is allowed on server failure or maintenance, and on missing internet
        /// except for serial-number requests, which carry no code to decode.
        /// </summary>
        private static bool CheckDecode(ActivationResultCode result, ActivationOperation type)
        {
            bool decode = false;

            switch (result)
            {
                case ActivationResultCode.SystemError:
                case ActivationResultCode.SystemMaintenance:
                    decode = true;
                    break;
                case ActivationResultCode.NoInternetAccess:
                    if (ActivationOperation.ActCodeBySerial != type)
                    {
                        decode = true;
                    }
                    break;
            }

            return decode;
        }

        #region Utility

        /// <summary>
        /// Codes without a temporary counterpart are returned unchanged.
        /// </summary>
        private static ActivationResultCode GetTempActivatedCode(ActivationResultCode result)
        {
            ActivationResultCode resultCode = result;

            switch (result)
            {
                case ActivationResultCode.ActivateValidNoRecord:
                    resultCode = ActivationResultCode.ValidNoRecordTempActivated;
                    break;
                case ActivationResultCode.SystemError:
                    resultCode = ActivationResultCode.SystemErrorTempActivated;
                    break;
                case ActivationResultCode.SystemMaintenance:
                    resultCode = ActivationResultCode.SystemMaintenanceTempActivated;
                    break;
                case ActivationResultCode.NoInternetAccess:
                    resultCode = ActivationResultCode.NoInternetTempActivated;
                    break;
            }

            return resultCode;
        }

        #endregion

        #region Activation validation

        /// <summary>
        /// Marks the install as provisionally activated and makes sure exactly one hourly timer
        /// runs for the given retry type. Changing the type replaces the timer, which restarts its
        /// one-hour delay.
        /// </summary>
        private static void DoValidationRetry(ActivationOperation type)
        {
            Activation.TempActivated = true;

            if (Activation._retryType != type)
            {
                Activation._retryType = type;

                if (Activation._validationTimer != null)
                {
                    Activation._validationTimer.Dispose();
                    Activation._validationTimer = null;
                }
            }

            if (null == Activation._validationTimer)
            {
                // One hour is 3,600,000 ms, used for both the first delay and the period.
                Int64 span = Convert.ToInt64(TimeSpan.FromHours(1).TotalMilliseconds);
                Activation._validationTimer = new Timer(Activation.validationTimerCallback, null, span, span);
            }
        }

        /// <summary>
        /// Builds the request parameters and calls the server. Validate runs it on a task.
        /// </summary>
        private static Func<ActivationOperation, string, string, string, string, string, string, string, string, Result> asyncValidate = new Func<ActivationOperation, string, string, string, string, string, string, string, string, Result>(
      (ActivationOperation type, string activationCode, string emailAddress, string firstName, string lastName, string pid, string modelNo, string serialNo, string locale) =>
      {
          string parameters = Validation.GetActivationServerParameters(type, activationCode, emailAddress, firstName, lastName, pid, modelNo, serialNo, locale);

          Result result = Validation.Validate(type, parameters);

          return result;
      });

        /// <summary>
        /// Offline returns a NoInternetAccess result without a server call. Online, it blocks the
        /// calling thread until the task finishes, and exceptions from the request surface from
        /// Wait as an AggregateException.
        /// </summary>
        public static Result Validate(ActivationOperation type, string activationCode, string emailAddress, string firstName, string lastName, string pid, string modelNo, string serialNo, string locale)
        {
            if (!NetworkUtilities.IsInternetConnected())
            {
                Result result = new Result() { Code = ActivationResultCode.NoInternetAccess };

                return result;
            }

            var t = Task.Factory.StartNew(
                () => 
                {
                    return Activation.asyncValidate.Invoke(type, activationCode, emailAddress, firstName, lastName, pid, modelNo, serialNo, locale);
                }
                , TaskCreationOptions.PreferFairness
                );

            t.Wait();

            return t.Result;
        }

        /// <summary>
        /// Each setter persists only a changed value. The InstallationID read is kept for its side
        /// effect: it confirms or migrates the ID and writes it to the data file.
        /// </summary>
        protected static void SaveActivationInfo(string activationCode, string emailAddress)
        {
            Activation.ActivationCode = activationCode;
            Activation.EmailAddress = emailAddress;

            string instID = Activation.InstallationID;
        }

        /// <summary>
        /// The offline check comes first, so any failure while disconnected is reported as
        /// NoInternetAccess regardless of the exception type.
        /// </summary>
        protected static ActivationResultCode CheckException(Exception ex)
        {
            EventLogger.Singleton.LogError("CheckException", ex.ToString());
            if (!NetworkUtilities.IsInternetConnected())
            {
                return ActivationResultCode.NoInternetAccess;
            }

            ActivationResultCode resultCode = ActivationResultCode.UnknownError;

            // Only connection and timeout error codes get their own result. All others map to
            // UnknownError.
            ErrorException err = new ErrorException(ex);
            switch ((ErrorException.ErrorCode)err.Error)
            {
                case ErrorException.ErrorCode.ConnectionError:
                    resultCode = ActivationResultCode.ConnectionError;
                    break;
                case ErrorException.ErrorCode.TimeoutError:
                    resultCode = ActivationResultCode.TimeoutError;
                    break;
            }

            return resultCode;
        }

        private static Timer _validationTimer = null;
        private static TimerCallback validationTimerCallback = new TimerCallback(DoValidationTimer);

        /// <summary>
        /// 0 means not loaded yet. It is read from config on first need and defaults to 48 hours.
        /// </summary>
        private static ushort _validationRetryMaxHours = 0;
        private static ActivationOperation _retryType = ActivationOperation.PurchaseActivationRetry;

        /// <summary>
        /// Hourly callback for provisional activation. Offline ticks return before counting, so
        /// only online hours advance ValidationRetryHours.
        /// </summary>
        public static void DoValidationTimer(object state)
        {
            if (!NetworkUtilities.IsInternetConnected())
            {
                return;
            }

            try
            {
                bool stopRetry = false;
                bool activated = Activation.Activated;

                // The increment is persisted, so the count survives a restart.
                ValidationRetryHours += 1;

                // Revalidation retries wait until 24 online ticks have been counted, then try on
                // every tick. The finally block still stamps LastCheckTime on these early returns.
                if (ActivationOperation.RevalidateActivationRetry == Activation._retryType)
                {
                    if (ValidationRetryHours < 24)
                    {
                        return;
                    }
                }

                EventLogger.Singleton.LogInformation("Activation.DoValidationTimer", String.Format("Retry activation code validation - {0} hour(s)", Activation.ValidationRetryHours));

                ActivationResultCode resultCode = Activation.ActivateSoftware(Activation._retryType, Activation.ActivationCode, Activation.EmailAddress);

                switch (resultCode)
                {
                    case ActivationResultCode.ActivateSuccess:
                        EventLogger.Singleton.LogInformation("Activation.DoValidationTimer", String.Format("Activation code validated after {0} hour(s)", Activation.ValidationRetryHours));

                        activated = true;
                        stopRetry = true;

                        break;
                    case ActivationResultCode.ActivateValidNoRecord:    // Valid for record lost or others
                    case ActivationResultCode.SystemError:
                    case ActivationResultCode.SystemMaintenance:
                        // Server-side trouble keeps the timer running until the hour count reaches
                        // the limit. For example, with the default 48 the timer stops on the tick
                        // where the count reaches 48.
                        if (0 == Activation._validationRetryMaxHours)
                        {
                            // A missing setting converts to 0, which selects the default. A
                            // non-numeric value throws, the error is logged, and the setting is
                            // read again on the next tick.
                            Activation._validationRetryMaxHours = Convert.ToUInt16(ConfigurationManager.AppSettings["ValidationRetryMaxHours"]);
                            if (0 == Activation._validationRetryMaxHours)
                            {
                                Activation._validationRetryMaxHours = 48;
                            }
                        }

                        if (Activation._validationRetryMaxHours <= Activation.ValidationRetryHours)
                        {
                            EventLogger.Singleton.LogInformation("Activation.DoValidationTimer", String.Format("Max retries reached for activation code revalidation - {0} hours", Activation.ValidationRetryHours));

                            stopRetry = true;
                        }
                        break;
                    // Any other answer, such as an invalid code, is final and stops the retries.
                    default:
                        stopRetry = true;
                        break;
                }

                // Stopping reports the final state and disposes this timer. TempActivated is not
                // cleared here.
                if (stopRetry)
                {
                    Activation.NotifyActivationInfo(activated);

                    Activation._validationTimer.Dispose();
                    Activation._validationTimer = null;
                }
            }
            catch (Exception ex)
            {
                EventLogger.Singleton.LogError("Activation.DoValidationTimer", ex.ToString());
            }
            finally
            {
                if (NetworkUtilities.IsInternetConnected())
                {
                    Activation.LastCheckTime = DateTime.UtcNow;
                }
            }
        }

        #endregion

        #endregion

        #region Purchase URL

        /// <summary>
        /// Cached template. Once filled from config or the constant, it is not read from config
        /// again.
        /// </summary>
        protected static string _purchaseURL = String.Empty;

        /// <summary>
        /// Fills the template with the installation ID, the locale (defaulting to the current UI
        /// culture name, e.g. "en-US") and the user's geo ID, then escapes the result for use as a
        /// URI.
        /// </summary>
        public static string GetPurchaseURL(string locale)
        {
            string purchaseURL = String.Empty;

            if (String.IsNullOrEmpty(_purchaseURL))
            {
                string url = ConfigurationManager.AppSettings["PurchaseURL"];
                _purchaseURL = String.IsNullOrEmpty(url) ? PURCHASE_URL : url;
            }

            if (String.IsNullOrEmpty(locale))
            {
                locale = CultureInfo.CurrentUICulture.Name;
            }

            int geoID = LocaleMgr.GetUserGeoID();
            string countryName = LocaleMgr.GetFriendlyCountryName();

            // The log line fills the installation ID slot with an empty string, and the country
            // name is only logged, not put into the URL.
            EventLogger.Singleton.LogInformation("Activation.PurchaseURL", String.Format(_purchaseURL, String.Empty, locale, geoID) + " - " + countryName);

            // Reading InstallationID here can trigger its confirmation or migration, including a
            // server call.
            purchaseURL = String.Format(_purchaseURL, InstallationID, locale, geoID);
            // EscapeUriString percent-encodes characters that are not allowed in a URI, such as
            // spaces in the locale or ID.
            purchaseURL = Uri.EscapeUriString(purchaseURL);

            return purchaseURL;
        }

        #endregion
    }
}
