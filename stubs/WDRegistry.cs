// Stand-in for the maker's WDRegistry library: only the members WDActivation calls.
// The settings are named values kept in plain text, one "Name=Value" a line, in the activation data file at the path given.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace WDRegistry
{
    public static class RegistrySettings
    {
        // Activation reads and writes from background tasks and timers too
        private static readonly object _lock = new object();

        private static Dictionary<string, string> Read(string path)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int pos = line.IndexOf('=');
                    if (pos > 0)
                    {
                        values[line.Substring(0, pos)] = line.Substring(pos + 1);
                    }
                }
            }

            return values;
        }

        private static string Get(string path, string name)
        {
            lock (_lock)
            {
                string value;
                return Read(path).TryGetValue(name, out value) ? value : null;
            }
        }

        private static void Set(string path, string name, string value)
        {
            lock (_lock)
            {
                Dictionary<string, string> values = Read(path);
                values[name] = value;
                File.WriteAllLines(path, values.Select(pair => pair.Key + "=" + pair.Value));
            }
        }

        private static bool GetBool(string path, string name)
        {
            return "True" == Get(path, name);
        }

        private static int GetInt(string path, string name)
        {
            string value = Get(path, name);
            return (null == value) ? 0 : Int32.Parse(value, CultureInfo.InvariantCulture);
        }

        private static DateTime GetDateTime(string path, string name)
        {
            string value = Get(path, name);
            return (null == value) ? DateTime.MinValue.ToLocalTime() : DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        private static void SetDateTime(string path, string name, DateTime value)
        {
            Set(path, name, value.ToString("o", CultureInfo.InvariantCulture));
        }

        public static bool GetTempActivated(string path) { return GetBool(path, "TempActivated"); }
        public static void SetTempActivated(string path, bool value) { Set(path, "TempActivated", value.ToString()); }

        public static int GetValidationRetryHours(string path) { return GetInt(path, "ValidationRetryHours"); }
        public static void SetValidationRetryHours(string path, int value) { Set(path, "ValidationRetryHours", value.ToString(CultureInfo.InvariantCulture)); }

        public static string GetEmailAddress(string path) { return Get(path, "EmailAddress"); }
        public static void SetEmailAddress(string path, string value) { Set(path, "EmailAddress", value); }

        public static string GetActivationCode(string path) { return Get(path, "ActivationCode"); }
        public static void SetActivationCode(string path, string value) { Set(path, "ActivationCode", value); }

        public static string GetComputerID(string path) { return Get(path, "ComputerID"); }
        public static void SetComputerID(string path, string value) { Set(path, "ComputerID", value); }

        public static string GetInstallationID(string path) { return Get(path, "InstallationID"); }
        public static void SetInstallationID(string path, string value) { Set(path, "InstallationID", value); }

        public static DateTime GetLastCheckTime(string path) { return GetDateTime(path, "LastCheckTime"); }
        public static void SetLastCheckTime(string path, DateTime value) { SetDateTime(path, "LastCheckTime", value); }

        public static DateTime GetTrialStartTime(string path) { return GetDateTime(path, "TrialStartTime"); }
        public static void SetTrialStartTime(string path, DateTime value) { SetDateTime(path, "TrialStartTime", value); }

        public static int GetTrialPeriod(string path) { return GetInt(path, "TrialPeriod"); }
        public static void SetTrialPeriod(string path, int value) { Set(path, "TrialPeriod", value.ToString(CultureInfo.InvariantCulture)); }

        public static bool GetFreeTrialExpired(string path) { return GetBool(path, "FreeTrialExpired"); }
        public static void SetFreeTrialExpired(string path, bool value) { Set(path, "FreeTrialExpired", value.ToString()); }
    }
}
