/*
 * Runs TrayApp as the program starts it, on the test audio endpoint, and watches it through its
 * private fields and menu items. Prepare writes config.ini and the device lines, Run builds the
 * app, and TestEnv.PumpUntil lets its timers run until a condition holds. Each test closes the app
 * with ExitThread in a finally block, except where the Quit item itself ends it. Message boxes are
 * answered in advance with Ui.Answer, which returns a function giving the text that was shown.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace LanleNia.Tests
{
    // The tray as the program runs it behind the licence check: TrayApp built on Licence.Load().
    public class TrayTests
    {
        // A fresh settings folder with this config.ini (the startup question already asked).
        private static void Prepare(string[] device, params string[] config)
        {
            TestEnv.Fresh(device);
            Directory.CreateDirectory(Settings.Dir);
            // With no config lines given, StartupAsked=True keeps the start-with-Windows question
            // from opening a message box.
            File.WriteAllLines(Path.Combine(Settings.Dir, "config.ini"), config.Length > 0 ? config : new[] { "StartupAsked=True" });
        }

        private static TrayApp Start(params string[] device)
        {
            Prepare(device);
            return Run();
        }

        /// <summary>
        /// Every run builds its own Licence from the settings folder, as the program does at start.
        /// </summary>
        private static TrayApp Run(params string[] args) { return new TrayApp(Licence.Load(), args); }

        private static string[] Playing(string volume = "0.5", string muted = "0")
        {
            return new[] { "Name=Casque", "Id=casque", "Wav=" + TestEnv.Sine("1k.wav", 1000, -10), "Volume=" + volume, "Muted=" + muted };
        }

        /// <summary>
        /// Reads the tooltip text the app last set, from a private field.
        /// </summary>
        private static string Tip(TrayApp app) { return Ui.Field<string>(app, "lastTip"); }
        /// <summary>
        /// The icon key holds several parts separated by '|'; only the first, the text drawn in the
        /// icon, is compared.
        /// </summary>
        private static string Icon(TrayApp app) { return Ui.Field<string>(app, "iconKey").Split('|')[0]; }

        [Fact]
        public void Icon_and_tooltip_show_the_level_reaching_the_ears()
        {
            TrayApp app = Start(Playing());
            try
            {
                // Default profile: 111.0 dB at full volume, −6.0 dB of volume, −10 dB of signal.
                Assert.True(TestEnv.PumpUntil(() => Tip(app).Contains("Direct 95 dBA"), 3000), Tip(app));
                Assert.Contains("Vol 50% · max 105 dB", Tip(app));
                // By default the icon shows the maximum, 111 − 6 = 105 dB, not the live level.
                Assert.Equal("105", Icon(app));

                // The loudest application at half volume takes 6 dB off the maximum.
                TestEnv.Device(Playing().Concat(new[] { "Session=0 0.5" }).ToArray());
                // A session volume of 0.5 is another −6 dB on the loudest application: 105 − 6 =
                // 99.
                Assert.True(TestEnv.PumpUntil(() => Icon(app) == "99", 3000), Icon(app));
                Assert.Contains("Vol 50% · Sons système 50% · max 99 dB", Tip(app));

                TestEnv.Device(Playing("0.5", "1"));
                // A muted output shows M in the icon, and no output shows a question mark.
                Assert.True(TestEnv.PumpUntil(() => Icon(app) == "M", 2000));
                Assert.Contains("Son coupé", Tip(app));

                TestEnv.Device();
                Assert.True(TestEnv.PumpUntil(() => Icon(app) == "?", 3000));
                Assert.Contains("Aucune sortie audio", Tip(app));
            }
            finally { app.ExitThread(); }
        }

        [Fact]
        public void Icon_mode_switches_to_the_live_level_and_is_kept()
        {
            TrayApp app = Start(Playing());
            try
            {
                Ui.MenuItem(app, "Icône : niveau en direct").PerformClick();
                // After the switch the icon shows the live 95 dB, and the choice is saved at once.
                Assert.True(TestEnv.PumpUntil(() => Icon(app) == "95", 3000), Icon(app));
                Assert.True(Settings.Load().IconLive);
            }
            finally { app.ExitThread(); }
        }

        [Fact]
        public void Listening_time_warns_at_80_percent_and_pauses_at_the_limit_only_while_sound_plays()
        {
            Prepare(Playing());
            DoseTracker d = new DoseTracker();
            // Saved before the app starts, so the app loads a level counter already past 80 %.
            d.Level = 0.85;
            d.Save();
            TrayApp app = Run();
            try
            {
                DoseTracker dose = Ui.Field<DoseTracker>(app, "dose");
                Assert.True(TestEnv.PumpUntil(() => dose.LevelWarned80, 2000));
                Assert.False(dose.LevelOver);
                // The warning flag is also saved to dose.ini, so the warning is not given twice
                // after a restart.
                Assert.True(DoseTracker.Load().LevelWarned80);

                // Set just under 1 so that the sound still playing pushes the counter over the
                // limit.
                dose.Level = 0.9999;
                Assert.True(TestEnv.PumpUntil(() => dose.LevelOver, 2000));
                Assert.Contains("PAUSE", Tip(app));

                TestEnv.Device(Playing("0.5", "1"));
                // The first pump lets the app see the mute; the two readings after it must match,
                // because nothing is counted while sound is muted.
                TestEnv.Pump(300);
                double level = dose.Level, energy = dose.Energy;
                TestEnv.Pump(500);
                Assert.Equal(level, dose.Level);
                Assert.Equal(energy, dose.Energy);
            }
            finally { app.ExitThread(); }
        }
    
        [Fact]
        public void A_full_weekly_dose_starts_the_mandatory_pause()
        {
            Prepare(Playing());
            DoseTracker d = new DoseTracker();
            // Just under 100 % of the week's allowance at 95 dB, with the level counter at zero.
            d.Add(95, d.Allowance * 0.9999 / DoseTracker.PressureSq(95) * 3600);
            // With the level counter at zero, only the weekly dose can start the pause.
            d.Level = 0;
            d.Save();
            TrayApp app = Run();
            try
            {
                DoseTracker dose = Ui.Field<DoseTracker>(app, "dose");
                Assert.True(TestEnv.PumpUntil(() => dose.Holding, 3000));
                // The pause lasts at least 900 s.
                Assert.True(dose.PauseNeededSec >= 900);
                Assert.Contains("· pause", Tip(app));
            }
            finally { app.ExitThread(); }
        }

        [Fact]
        public void Dose_reset_asks_first_and_quit_saves_the_dose()
        {
            TrayApp app = Start(Playing());
            DoseTracker dose = Ui.Field<DoseTracker>(app, "dose");
            Assert.True(TestEnv.PumpUntil(() => dose.Energy > 0, 3000));
            // The answer No is set before the click, so the confirmation box is answered as soon
            // as it opens.
            Func<string> asked = Ui.Answer(DialogResult.No);
            Ui.MenuItem(app, "Effacer l'historique").PerformClick();
            Assert.Contains("Effacer l'historique d'écoute", asked());
            // Answering No leaves the dose untouched.
            Assert.True(dose.Energy > 0);

            Ui.Answer(DialogResult.Yes);
            Ui.MenuItem(app, "Effacer l'historique").PerformClick();
            // Answering Yes clears the dose and saves the file at once.
            Assert.Equal(0, DoseTracker.Load().Energy);

            // Sound plays for a while after the reset, so the dose saved on Quit is above zero.
            TestEnv.Pump(500);
            Ui.MenuItem(app, "Quitter").PerformClick();
            // Quit saves the dose held in memory; the app is not closed in a finally block because
            // Quit ends it.
            Assert.Equal(dose.Energy, DoseTracker.Load().Energy, 9);
            Assert.True(dose.Energy > 0);
        }

        [Fact]
        public void Start_with_Windows_is_asked_once_toggled_and_the_old_entry_migrated()
        {
            const string run = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
            // Both the current and the old Run entries are removed first, so the test starts with
            // neither.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(run))
            {
                k.DeleteValue("Auridose", false);
                k.DeleteValue("LanleNia", false);
            }
            // StartupAsked=False makes the app ask the question at start, and no device is needed
            // for that.
            Prepare(new string[0], "StartupAsked=False");
            Func<string> asked = Ui.Answer(DialogResult.Yes);
            TrayApp app = Run();
            try
            {
                // The box opens from the app's timer, not from the constructor, so the test pumps
                // until it has been answered.
                Assert.True(TestEnv.PumpUntil(() => asked() != null, 3000));
                Assert.Contains("Démarrer Auridose automatiquement", asked());
                TestEnv.Pump(200);
                Assert.True(Ui.MenuItem(app, "Démarrer avec Windows").Checked);
                Assert.True(Settings.Load().StartupAsked);
                Ui.MenuItem(app, "Démarrer avec Windows").PerformClick();
                // Clicking the item turns the option off and removes the current Run entry.
                Assert.False(Ui.MenuItem(app, "Démarrer avec Windows").Checked);
            }
            finally { app.ExitThread(); }
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(run, true))
            {
                Assert.Null(k.GetValue("Auridose"));
                // Only the old entry is set, under a placeholder value.
                k.SetValue("LanleNia", "ancien");
            }
            app = Run();
            try
            {
                // The old entry counts as enabled, and the start moves it to the current entry
                // with the quoted path of the exe.
                Assert.True(Ui.MenuItem(app, "Démarrer avec Windows").Checked);
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(run, true))
                {
                    Assert.Null(k.GetValue("LanleNia"));
                    Assert.Equal("\"" + Application.ExecutablePath + "\"", k.GetValue("Auridose"));
                    // Removed so that the next test run finds a clean key.
                    k.DeleteValue("Auridose", false);
                }
            }
            finally { app.ExitThread(); }
        }

        [Fact]
        public void Profile_follows_the_output_device_and_the_menu_switches_it()
        {
            // casque keeps the default name, which the first profile created by Settings also has.
            Profile casque = new Profile(), enceinte = new Profile();
            enceinte.Name = "Enceinte";
            enceinte.Kind = DeviceKind.Speaker;
            enceinte.DeviceId = "hdmi";
            Prepare(Playing(), "StartupAsked=True");
            Settings st = Settings.Load();
            st.Profiles.Add(enceinte);
            st.Save();
            TrayApp app = Run();
            try
            {
                ToolStripMenuItem menu = Ui.MenuItem(app, "Profil");
                Assert.Equal("Profil : " + casque.Name, menu.Text);
                TestEnv.Device("Name=HDMI", "Id=hdmi", "Volume=1");
                // A change of output device to the id bound to Enceinte makes the app switch to
                // that profile and save it as active.
                Assert.True(TestEnv.PumpUntil(() => Settings.Load().Active == 1, 4000));
                Assert.Equal("Profil : Enceinte", menu.Text);
                Assert.Contains("[Enceinte]", Tip(app));
                // The first item in the drop-down is the first profile; choosing it switches back
                // and saves.
                menu.DropDownItems[0].PerformClick();
                Assert.Equal(0, Settings.Load().Active);
                Assert.Equal("Profil : " + casque.Name, menu.Text);
            }
            finally { app.ExitThread(); }
        }
    }
}
