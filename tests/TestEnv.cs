using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanleNia.Tests
{
    // One settings folder, one device file and one vendor server port for the whole run. Settings.Dir,
    // the stand-in ole32 (AURIDOSE_DEVICE) and Licence (AURIDOSE_LICENCE_API) read them from the
    // environment.
    internal static class TestEnv
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "lanlenia-tests-" + Process.GetCurrentProcess().Id);
        public static readonly string DeviceFile = Path.Combine(Root, "device.ini");
        public static readonly int Port = FreePort();

        static TestEnv()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("AURIDOSE_LICENCE_API", "http://127.0.0.1:" + Port + "/");
            Environment.SetEnvironmentVariable("AURIDOSE_DEVICE", DeviceFile);
        }

        private static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        /// <summary>Empties the settings folder and describes the output device (no lines: no device).</summary>
        public static void Fresh(params string[] deviceLines)
        {
            if (Directory.Exists(Settings.Dir)) Directory.Delete(Settings.Dir, true);
            Device(deviceLines);
        }

        public static void Device(params string[] lines)
        {
            File.WriteAllLines(DeviceFile, lines);
        }

        /// <summary>A 16-bit stereo sine at the given level in dBFS, 2 s at 48 kHz, beside the device file.</summary>
        public static string Sine(string name, double hz, double dbfs)
        {
            string path = Path.Combine(Root, name);
            int rate = 48000, frames = rate * 2;
            double amp = 32767 * Math.Pow(10, dbfs / 20);
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + frames * 4); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(rate); w.Write(rate * 4); w.Write((short)4); w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(frames * 4);
                for (int i = 0; i < frames; i++)
                {
                    short s = (short)Math.Round(amp * Math.Sin(2 * Math.PI * hz * i / rate));
                    w.Write(s); w.Write(s);
                }
            }
            return name;
        }

        /// <summary>Runs the message loop for a while, as the program's Application.Run does.</summary>
        public static void Pump(int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
        }

        /// <summary>Pumps until the condition holds, for at most the given time.</summary>
        public static bool PumpUntil(Func<bool> done, int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done()) { if (sw.ElapsedMilliseconds > ms) return false; Application.DoEvents(); Thread.Sleep(10); }
            return true;
        }
    }

    /// <summary>The vendor server stand-in from stubs/, started on the test port.</summary>
    internal sealed class Vendor : IDisposable
    {
        public readonly string CrashDir = Path.Combine(TestEnv.Root, "received-" + Guid.NewGuid().ToString("N"));
        private readonly Process process;

        public Vendor(params string[] update)
        {
            string args = TestEnv.Port + " \"" + CrashDir + "\"";
            foreach (string a in update) args += " \"" + a + "\"";
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VendorServer.exe"), args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            process = Process.Start(psi);
            // Ready once it says so.
            process.StandardOutput.ReadLine();
            new Thread(() => { while (process.StandardOutput.ReadLine() != null) { } }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            try { process.Kill(); process.WaitForExit(5000); } catch { }
        }
    }
}
