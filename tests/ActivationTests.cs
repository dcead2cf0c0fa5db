/*
 * Tests the trial and installation-ID behaviour of the static Activation class. Each body runs in
 * a new AppDomain through Installation.Run, so nothing Activation has cached carries over. Handing
 * the same data file to two runs checks what the first run wrote to disk. The tests cover trial
 * start and retention, expiry, making and replacing the installation ID, and the purchase URL's
 * query fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using WDActivation;
using Xunit;

namespace WDActivation.Tests
{
    public class ActivationTests
    {
        [Fact]
        public void FreeTrialStartsAndIsKept()
        {
            string dataFile = Installation.NewDataFile();
            Installation.Run(StartTrial, dataFile);
            // This is a fresh domain with an empty cache, so these values can only come from the
            // file the first run wrote.
            Installation.Run(() =>
            {
                Assert.True(Activation.FreeTrialStarted);
                Assert.Equal(14, Activation.TrialPeriod);
                Assert.Equal(14, Activation.FreeTrialDaysLeft);
            }, dataFile);
        }

        private static void StartTrial()
        {
            List<string> notices = new List<string>();
            // The handler is added before StartFreeTrial so the notice that call raises is caught.
            // "14 True False" reads as days, trial started, activated.
            Activation.ActivationInfo += (days, trialStarted, activated) => notices.Add(days + " " + trialStarted + " " + activated);

            Activation.StartFreeTrial(14);

            Assert.True(Activation.FreeTrialStarted);
            Assert.Equal(14, Activation.FreeTrialDaysLeft);
            Assert.False(Activation.FreeTrialExpired);
            Assert.Contains("14 True False", notices);
        }

        [Fact]
        public void FreeTrialExpires()
        {
            Installation.Run(() =>
            {
                Activation.TrialPeriod = 30;
                // The trial started 31 days ago with a 30-day period, and the days left are
                // asserted as 0, not -1.
                Activation.TrialStartTime = DateTime.Now.AddDays(-31);

                Assert.Equal(0, Activation.FreeTrialDaysLeft);
                Assert.True(Activation.FreeTrialExpired);
            }, Installation.NewDataFile());

            // With no trial period stored, the trial counts as expired
            Installation.Run(() =>
            {
                Assert.Equal(0, Activation.FreeTrialDaysLeft);
                Assert.True(Activation.FreeTrialExpired);
            }, Installation.NewDataFile());
        }

        [Fact]
        public void InstallationIDIsMadeAndStored()
        {
            Installation.Run(() =>
            {
                string id = Activation.InstallationID;

                Assert.Matches("^[0-9a-f]{64}$", id);
                // A second read must give the same ID, so the ID is made once and then reused.
                Assert.Equal(id, Activation.InstallationID);
                Assert.Equal(Environment.MachineName, Activation.ComputerID);
                Assert.Contains(id, File.ReadAllText(Activation.ActivationDataPath));
            }, Installation.NewDataFile());
        }

        [Fact]
        public void OldInstallationIDIsUpdated()
        {
            string dataFile = Installation.NewDataFile();
            // This stores an ID that does not fit the 64-hex form, so the next installation
            // reading it must replace it and also remove it from the file.
            Installation.Run(() => Activation.InstallationID = "ABCD-EFGH-IJKL-MNOP", dataFile);
            Installation.Run(() =>
            {
                string id = Activation.InstallationID;

                Assert.Matches("^[0-9a-f]{64}$", id);
                Assert.DoesNotContain("ABCD-EFGH-IJKL-MNOP", File.ReadAllText(Activation.ActivationDataPath));
            }, dataFile);
        }

        [Fact]
        public void PurchaseURLNamesInstallationLocaleAndRegion()
        {
            Installation.Run(() =>
            {
                string url = Activation.GetPurchaseURL("de-DE");

                Assert.Contains("InstallID=" + Activation.InstallationID, url);
                Assert.Contains("locale=de-DE", url);
                // The country is the current region's GeoId, the same value the WDLocale stub's
                // GetUserGeoID returns.
                Assert.Contains("country=" + RegionInfo.CurrentRegion.GeoId, url);
            }, Installation.NewDataFile());
        }
    }
}
