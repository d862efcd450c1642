using System;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace LanleNia.Tests
{
    public class DetailsTests
    {
        private static Settings settings;
        private static int changed;

        private static DetailsForm Open(DoseTracker dose = null, params Profile[] profiles)
        {
            TestEnv.Fresh();
            settings = Settings.Load();
            if (profiles.Length > 0) { settings.Profiles.Clear(); settings.Profiles.AddRange(profiles); }
            settings.Save();
            changed = 0;
            DetailsForm f = new DetailsForm(settings, dose ?? new DoseTracker(), () => changed++);
            f.Show();
            return f;
        }

        private static Profile Kind(DeviceKind kind, string name)
        {
            Profile p = new Profile();
            p.Name = name;
            p.Kind = kind;
            p.MaxSpl = 95;
            return p;
        }

        private static Snapshot Snap(DoseTracker dose, string deviceId)
        {
            Snapshot s = new Snapshot();
            s.Audio = new AudioState { Ok = true, DeviceId = deviceId, DeviceName = "Casque USB", VolumeScalar = 0.5f, VolumeDb = -6.02f };
            s.Dose = dose;
            s.MaxSpl = 105;
            s.Playing = true;
            s.LiveSpl = 95;
            return s;
        }

        private static T F<T>(DetailsForm f, string name) { return Ui.Field<T>(f, name); }

        [Fact]
        public void Shows_the_fields_of_each_kind_and_saves_an_edit()
        {
            using (DetailsForm f = Open(null, Kind(DeviceKind.Jack, "Filaire"), Kind(DeviceKind.Wireless, "Sans fil"), Kind(DeviceKind.Speaker, "Enceinte")))
            {
                ComboBox profile = F<ComboBox>(f, "cbProfile");
                Func<string, bool> shown = n => F<Control>(f, n).Visible;
                Assert.True(shown("nSens") && shown("nVrms") && !shown("nBtMax") && !shown("nSpkMax"));
                profile.SelectedIndex = 1;
                Assert.True(!shown("nSens") && shown("nBtMax") && !shown("nSpkMax"));
                Assert.Equal(95m, F<NumericUpDown>(f, "nBtMax").Value);
                profile.SelectedIndex = 2;
                Assert.True(!shown("nSens") && !shown("nBtMax") && shown("nSpkMax") && shown("nDist") && !shown("nKnobPos"));
                F<CheckBox>(f, "cKnobLinked").Checked = false;
                Assert.True(shown("nKnobPos") && shown("cbKnobType"));
                F<NumericUpDown>(f, "nDist").Value = 2;

                Settings saved = Settings.Load();
                Assert.Equal(2, saved.Active);
                Assert.Equal(2.0, saved.P.ListenDistance);
                Assert.False(saved.P.KnobLinked);
                Assert.True(changed > 0);

                // Changing the kind keeps the level field's value.
                F<ComboBox>(f, "cbKind").SelectedIndex = 1;
                Assert.True(shown("nBtMax"));
                Assert.Equal(DeviceKind.Wireless, Settings.Load().P.Kind);
                Assert.Equal(95, Settings.Load().P.MaxSpl);
            }
        }

        [Fact]
        public void New_rename_and_delete_profiles()
        {
            using (DetailsForm f = Open())
            {
                string name = settings.P.Name;
                Ui.Answer(DialogResult.OK, d => Ui.Find<TextBox>(d, t => true).Text = "Bureau");
                Ui.Find<Button>(f, b => b.Text == "Nouveau…").PerformClick();
                Assert.Equal(new[] { name, "Bureau" }, Settings.Load().Profiles.ConvertAll(p => p.Name));
                Assert.Equal(1, Settings.Load().Active);

                // A name already taken is refused, then the prompt comes back.
                Ui.Answer(DialogResult.OK, d => Ui.Find<TextBox>(d, t => true).Text = name.ToUpper());
                Func<string> refused = Ui.Answer(DialogResult.OK);
                Button rename = Ui.Find<Button>(f, b => b.Text == "Renommer…");
                Timer later = new Timer { Interval = 400 };
                later.Tick += (s, e) => { later.Stop(); Ui.Answer(DialogResult.OK, d => Ui.Find<TextBox>(d, t => true).Text = "Maison"); };
                later.Start();
                rename.PerformClick();
                Assert.Contains("Un profil porte déjà ce nom.", refused());
                Assert.Equal("Maison", Settings.Load().P.Name);

                Ui.Answer(DialogResult.Yes);
                Ui.Find<Button>(f, b => b.Text == "Supprimer").PerformClick();
                Settings st = Settings.Load();
                Assert.Single(st.Profiles);
                Assert.Equal(name, st.P.Name);
                Assert.False(Ui.Find<Button>(f, b => b.Text == "Supprimer").Enabled);
            }
        }

        [Fact]
        public void Binds_the_profile_to_the_current_output()
        {
            DoseTracker dose = new DoseTracker();
            using (DetailsForm f = Open(dose, Kind(DeviceKind.Jack, "Casque"), Kind(DeviceKind.Speaker, "Enceinte")))
            {
                CheckBox auto = F<CheckBox>(f, "cAuto");
                Assert.False(auto.Enabled);
                f.UpdateValues(Snap(dose, "usb"));
                Assert.Equal("Activer automatiquement quand la sortie est : Casque USB (actuelle)", auto.Text);
                auto.Checked = true;
                Assert.Equal("usb", Settings.Load().Profiles[0].DeviceId);

                // The output moves to the other profile.
                F<ComboBox>(f, "cbProfile").SelectedIndex = 1;
                Assert.False(auto.Checked);
                auto.Checked = true;
                Settings st = Settings.Load();
                Assert.Equal("", st.Profiles[0].DeviceId);
                Assert.Equal("usb", st.Profiles[1].DeviceId);
                Assert.Equal("Casque USB", st.Profiles[1].DeviceName);
                auto.Checked = false;
                Assert.Equal(-1, Settings.Load().ProfileForDevice("usb"));
            }
        }

        [Fact]
        public void Catalogue_model_makes_a_new_profile_or_replaces_the_current_device()
        {
            using (DetailsForm f = Open())
            {
                ComboBox brand = F<ComboBox>(f, "cbBrand"), model = F<ComboBox>(f, "cbModel");
                Assert.False(model.Enabled);
                brand.SelectedItem = "Genelec";
                Assert.Equal("max 104.0 dB à 1 m", F<Label>(f, "lCatInfo").Text);
                Ui.Answer(DialogResult.OK);
                F<Button>(f, "bCreate").PerformClick();
                Settings st = Settings.Load();
                Assert.Equal("Genelec 8030C", st.P.Name);
                Assert.Equal(DeviceKind.Speaker, st.P.Kind);
                Assert.Equal(104, st.P.MaxSpl);

                brand.SelectedItem = "Sennheiser";
                Func<string> asked = Ui.Answer(DialogResult.Yes);
                F<Button>(f, "bApplyCat").PerformClick();
                Assert.Contains("Remplacer les réglages de l'appareil du profil « Genelec 8030C »", asked());
                st = Settings.Load();
                Assert.Equal("Genelec 8030C", st.P.Name);
                Assert.Equal(DeviceKind.Jack, st.P.Kind);
                Assert.Equal(97, st.P.Sensitivity);
                Assert.Equal(32, st.P.Impedance);
            }
        }

        [Fact]
        public void Live_values_dose_rows_and_history_by_day_and_week()
        {
            DoseTracker dose = new DoseTracker();
            dose.Add(85, 2 * 3600);
            dose.Days[DoseTracker.DayKey(DateTime.Today.AddDays(-20))] = new double[] { DoseTracker.PressureSq(80) * 3, 3 * 3600 };
            using (DetailsForm f = Open(dose))
            {
                Label hist = F<Label>(f, "lHist");
                Assert.Contains("Cette semaine : 2 h 00 (moy. 85 dB)", hist.Text);
                Assert.Contains("30 derniers jours : 5 h 00 (moy. 83 dB)", hist.Text);
                HistoryChart chart = F<HistoryChart>(f, "chart");
                using (Bitmap b = new Bitmap(chart.Width, chart.Height))
                {
                    chart.DrawToBitmap(b, new Rectangle(0, 0, chart.Width, chart.Height));
                    Ui.Find<RadioButton>(f, r => r.Text.StartsWith("Par semaine")).Checked = true;
                    Assert.True(chart.Weeks);
                    chart.DrawToBitmap(b, new Rectangle(0, 0, chart.Width, chart.Height));
                }

                f.UpdateValues(Snap(dose, "usb"));
                Assert.Equal("105.0 dB SPL", F<Label>(f, "lMax").Text);
                Assert.Equal("95.0 dBA", F<Label>(f, "lLive").Text);
                Assert.Equal("25 % de la limite  (à 95 dB : 47 min au total)", F<Label>(f, "lLevelUsed").Text);
                Assert.StartsWith("16 %", F<Label>(f, "lDose").Text);
                Assert.Equal("2 h 00", F<Label>(f, "lListen").Text);

                F<CheckBox>(f, "cSensitive").Checked = true;
                Assert.True(DoseTracker.Load().Sensitive);
                f.UpdateValues(Snap(dose, "usb"));
                Assert.StartsWith("50 %", F<Label>(f, "lDose").Text);
            }
        }
    }
}
