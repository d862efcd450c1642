/*
 * Checks AudioMonitor and SessionWatcher against a test audio endpoint configured by TestEnv with
 * key=value device lines. A Wav line sets what the endpoint plays, and the other lines set its
 * name, id, volume, mute and per-process sessions. TestEnv.Device changes these lines while a
 * monitor is open; CheckDevice picks up the change and Read or ReadCapture report it.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace LanleNia.Tests
{
    // AudioMonitor and SessionWatcher against the stand-in endpoint (stubs/ole32.c).
    public class MeasurementTests
    {
        /// <summary>
        /// Returns the mean square of the captured, A-weighted signal over roughly half a second.
        /// </summary>
        private static double Capture(AudioMonitor audio)
        {
            double power, seconds;
            // The first packets run through the filter's settling; only the later ones count.
            Thread.Sleep(300);
            // This first read throws away what has built up so far, including the settling
            // packets.
            audio.ReadCapture(out power, out seconds);
            Thread.Sleep(500);
            Assert.True(audio.ReadCapture(out power, out seconds));
            // Packets come in real time.
            Assert.InRange(seconds, 0.45, 2);
            return power;
        }

        [Fact]
        public void Reads_volume_mute_peak_and_the_A_weighted_capture_of_the_default_output()
        {
            // The Wav line plays a 1 kHz sine at −10 dBFS.
            TestEnv.Fresh("Name=Casque USB", "Id={0.0.0.00000000}.{usb}", "Wav=" + TestEnv.Sine("1k.wav", 1000, -10), "Volume=0.5", "Muted=0", "Hardware=1");
            using (AudioMonitor audio = new AudioMonitor())
            {
                audio.CheckDevice();
                AudioState s = audio.Read();
                Assert.True(s.Ok);
                Assert.Equal("Casque USB", s.DeviceName);
                Assert.Equal("{0.0.0.00000000}.{usb}", s.DeviceId);
                Assert.Equal(0.5f, s.VolumeScalar);
                // A volume scalar of 0.5 is 20·log10(0.5) = −6.02 dB.
                Assert.Equal(-6.02, s.VolumeDb, 2);
                Assert.False(s.Muted);
                Assert.True(s.HardwareVolume);
                // Peak is the signal's own peak, 10^(−10/20) ≈ 0.316, not scaled by the 0.5
                // volume.
                Assert.Equal(0.316, s.Peak, 2);
                Assert.True(audio.CaptureOk);
                // A sine's mean square is half its peak squared: 0.05 at −10 dBFS, unchanged by the
                // A-weighting at 1 kHz.
                Assert.Equal(-13.0, 10 * Math.Log10(Capture(audio)), 0);

                // At 100 Hz the A-weighting takes off 19.1 dB.
                TestEnv.Device("Name=Casque USB", "Id={0.0.0.00000000}.{usb}", "Wav=" + TestEnv.Sine("100.wav", 100, -10), "Volume=0.5", "Muted=1");
                // CheckDevice is what picks up the changed device, so it is called before reading
                // again.
                audio.CheckDevice();
                s = audio.Read();
                Assert.True(s.Muted);
                // −13.0 dB less 19.1 dB gives −32.1 dB; being muted does not stop the capture.
                Assert.Equal(-32.1, 10 * Math.Log10(Capture(audio)), 0);

                // No output: Read is not Ok, and capture is off until a device comes back.
                TestEnv.Device();
                // Read reports no device before CheckDevice has run again.
                Assert.False(audio.Read().Ok);
                audio.CheckDevice();
                Assert.False(audio.CaptureOk);
                TestEnv.Device("Name=Haut-parleurs", "Id=spk", "Volume=1");
                audio.CheckDevice();
                s = audio.Read();
                Assert.True(s.Ok);
                Assert.Equal("spk", s.DeviceId);
                // The new device has no Wav line, so its peak is zero.
                Assert.Equal(0f, s.Peak);
            }
        }

        [Fact]
        public void Lists_the_playing_applications_with_their_volume()
        {
            // Process 1 always exists, so its name is used as the expected name of an application
            // session.
            Process other = Process.GetProcessById(1);
            // Each Session line gives a process id and a volume; the last one is this test's own
            // process.
            TestEnv.Fresh("Name=Casque", "Id=casque", "Wav=" + TestEnv.Sine("1k.wav", 1000, -10), "Volume=1",
                "Session=0 0.25", "Session=1 0.8", "Session=" + Process.GetCurrentProcess().Id + " 1");
            SessionWatcher w = new SessionWatcher();
            w.Start();
            try
            {
                // Only two entries are listed, which shows that the test's own session is left
                // out; LastError becomes the failure message if the count is never reached.
                Assert.True(TestEnv.PumpUntil(() => w.Latest.Count == 2, 3000), SessionWatcher.LastError);
                // Process id 0 is listed under the name for system sounds.
                AppInfo system = w.Latest.Find(a => a.Name == "Sons système");
                Assert.Equal(0.25f, system.Volume);
                Assert.True(system.Playing);
                AppInfo app = w.Latest.Find(a => a != system);
                Assert.Equal(0.8f, app.Volume);
                // Application names are the process name with its first letter in upper case.
                Assert.Equal(char.ToUpper(other.ProcessName[0]) + other.ProcessName.Substring(1), app.Name);
            }
            finally { w.Stop(); }
        }
    }
}
