using System;
using System.IO;
using Xunit;

namespace LanleNia.Tests
{
    public class CrashTests
    {
        [Fact]
        public void Test_crash_is_reported_and_sent_at_the_next_start_when_allowed()
        {
            TestEnv.Fresh();
            Directory.CreateDirectory(Settings.Dir);
            File.WriteAllLines(Path.Combine(Settings.Dir, "config.ini"), new[] { "StartupAsked=True" });
            TrayApp app = new TrayApp(Licence.Load(), new[] { "--test-plantage" });
            Exception crash;
            try
            {
                // The message loop meets the exception about 3 s after the start.
                crash = Record.Exception(() => TestEnv.Pump(5000));
            }
            finally { app.ExitThread(); }
            Assert.Equal("Plantage d'essai (--test-plantage)", crash.Message);
            Crash.Write(crash);
            string reports = Path.Combine(Settings.Dir, "rapports");
            Assert.Single(Directory.GetFiles(reports));

            using (Vendor vendor = new Vendor())
            {
                Updater.Current.SendCrashReports = false;
                Crash.SendPending();
                Assert.Single(Directory.GetFiles(reports));
                Assert.False(Directory.Exists(vendor.CrashDir));

                Updater.Current.SendCrashReports = true;
                Crash.SendPending();
                Assert.Empty(Directory.GetFiles(reports));
                string received = File.ReadAllText(Directory.GetFiles(vendor.CrashDir)[0]);
                Assert.Contains("Version : 1.0", received);
                Assert.Contains("Plantage d'essai (--test-plantage)", received);
            }
            // Without the server the report waits for the next start.
            Crash.Write(crash);
            Crash.SendPending();
            Assert.Single(Directory.GetFiles(reports));
        }
    }
}
