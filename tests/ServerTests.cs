using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using WDActivation;
using Xunit;

namespace WDActivation.Tests
{
    // The jobs that ask the activation server, against the stand-in that refuses.
    public class ServerTests
    {
        private readonly List<string> _operations = new List<string>();

        private void RunWithServer(CrossAppDomainDelegate body, string dataFile)
        {
            // Disposing closes the HttpListener, and the accept thread then leaves its loop. The
            // next test can therefore start a listener on the same port.
            using (IDisposable server = Installation.StartServer(_operations))
            {
                Installation.Run(body, dataFile);
            }
        }

        [Fact]
        public void ActivationWithCodeIsRefused()
        {
            RunWithServer(() =>
            {
                List<bool> notices = new List<bool>();
                Activation.ActivationInfo += (days, trialStarted, activated) => notices.Add(activated);

                Assert.Equal(ActivationResultCode.ActivateInvalidCode, Activation.ActivateSoftware("ABCDE-FGHIJ-KLMNO", "user@example.com"));
                Assert.False(Activation.Activated);
                Assert.Equal(new[] { false }, notices);
            }, Installation.NewDataFile());

            // The two-argument ActivateSoftware sends the operation PurchaseActivation.
            Assert.Equal(new[] { "PurchaseActivation" }, _operations);
        }

        [Fact]
        public void FreeUpgradeIsRefused()
        {
            RunWithServer(() => Assert.Equal(ActivationResultCode.AutoActivateInvalidSerial,
                Activation.ActivateFreeUpgrade("Ann", "Lee", "ann@example.com", "PID1", "MODEL1", "SN-1, SN-2", "en-US")), Installation.NewDataFile());

            Assert.Equal(new[] { "ActCodeBySerial" }, _operations);
        }

        [Fact]
        public void RemainingLicensesAreRefused()
        {
            RunWithServer(() => Assert.Equal(ActivationResultCode.QueryBySerialInvalidPIDModelSerial,
                Activation.GetRemainingLicenses("PID1", "MODEL1", "SN-1").Code), Installation.NewDataFile());

            Assert.Equal(new[] { "QueryBySerialNo" }, _operations);
        }

        [Fact]
        public void DeactivationWithNothingActivatedAsksNoServer()
        {
            // With no activation stored, deactivation returns DeactivateCodeEmailNotFound without
            // sending a request, so _operations stays empty.
            RunWithServer(() => Assert.Equal(ActivationResultCode.DeactivateCodeEmailNotFound, Activation.DeactivateSoftware()), Installation.NewDataFile());

            Assert.Empty(_operations);
        }

        [Fact]
        public void RevalidationQueriesByInstallationID()
        {
            RunWithServer(() =>
            {
                List<bool> notices = new List<bool>();
                ManualResetEventSlim notified = new ManualResetEventSlim();
                Activation.ActivationInfo += (days, trialStarted, activated) => { notices.Add(activated); notified.Set(); };

                // The query finishes in the background after this call returns, so the test waits
                // up to 30 seconds for the notice. LastCheckTime is updated even though the server
                // refused.
                Activation.RevalidateActivation();

                Assert.True(notified.Wait(TimeSpan.FromSeconds(30)));
                Assert.Equal(new[] { false }, notices);
                Assert.True(DateTime.UtcNow - Activation.LastCheckTime < TimeSpan.FromMinutes(1));
            }, Installation.NewDataFile());

            Assert.Equal(new[] { "QueryByInstallID" }, _operations);
        }

        [Fact]
        public void ActivationWithServerDownIsConnectionError()
        {
            Installation.Run(() => Assert.Equal(ActivationResultCode.ConnectionError,
                Activation.ActivateSoftware(ActivationOperation.ManualActivation, "ABCDE-FGHIJ-KLMNO", "user@example.com")), Installation.NewDataFile());
        }

        [Fact]
        public void FirstUseWithoutDataFileQueriesStatusAndWritesTheFile()
        {
            RunWithServer(() =>
            {
                // Passing null as the data file makes the installation use App.config's
                // ActivationDataFile. Deleting that file makes this the first use.
                string dataFile = ConfigurationManager.AppSettings["ActivationDataFile"];
                File.Delete(dataFile);
                // Two notices are expected: one from the activation and one from the status query
                // started in the background.
                CountdownEvent notified = new CountdownEvent(2);
                Activation.ActivationInfo += (days, trialStarted, activated) => notified.Signal();

                Assert.False(Activation.FreeTrialStarted);

                // While the status query runs
                Assert.Equal(ActivationResultCode.ActivateInvalidCode, Activation.ActivateSoftware(ActivationOperation.ManualActivation, "ABCDE-FGHIJ-KLMNO", "user@example.com"));
                Assert.True(notified.Wait(TimeSpan.FromSeconds(30)));
                Assert.True(File.Exists(dataFile));
            }, null);

            // The two requests arrive from different threads in either order, so the list is
            // sorted before it is compared.
            Assert.Equal(new[] { "ManualActivation", "QueryByInstallID" }, _operations.OrderBy(operation => operation));
        }

        [Fact]
        public void RetryOperationsSendTheActivationParameters()
        {
            Installation.Run(() =>
            {
                string parameters = Validation.GetActivationServerParameters(ActivationOperation.PurchaseActivationRetry, "ABCDE-FGHIJ-KLMNO", "user@example.com");

                // The fields begin in this order: actcode, email, installid, computername. The
                // operation field comes later in the string.
                Assert.StartsWith("actcode=ABCDE-FGHIJ-KLMNO&email=user@example.com&installid=" + Activation.InstallationID + "&computername=" + Activation.ComputerID, parameters);
                Assert.Contains("operation=PurchaseActivationRetry", parameters);
            }, Installation.NewDataFile());
        }
    }
}
