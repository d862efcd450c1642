/*
 * Checks Licence and LicenceForm against a local licence server that refuses every trial and key,
 * and also with no server at all. A Vendor instance runs that server for the length of its using
 * block. Licence.Load reads licence.ini, and Refresh and Activate ask the server and keep its
 * answer in State and Message. The last test starts the built program as its own process to watch
 * its startup order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace LanleNia.Tests
{
    // The licence stays in force: the vendor server stand-in refuses every trial and key.
    public class LicenceTests
    {
        [Fact]
        public void Trial_and_key_are_refused_with_the_servers_word()
        {
            TestEnv.Fresh();
            // The server exists only inside this using block; outside it, calls find no server to
            // reach.
            using (new Vendor())
            {
                Licence lic = Licence.Load();
                lic.Refresh();
                // Refresh copies the server's refusal text into Message and blocks the licence.
                Assert.Equal(LicenceState.Blocked, lic.State);
                Assert.StartsWith("Votre essai gratuit de 7 jours est terminé.", lic.Message);
                Assert.Equal("Licence requise", lic.Summary);
                // When blocked, Details carries the same text as Message.
                Assert.Equal(lic.Message, lic.Details);

                // The key is refused, and the reload below shows that a refused key is never
                // written to licence.ini.
                Assert.False(lic.Activate("auri-aaaaa-bbbbb-ccccc-ddddd"));
                Assert.Equal(LicenceState.Blocked, lic.State);
                Assert.Equal("Clé de licence inconnue. Vérifiez la clé saisie.", lic.Message);
                Assert.Equal("", Licence.Load().Key);
            }
        }

        [Fact]
        public void Without_the_server_the_licence_is_blocked_and_says_why()
        {
            TestEnv.Fresh();
            // With no server, Refresh cannot start a trial and says a connection is needed.
            Licence lic = Licence.Load();
            lic.Refresh();
            Assert.Equal(LicenceState.Blocked, lic.State);
            Assert.Equal("Une connexion Internet est nécessaire pour démarrer l'essai gratuit.", lic.Message);
            Assert.False(lic.Activate("AURI-AAAAA-BBBBB-CCCCC-DDDDD"));
            // Activate with no server gives a different message from an unknown key, so the user
            // can tell the two cases apart.
            Assert.StartsWith("Impossible de joindre le serveur de licences.", lic.Message);
        }

        [Fact]
        public void Licence_window_activates_retries_and_quits()
        {
            TestEnv.Fresh();
            using (new Vendor())
            {
                Licence lic = Licence.Load();
                lic.Refresh();
                using (LicenceForm f = new LicenceForm(lic, true))
                {
                    f.Show();
                    // The status label is found by its text, which must match the licence's
                    // message when the window opens.
                    Label status = Ui.Find<Label>(f, l => l.Text == lic.Message);
                    Assert.NotNull(status);
                    // The remove-key button stays hidden while no key is stored.
                    Assert.False(Ui.Find<Button>(f, b => b.Text == "Retirer la clé de ce PC").Visible);
                    Ui.Find<TextBox>(f, t => true).Text = "auri-aaaaa-bbbbb-ccccc-ddddd";
                    Button activate = Ui.Find<Button>(f, b => b.Text == "Activer");
                    activate.PerformClick();
                    Assert.Equal("Clé de licence inconnue. Vérifiez la clé saisie.", status.Text);
                    // A refused key keeps the window open, with the server's word in the status
                    // label.
                    Assert.True(f.Visible);

                    // An empty key asks the server again.
                    File.Delete(Path.Combine(Settings.Dir, "licence.ini"));
                    Ui.Find<TextBox>(f, t => true).Text = "";
                    activate.PerformClick();
                    // Activating with an empty box asks the server again; the rewritten
                    // licence.ini and the trial message in the status label show that a request
                    // was made.
                    Assert.True(File.Exists(Path.Combine(Settings.Dir, "licence.ini")));
                    Assert.StartsWith("Votre essai gratuit", status.Text);

                    Ui.Find<Button>(f, b => b.Text == "Quitter Auridose").PerformClick();
                    // Quitting closes the window with Cancel, so the caller can tell this apart
                    // from a successful activation.
                    Assert.Equal(DialogResult.Cancel, f.DialogResult);
                }
            }
        }

        [Fact]
        public void The_start_sends_pending_crash_reports_then_opens_the_licence_window()
        {
            // XDG_CONFIG_HOME is set to this folder, so the started program keeps its settings
            // under start-config/LanleNia.
            string config = Path.Combine(TestEnv.Root, "start-config");
            string reports = Path.Combine(config, "LanleNia", "rapports");
            // A crash report is left in the rapports folder before start, so the program finds it
            // waiting.
            Directory.CreateDirectory(reports);
            File.WriteAllText(Path.Combine(reports, "plantage-20260101-000000-000.txt"), "InvalidOperationException: essai");
            using (Vendor vendor = new Vendor())
            {
                ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LanleNia.exe"));
                psi.UseShellExecute = false;
                psi.EnvironmentVariables["XDG_CONFIG_HOME"] = config;
                using (Process p = Process.Start(psi))
                {
                    try
                    {
                        // licence.ini appears once the program has asked the licence server; by
                        // then the report must already be sent, which shows the order.
                        Assert.True(TestEnv.PumpUntil(() => File.Exists(Path.Combine(config, "LanleNia", "licence.ini")), 20000));
                        // A sent report is deleted locally, and its text is found in the folder
                        // where the server stores crashes.
                        Assert.Empty(Directory.GetFiles(reports));
                        Assert.Contains("InvalidOperationException: essai", File.ReadAllText(Directory.GetFiles(vendor.CrashDir)[0]));
                        // The required licence window holds the program.
                        TestEnv.Pump(1000);
                        Assert.False(p.HasExited);
                    }
                    finally { p.Kill(); }
                }
            }
        }
    }
}
