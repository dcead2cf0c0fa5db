using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using WDActivation;
using Xunit;

// The tests share the data files' folder and the stand-in server's port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WDActivation.Tests
{
    // Activation is all static and caches what it reads: one AppDomain is one installation.
    internal static class Installation
    {
        // The ActivationURL of App.config
        public const string ServerPrefix = "http://127.0.0.1:8731/";

        public static string NewDataFile()
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dat");
        }

        // Runs body in a new installation whose data file is dataFile, or App.config's ActivationDataFile when null.
        // No domain is unloaded (see xunit.runner.json): Mono can abort while it unloads a domain whose threads still run.
        public static void Run(CrossAppDomainDelegate body, string dataFile)
        {
            string assembly = typeof(Installation).Assembly.Location;
            AppDomainSetup setup = new AppDomainSetup() { ApplicationBase = Path.GetDirectoryName(assembly), ConfigurationFile = assembly + ".config" };
            AppDomain domain = AppDomain.CreateDomain("Installation", null, setup);
            if (null != dataFile)
            {
                domain.SetData("DataFile", dataFile);
                domain.DoCallBack(() => Activation.ActivationDataPath = (string)AppDomain.CurrentDomain.GetData("DataFile"));
            }

            domain.SetData("Body", body);
            domain.DoCallBack(RunBody);
        }

        private static void RunBody()
        {
            try
            {
                ((CrossAppDomainDelegate)AppDomain.CurrentDomain.GetData("Body"))();
            }
            catch (Exception ex)
            {
                // xunit's assertion exceptions can't cross domains
                throw new Exception(ex.ToString());
            }
        }

        // Starts the stand-in activation server; it adds each request's operation to operations.
        public static HttpListener StartServer(List<string> operations)
        {
            return ActivationServer.Server.Start(ServerPrefix, operation => { lock (operations) { operations.Add(operation); } });
        }
    }
}
