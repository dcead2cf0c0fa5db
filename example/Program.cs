using System;
using WDActivation;

namespace Example
{
    // Uses the activation client as a host program would: Example.exe <activation code> <email address>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Activation.ActivationInfo += (days, trialStarted, activated) =>
                Console.WriteLine("Activation info: days={0}, trial started={1}, activated={2}", days, trialStarted, activated);

            // As the installer would
            Activation.TrialPeriod = 30;
            Console.WriteLine("Installation ID: " + Activation.InstallationID);

            Activation.StartFreeTrial();
            Console.WriteLine("Free trial days left: " + Activation.FreeTrialDaysLeft);

            Console.WriteLine("Activation: " + Activation.ActivateSoftware(args[0], args[1]));
            Console.WriteLine("Purchase URL: " + Activation.GetPurchaseURL(null));
        }
    }
}
