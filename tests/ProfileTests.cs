/*
 * Checks the Profile level model, saving and loading several profiles in config.ini, and the
 * embedded headphone and speaker catalogue. SplAtFullVolume gives the level at full volume, from
 * sensitivity and output voltage for wired devices, from MaxSpl for wireless ones, and with
 * distance and knob losses for speakers. Settings.Load and Save round-trip the profile list and
 * the active index.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace LanleNia.Tests
{
    // Profile, Settings (config.ini) and the embedded catalogue.
    public class ProfileTests
    {
        [Fact]
        public void Level_at_full_volume_follows_the_device_kind()
        {
            Profile p = new Profile();
            // 117.5 dB/V with 0.475 V at the earphones.
            Assert.Equal(111.04, p.SplAtFullVolume(), 2);
            p.Adapter10 = true;
            // The Adapter10 option takes about 3.7 dB off the wired level.
            Assert.Equal(107.3, p.SplAtFullVolume(), 1);
            p.Kind = DeviceKind.Wireless;
            p.MaxSpl = 98;
            // A wireless profile uses MaxSpl as given.
            Assert.Equal(98, p.SplAtFullVolume());
            p.Kind = DeviceKind.Speaker;
            p.ListenDistance = 2;
            // Going from the reference distance to 2 m halves the distance, which costs
            // 20·log10(2) = 6.02 dB.
            Assert.Equal(98 - 6.02, p.SplAtFullVolume(), 2);
            p.KnobLinked = false;
            p.KnobPos = 5;
            // An unlinked knob adds its own loss on top of the distance loss: 16.5 dB at position
            // 5 on a log knob, 30 dB at the same position on a linear one.
            Assert.Equal(98 - 6.02 - 16.5, p.SplAtFullVolume(), 1);
            p.KnobLog = false;
            Assert.Equal(98 - 6.02 - 30, p.SplAtFullVolume(), 1);
        }

        [Fact]
        public void Config_keeps_several_profiles_and_falls_back_from_a_bad_active_index()
        {
            TestEnv.Fresh();
            Settings st = Settings.Load();
            Assert.Single(st.Profiles);
            // Clone copies the active profile under a new name, and the copy is then changed.
            Profile spk = st.P.Clone("Salon");
            spk.Kind = DeviceKind.Speaker;
            spk.RefDistance = 0.5;
            spk.DeviceId = "hdmi";
            st.Profiles.Add(spk);
            st.Active = 1;
            st.IconLive = true;
            st.Save();
            Settings again = Settings.Load();
            Assert.Equal(2, again.Profiles.Count);
            Assert.Equal("Salon", again.P.Name);
            Assert.Equal(DeviceKind.Speaker, again.P.Kind);
            Assert.Equal(0.5, again.P.RefDistance);
            Assert.True(again.IconLive);
            // ProfileForDevice gives the index of the profile bound to a device id, or −1 when
            // none matches; an empty id matches none.
            Assert.Equal(1, again.ProfileForDevice("hdmi"));
            Assert.Equal(-1, again.ProfileForDevice(""));
            // NameExists ignores case and skips the profile passed as its second argument, so a
            // profile never clashes with its own name.
            Assert.True(again.NameExists("salon", again.Profiles[0]));
            Assert.False(again.NameExists("salon", again.P));

            string file = Path.Combine(Settings.Dir, "config.ini");
            File.WriteAllLines(file, File.ReadAllLines(file).Select(l => l.StartsWith("Active=") ? "Active=5" : l));
            // An out-of-range Active index falls back to the first profile.
            Assert.Equal(0, Settings.Load().Active);
            // An old single-profile file gives one profile with its values.
            File.WriteAllLines(file, new[] { "Sensitivity=100", "Kind=7" });
            st = Settings.Load();
            Assert.Equal(100, st.P.Sensitivity);
            // The old file's Kind value loads as Jack.
            Assert.Equal(DeviceKind.Jack, st.P.Kind);
        }

        [Fact]
        public void Catalogue_models_set_a_profile_of_each_kind()
        {
            Assert.Contains("Truthear", Catalog.Brands());
            // Single fails if the brand lists this model more than once.
            CatalogEntry red = Catalog.Models("Truthear").Single(e => e.Model == "Zero:RED");
            Profile p = new Profile();
            // The kind set here must be overwritten by ApplyTo.
            p.Kind = DeviceKind.Wireless;
            red.ApplyTo(p);
            Assert.Equal(DeviceKind.Jack, p.Kind);
            Assert.Equal(117.5, p.Sensitivity);
            Assert.Equal(16, p.Impedance);

            // The first wireless entry with a known maximum is chosen, so that SplAtFullVolume
            // returns that maximum.
            CatalogEntry bt = Catalog.All.First(e => e.Wireless && !double.IsNaN(e.BtMax));
            bt.ApplyTo(p);
            Assert.Equal(DeviceKind.Wireless, p.Kind);
            Assert.Equal(bt.BtMax, p.SplAtFullVolume());

            CatalogEntry spk = Catalog.All.First(e => e.Type == "enceinte");
            Assert.EndsWith("(enceinte)", spk.Label);
            // Unlinked here so the test can see that applying a speaker entry links the knob
            // again.
            p.KnobLinked = false;
            spk.ApplyTo(p);
            Assert.Equal(DeviceKind.Speaker, p.Kind);
            Assert.True(p.KnobLinked);
            Assert.Equal(spk.SpeakerMax, p.MaxSpl);
        }
    }
}
