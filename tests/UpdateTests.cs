/*
 * Checks Updater's check, notify, download and replace steps, and the tray's update menu and
 * details button. Updater keeps its state in update.ini and is loaded here by reflection through
 * the same non-public Load the program uses. A Vendor instance without arguments offers no update,
 * while Vendor(file, version, notes) offers that file as the given version. Message boxes are
 * answered in advance with Ui.Answer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace LanleNia.Tests
{
    public class UpdateTests
    {
        // Updater as the program loads it from update.ini.
        private static Updater Load()
        {
            // Load is non-public, so it is called by reflection; a null target is used because it
            // is static.
            return (Updater)typeof(Updater).GetMethod("Load", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
        }

        private static string Offered()
        {
            // The text written here is what Download must hand back.
            string file = Path.Combine(TestEnv.Root, "LanleNia-1.1.exe");
            File.WriteAllText(file, "nouvelle version");
            return file;
        }

        [Fact]
        public void Check_reports_no_update_an_update_with_notes_or_the_error()
        {
            TestEnv.Fresh();
            Updater u = Load();
            Assert.True(u.DueForAutoCheck);
            // With no server the check fails, the error is kept and shown after the current
            // version, and the automatic check stays due.
            Assert.False(u.Check());
            Assert.Equal("serveur de mise à jour injoignable", u.Error);
            Assert.Equal("1.0 — serveur de mise à jour injoignable", u.StatusText);
            Assert.True(u.DueForAutoCheck);

            using (new Vendor())
            {
                Assert.True(u.Check());
                Assert.Equal("", u.Available);
                Assert.Equal("1.0 — à jour", u.StatusText);
                // A successful check is recorded and saved, so neither this Updater nor a freshly
                // loaded one is due.
                Assert.False(u.DueForAutoCheck);
                Assert.False(Load().DueForAutoCheck);
                // There is nothing new to announce, so no balloon is shown.
                Assert.False(u.TakeNotification());
            }
            using (new Vendor(Offered(), "1.1", "Corrections"))
            {
                Assert.True(u.Check());
                Assert.Equal("1.1", u.Available);
                Assert.Equal("Corrections", u.Notes);
                Assert.Equal("1.0 — version 1.1 disponible", u.StatusText);
                // The balloon shows once per version, across restarts too.
                Assert.True(u.TakeNotification());
                // A second call gives false, and a freshly loaded Updater gives false for the same
                // version, because the announced version is saved.
                Assert.False(u.TakeNotification());
                Updater again = Load();
                Assert.True(again.Check());
                Assert.False(again.TakeNotification());

                // Download returns the path of a local copy of the offered file.
                Assert.Equal("nouvelle version", File.ReadAllText(u.Download()));
            }
            u.AutoCheck = false;
            u.Save();
            // AutoCheck is written by Save and read back by Load.
            Assert.False(Load().AutoCheck);
        }

        [Fact]
        public void Tray_check_asks_before_installing_the_offered_version()
        {
            TestEnv.Fresh();
            Directory.CreateDirectory(Settings.Dir);
            // StartupAsked=True keeps the start-with-Windows question out of the way of the update
            // boxes.
            File.WriteAllLines(Path.Combine(Settings.Dir, "config.ini"), new[] { "StartupAsked=True" });
            TrayApp app = new TrayApp(Licence.Load(), new string[0]);
            try
            {
                using (new Vendor())
                {
                    // From the details window's button.
                    Ui.MenuItem(app, "Détails et réglages").PerformClick();
                    DetailsForm details = Ui.Field<DetailsForm>(app, "form");
                    Func<string> said = Ui.Answer(DialogResult.OK);
                    Ui.Find<Button>(details, b => b.Text == "Rechercher une mise à jour").PerformClick();
                    // The check runs in the background, so the test pumps until the box has been
                    // answered.
                    Assert.True(TestEnv.PumpUntil(() => said() != null, 10000));
                    Assert.Contains("Auridose est à jour (version 1.0).", said());
                    // The details window's version label shows the same status text as the
                    // Updater.
                    Assert.Equal("1.0 — à jour", Ui.Field<Label>(details, "lVersion").Text);
                }
                using (new Vendor(Offered(), "1.1", "Corrections"))
                {
                    // Answering No declines the install, so the program keeps running.
                    Func<string> asked = Ui.Answer(DialogResult.No);
                    Ui.MenuItem(app, "Rechercher une mise à jour").PerformClick();
                    Assert.True(TestEnv.PumpUntil(() => asked() != null, 10000));
                    Assert.Contains("Auridose 1.1 est disponible (vous avez la 1.0).", asked());
                    Assert.Contains("Corrections", asked());
                    // Once an update is known, the menu item names the version.
                    Assert.Equal("Mise à jour 1.1 disponible…", Ui.MenuItem(app, "Mise à jour").Text);
                }
                Func<string> failed = Ui.Answer(DialogResult.OK);
                // Updater.Current is the instance shared with the tray; clearing Available makes
                // the menu item run a new check instead of offering 1.1, and with no server that
                // check fails.
                Updater.Current.Available = "";
                Ui.MenuItem(app, "Mise à jour").PerformClick();
                Assert.True(TestEnv.PumpUntil(() => failed() != null, 10000));
                Assert.Contains("Impossible de vérifier les mises à jour : serveur de mise à jour injoignable.", failed());
            }
            finally { app.ExitThread(); }
        }

        [Fact]
        public void A_failed_replacement_puts_the_program_back()
        {
            string exe = Application.ExecutablePath;
            byte[] before = File.ReadAllBytes(exe);
            // Replacing with a file that does not exist throws, and the exe must be byte-for-byte
            // as before, with no .old copy left.
            Assert.Throws<IOException>(() => Load().ReplaceAndRestart(Path.Combine(TestEnv.Root, "absent.exe")));
            Assert.Equal(before, File.ReadAllBytes(exe));
            Assert.False(File.Exists(Path.ChangeExtension(exe, ".old")));
        }

        [Fact]
        public void Restart_arguments_name_the_previous_process()
        {
            // A restart is marked by --apres-maj; other flags do not count.
            Assert.True(Updater.IsRestart(new[] { "--apres-maj", "123" }));
            Assert.False(Updater.IsRestart(new[] { "--mise-a-jour" }));
            // A process that is gone, or no id at all, does not hold the start.
            DateTime t = DateTime.Now;
            Updater.WaitForPrevious(new[] { "--apres-maj", "999999" });
            Updater.WaitForPrevious(new[] { "--apres-maj" });
            // Neither call waits: one names a process that does not exist and the other gives no
            // id.
            Assert.True((DateTime.Now - t).TotalSeconds < 2);
            using (Process previous = Process.Start("sleep", "1"))
            {
                // With a live process the call waits until that process has ended.
                Updater.WaitForPrevious(new[] { "--apres-maj", previous.Id.ToString() });
                Assert.True(previous.HasExited);
            }
        }
    }
}
