using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;

namespace GameModDownloader.Tests
{
    /// <summary>
    /// Starts the add-on service's stand-in for the tests and stops it after them.
    /// </summary>
    public class AddOnServiceFixture : IDisposable
    {
        private readonly Process service;

        public AddOnServiceFixture()
        {
            Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", "AMD64");
            string dll = typeof(AddOnServiceFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .First(a => a.Key == "AddOnService").Value;
            this.service = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\"") { UseShellExecute = false });
            DateTime deadline = DateTime.Now.AddSeconds(30);
            while (true)
            {
                try
                {
                    new WebClient().DownloadString(ApplicationConstants.SupportUri);
                    return;
                }
                catch (WebException) when (DateTime.Now < deadline && !this.service.HasExited)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public void Dispose()
        {
            // The process has already exited when a stand-in started by hand holds the port.
            if (!this.service.HasExited)
            {
                this.service.Kill();
                this.service.WaitForExit();
            }
        }
    }
}
