/*
 * Polls the default render device's audio sessions on a background MTA thread every 500 ms. It
 * publishes one AppInfo per display name. Each pass opens the session manager, reads each active
 * session's volume, mute and peak, and merges sessions that share a name. The pass then releases
 * every COM object it opened. Readers call Latest from any thread and receive the most recently
 * published list. A failed pass publishes an empty list and recreates the enumerator on the next
 * pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace LanleNia {
    internal class AppInfo {
        public string Name;
        public float Volume;   // volume de session (curseur de l'app)
        public bool Playing;
    }

    // Sessions audio actives du périphérique de rendu (mixeur interne Windows).
    // Toutes les interfaces COM vivent sur le fil de ce moniteur (MTA).
    internal class SessionWatcher {
        private readonly object lk = new object();
        private List<AppInfo> latest = new List<AppInfo>();
        /// <summary>
        /// Polled by the loop between passes, so Stop takes effect after the current sleep.
        /// </summary>
        private volatile bool stop;
        /// <summary>
        /// Used only from the polling thread, so it needs no lock.
        /// </summary>
        private readonly Dictionary<uint, string> procNames = new Dictionary<uint, string>();
        public static string LastError;

        public List<AppInfo> Latest {
            // Each pass publishes a fresh list rather than editing the old one, so a returned
            // reference is not changed by later passes.
            get { lock (lk) return latest; }
        }

        public void Start() {
            Thread th = new Thread(Loop);
            th.IsBackground = true;
            // MTA lets the COM objects be created and used directly on this thread.
            th.SetApartmentState(ApartmentState.MTA);
            th.Start();
        }

        public void Stop() { stop = true; }

        private void Loop() {
            IMMDeviceEnumerator enumerator = null;
            while (!stop) {
                try {
                    if (enumerator == null) enumerator = (IMMDeviceEnumerator)new MMDeviceEnumeratorCom();
                    List<AppInfo> list = ReadOnce(enumerator);
                    lock (lk) latest = list;
                } catch (Exception e) {
                    LastError = e.GetType().Name + ": " + e.Message;
                    // On failure readers see no applications, and the enumerator is released so
                    // the next pass starts afresh.
                    lock (lk) latest = new List<AppInfo>();
                    if (enumerator != null) { Marshal.ReleaseComObject(enumerator); enumerator = null; }
                }
                Thread.Sleep(500);
            }
        }

        private List<AppInfo> ReadOnce(IMMDeviceEnumerator enumerator) {
            // Keyed by display name, so several sessions of one program collapse into one entry.
            Dictionary<string, AppInfo> apps = new Dictionary<string, AppInfo>();
            IMMDevice device = null;
            IAudioSessionManager2 mgr = null;
            IAudioSessionEnumerator se = null;
            try {
                enumerator.GetDefaultAudioEndpoint(0, 1, out device);
                object o;
                Guid riid = typeof(IAudioSessionManager2).GUID;
                device.Activate(ref riid, 23, IntPtr.Zero, out o);
                mgr = (IAudioSessionManager2)o;
                mgr.GetSessionEnumerator(out se);
                int n;
                se.GetCount(out n);
                for (int i = 0; i < n; i++) {
                    object m = null;
                    try {
                        se.GetSession(i, out m);
                        IAudioSessionControl2 ctl = (IAudioSessionControl2)m;
                        int state;
                        ctl.GetState(out state);
                        if (state != 1) continue; // 0 inactive, 2 expirée
                        uint pid;
                        ctl.GetProcessId(out pid);
                        // Sessions of this process are excluded.
                        if (pid == (uint)Process.GetCurrentProcess().Id) continue;
                        // IsSystemSoundsSession returns 0 (S_OK) only for the system sounds
                        // session.
                        string name = ctl.IsSystemSoundsSession() == 0 ? "Sons système" : ProcessName(pid);
                        ISimpleAudioVolume sav = (ISimpleAudioVolume)m;
                        float vol; sav.GetMasterVolume(out vol);
                        bool mutedS; sav.GetMute(out mutedS);
                        float peak = 0;
                        IAudioMeterInformation meter = m as IAudioMeterInformation;
                        if (meter != null) meter.GetPeakValue(out peak);
                        // A session counts as playing only when unmuted, its volume is above
                        // 0.0005 and its peak is above 0.0001.
                        bool playing = !mutedS && vol > 0.0005f && peak > 0.0001f;
                        AppInfo ai;
                        if (!apps.TryGetValue(name, out ai)) {
                            ai = new AppInfo();
                            ai.Name = name;
                            // A muted first session shows volume 0.
                            ai.Volume = mutedS ? 0f : vol;
                            apps[name] = ai;
                        }
                        if (playing) {
                            // Playing sessions take priority: the first playing session replaces
                            // an idle volume, and later ones keep the highest. For example, idle
                            // 1.0 then playing 0.4 gives 0.4.
                            if (!ai.Playing || vol > ai.Volume) ai.Volume = vol;
                            ai.Playing = true;
                        } else if (!ai.Playing && !mutedS && vol > ai.Volume) {
                            ai.Volume = vol;
                        }
                    } catch (Exception e) {
                        LastError = e.GetType().Name + ": " + e.Message;
                    } finally {
                        // Each session is released even when reading it threw; its error goes to
                        // LastError and the loop continues.
                        if (m != null) Marshal.ReleaseComObject(m);
                    }
                }
            } finally {
                if (se != null) Marshal.ReleaseComObject(se);
                if (mgr != null) Marshal.ReleaseComObject(mgr);
                if (device != null) Marshal.ReleaseComObject(device);
            }
            return new List<AppInfo>(apps.Values);
        }

        private string ProcessName(uint pid) {
            string name;
            if (procNames.TryGetValue(pid, out name)) return name;
            name = "Application";
            try {
                Process p = Process.GetProcessById((int)pid);
                name = p.ProcessName;
                try {
                    string desc = p.MainModule.FileVersionInfo.FileDescription;
                    // A file description of 30 characters or fewer replaces the process name.
                    if (!string.IsNullOrEmpty(desc) && desc.Length <= 30) name = desc;
                } catch { }
                if (name.Length > 0) name = char.ToUpper(name[0]) + name.Substring(1);
            } catch { }
            // The result, including the "Application" fallback, is cached per PID for later
            // passes.
            procNames[pid] = name;
            return name;
        }
    }
}
