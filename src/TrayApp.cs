/*
 * Runs as a tray-only application that reads the audio output every 100 ms, turns it into
 * sound-level estimates, feeds a weekly dose tracker and redraws a number icon and tooltip. The
 * constructor builds the context menu and starts the audio, session, licence and update timers;
 * timer ticks and menu handlers run on the UI thread. Licence refreshes, update checks and
 * downloads run on thread-pool threads and post their results back through BeginInvoke on a hidden
 * control, with busy flags preventing overlapping runs. Autostart lives in the per-user Run
 * registry key, and shutdown stops the timers and saves the dose history before disposing
 * resources.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LanleNia
{
    internal class TrayApp : ApplicationContext
    {
        /// <summary>
        /// Per-user autostart key; the value under RunName holds the quoted executable path, and
        /// only its presence is treated as "enabled".
        /// </summary>
        private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        private const string RunName = "Auridose";
        /// <summary>
        /// Older value name; MigrateStartup deletes it and carries its enabled state over to
        /// RunName.
        /// </summary>
        private const string LegacyRunName = "LanleNia";

        /// <summary>
        /// Write position in the 10-slot live ring, which spans about one second of 100 ms ticks.
        /// </summary>
        private int liveIdx;
        /// <summary>
        /// Write position in the 600-slot ring; it advances only on counted ticks, so the ring
        /// covers the last 600 audible samples, not the last minute of wall time.
        /// </summary>
        private int avgIdx;
        /// <summary>
        /// Incremented once per OnTick; modulo tests schedule slower jobs at 100 ms per tick:
        /// device check every 20 ticks (2 s), dose save every 300 (30 s), prune every 600 (60 s).
        /// </summary>
        private int tick;
        private DetailsForm form;
        private ToolStripMenuItem miMax;
        private ToolStripMenuItem miLive;
        private ToolStripMenuItem miStartup;
        private ToolStripMenuItem miProfiles;
        private ToolStripMenuItem miLicence;
        private readonly Licence lic;
        /// <summary>
        /// Set while a licence refresh is queued and cleared on the UI thread in OnLicenceChecked,
        /// so heartbeats that fire during a slow refresh are dropped.
        /// </summary>
        private bool licBusy;
        /// <summary>
        /// Guards against a second licence dialog, since ShowDialog keeps pumping messages and the
        /// timers keep firing while it is open.
        /// </summary>
        private bool licDialogOpen;
        private ToolStripMenuItem miUpdate;
        private readonly bool installWithoutAsking;
        private readonly Settings st = Settings.Load();
        private readonly DoseTracker dose = DoseTracker.Load();
        private readonly AudioMonitor audio = new AudioMonitor();
        private readonly SessionWatcher sessionWatcher = new SessionWatcher();
        private readonly NotifyIcon tray = new NotifyIcon();
        private readonly Timer timer = new Timer();
        /// <summary>
        /// The rings store energy (10^(spl/10) × seconds) beside the duration of each slot, so
        /// levels are averaged by energy rather than by decibels.
        /// </summary>
        private readonly double[] liveE = new double[10];
        private readonly double[] liveT = new double[10];
        private readonly double[] avgE = new double[600];
        private readonly double[] avgT = new double[600];
        private List<AppInfo> apps = new List<AppInfo>();
        /// <summary>
        /// Unmanaged HICON from Bitmap.GetHicon; destroyed when replaced and on exit.
        /// </summary>
        private IntPtr iconHandle = IntPtr.Zero;
        /// <summary>
        /// Text and colour of the icon last drawn; setting it to "" forces a redraw on the next
        /// tick.
        /// </summary>
        private string iconKey = "";
        private string lastTip = "";
        private string lastDeviceId = "";
        private readonly Timer licTimer = new Timer();
        /// <summary>
        /// Hidden control used only for BeginInvoke, which marshals worker-thread results back onto
        /// the UI thread.
        /// </summary>
        private readonly Control invoker = new Control();
        private readonly Updater upd = Updater.Current;
        private readonly Timer updTimer = new Timer();

        public TrayApp(Licence licence, string[] args)
        {
            lic = licence;
            // Unattended update mode: skips the startup question, checks for updates after one
            // second and installs without asking.
            installWithoutAsking = Array.IndexOf(args, "--mise-a-jour") >= 0;
            bool crashTest = Array.IndexOf(args, "--test-plantage") >= 0;
            // Throws from the timer tick on the UI thread three seconds after start; the timer is
            // stopped first, so it fires only once.
            if (crashTest)
            {
                Timer boom = new Timer();
                boom.Interval = 3000;
                boom.Tick += (s, e) =>
                {
                    boom.Stop();
                    throw new InvalidOperationException("Plantage d'essai (--test-plantage)");
                };
                boom.Start();
            }
            // BeginInvoke needs a window handle, so the handle is created here before AskStartup
            // and the worker callbacks use it.
            invoker.CreateControl();

            ContextMenuStrip menu = new ContextMenuStrip();
            ToolStripItem details = menu.Items.Add("Détails et réglages…", null, (s, e) => ShowDetails());
            details.Font = new Font(details.Font, FontStyle.Bold);

            miProfiles = new ToolStripMenuItem("Profil");
            menu.Items.Add(miProfiles);
            RebuildProfileMenu();
            menu.Items.Add(new ToolStripSeparator());

            miMax = new ToolStripMenuItem("Icône : niveau max (selon volume)", null, (s, e) => SetIconMode(false));
            miLive = new ToolStripMenuItem("Icône : niveau en direct", null, (s, e) => SetIconMode(true));
            menu.Items.Add(miMax);
            menu.Items.Add(miLive);
            menu.Items.Add(new ToolStripSeparator());

            menu.Items.Add("Effacer l'historique de dose…", null, (s, e) =>
            {
                if (MessageBox.Show("Effacer l'historique d'écoute des 7 derniers jours ?\n\nLa dose repartira de 0 %, mais vos oreilles, elles, n'oublient pas : à réserver aux erreurs de mesure (mauvais profil, test…).",
                        RunName, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
                {
                    dose.Reset();
                }
            });

            miStartup = new ToolStripMenuItem("Démarrer avec Windows", null, (s, e) => ToggleStartup());
            // Migration runs before the check state is read, so the tick reflects the value under
            // the current name.
            MigrateStartup();
            miStartup.Checked = IsStartupEnabled();
            menu.Items.Add(miStartup);
            // The question is asked once per settings file: the flag is saved before the prompt,
            // so declining or closing it does not ask again. BeginInvoke defers the dialog until
            // the message loop runs.
            if (!st.StartupAsked && !installWithoutAsking && !crashTest)
            {
                st.StartupAsked = true;
                st.Save();
                if (!miStartup.Checked)
                    invoker.BeginInvoke(new Action(AskStartup));
            }

            miLicence = new ToolStripMenuItem(lic.Summary + "…", null, (s, e) => ShowLicence(false));
            menu.Items.Add(miLicence);

            // Installs straight away if a newer version is already known; otherwise runs a manual
            // check, which reports its result.
            miUpdate = new ToolStripMenuItem("Rechercher une mise à jour", null, (s, e) =>
            {
                if (upd.Available.Length > 0)
                {
                    InstallUpdate(true);
                    return;
                }
                CheckUpdate(true);
            });
            menu.Items.Add(miUpdate);

            menu.Items.Add("Quitter", null, (s, e) => ExitThread());
            UpdateMenuChecks();

            tray.ContextMenuStrip = menu;
            tray.MouseClick += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                    ShowDetails();
            };
            tray.Text = RunName;
            tray.Visible = true;

            audio.CheckDevice();
            sessionWatcher.Start();

            timer.Interval = 100;
            timer.Tick += (s, e) => OnTick();
            timer.Start();
            // One immediate tick so the icon and tooltip exist before the first 100 ms interval
            // elapses.
            OnTick();

            // The heartbeat interval comes from the licence and is re-read after each refresh;
            // Timer.Interval rejects zero or less, so HeartbeatSeconds must be positive.
            licTimer.Interval = lic.HeartbeatSeconds * 1000;
            licTimer.Tick += (s, e) => CheckLicence();
            licTimer.Start();

            bool afterUpdate = Array.IndexOf(args, "--apres-maj") >= 0;
            if (afterUpdate)
                tray.ShowBalloonTip(6000, "Auridose est à jour", "Version " + Licence.AppVersion + " installée. Vos réglages et votre historique sont conservés.", ToolTipIcon.Info);
            else if (lic.State == LicenceState.Trial)
                tray.ShowBalloonTip(6000, "Auridose — " + lic.Summary, "Entrez votre clé de licence à tout moment depuis le menu de l'icône.", ToolTipIcon.Info);

            // Lets the updater ask this context to check or install, so those requests go through
            // the same busy checks and UI-thread callbacks as the menu.
            upd.RequestCheck = () => CheckUpdate(true);
            upd.RequestInstall = () => InstallUpdate(true);
            upd.Changed += RefreshUpdateMenu;
            RefreshUpdateMenu();

            // First check after 1 s in unattended mode, otherwise after 20 s; each tick then sets
            // the interval to one hour, and outside unattended mode a check runs only when
            // DueForAutoCheck allows it.
            updTimer.Interval = installWithoutAsking ? 1000 : 20000;
            updTimer.Tick += (s, e) =>
            {
                updTimer.Interval = 3600000;
                if (installWithoutAsking || upd.DueForAutoCheck)
                    CheckUpdate(false);
            };
            updTimer.Start();
        }

        private void RefreshUpdateMenu()
        {
            // Label priority is busy, then available, then idle; the item is bold only when an
            // update is waiting and disabled while busy.
            bool available = upd.Available.Length > 0;
            miUpdate.Text = upd.Busy ? "Mise à jour en cours…"
                : available ? "Mise à jour " + upd.Available + " disponible…"
                : "Rechercher une mise à jour";
            // The base font is taken from the owning menu when there is one, so switching between
            // bold and regular does not stack styles on the item's own previous font.
            miUpdate.Font = new Font(miUpdate.Owner != null ? miUpdate.Owner.Font : miUpdate.Font, available ? FontStyle.Bold : FontStyle.Regular);
            miUpdate.Enabled = !upd.Busy;
        }

        private void CheckUpdate(bool manual)
        {
            // Busy is set on the UI thread before queueing, so a second request arriving before
            // the worker finishes is ignored.
            if (upd.Busy) return;
            upd.Busy = true;
            upd.RaiseChanged();
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                bool ok = false;
                try
                {
                    // Any exception from Check is reduced to a generic Error text with ok left
                    // false, so the callback always runs.
                    ok = upd.Check();
                }
                catch
                {
                    upd.Error = "erreur inattendue";
                }
                // A throwing BeginInvoke, for example once the control is gone during exit, is
                // swallowed because an unhandled exception on a pool thread would end the process.
                try
                {
                    invoker.BeginInvoke(new MethodInvoker(() => OnUpdateChecked(ok, manual)));
                }
                catch { }
            });
        }

        private void OnUpdateChecked(bool ok, bool manual)
        {
            // Branch order: a failure or "no update" result shows a message only for manual
            // checks; an available update is installed silently in unattended mode, with a prompt
            // after a manual check, and otherwise only announced by a balloon when
            // TakeNotification allows it.
            upd.Busy = false;
            upd.RaiseChanged();
            if (!ok)
            {
                if (manual)
                    MessageBox.Show("Impossible de vérifier les mises à jour : " + upd.Error + ".\nRéessayez plus tard.", RunName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            if (upd.Available.Length == 0)
            {
                if (manual)
                    MessageBox.Show("Auridose est à jour (version " + Licence.AppVersion + ").", RunName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            if (installWithoutAsking)
            {
                InstallUpdate(false);
                return;
            }
            if (manual)
            {
                InstallUpdate(true);
                return;
            }
            if (upd.TakeNotification())
                tray.ShowBalloonTip(8000, "Auridose " + upd.Available + " est disponible", "Clic droit sur l'icône d'Auridose, puis « Mise à jour " + upd.Available + " disponible… ».", ToolTipIcon.Info);
        }

        private void InstallUpdate(bool ask)
        {
            // Does nothing while another check or install runs or when no newer version is known.
            if (upd.Busy || upd.Available.Length == 0) return;
            if (ask)
            {
                string notes = upd.Notes.Length > 0 ? "\n\nNouveautés :\n" + upd.Notes : "";
                if (MessageBox.Show("Auridose " + upd.Available + " est disponible (vous avez la " + Licence.AppVersion + ")." + notes + "\n\nInstaller maintenant ? Auridose redémarrera tout seul ; vos réglages et votre historique sont conservés.",
                        "Auridose — mise à jour", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
            }
            // When the executable cannot be replaced in place, an interactive request offers the
            // download page and a silent one just returns, leaving Busy unchanged.
            if (!Updater.CanReplace())
            {
                if (ask && MessageBox.Show("Auridose est rangé dans un dossier protégé et ne peut pas se mettre à jour seul.\n\nOuvrir la page de téléchargement ?",
                        RunName, MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes)
                {
                    try
                    {
                        System.Diagnostics.Process.Start("https://auridose-vendor.example/auridose/");
                    }
                    catch { }
                }
                return;
            }
            upd.Busy = true;
            upd.RaiseChanged();
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                string tmp = null;
                string err = null;
                try
                {
                    // Download returns a temporary file path; an exception's message is carried to
                    // the UI thread in err.
                    tmp = upd.Download();
                }
                catch (Exception ex)
                {
                    err = ex.Message;
                }
                try
                {
                    invoker.BeginInvoke(new MethodInvoker(() => OnUpdateDownloaded(tmp, err, ask)));
                }
                catch { }
            });
        }

        private void OnUpdateDownloaded(string tmp, string err, bool ask)
        {
            // Download and replacement failures share one path: Busy is cleared, Error gets the
            // prefixed message and the menu refreshes. On success ExitThread ends this instance
            // and Busy is never cleared.
            if (err == null)
            {
                try
                {
                    upd.ReplaceAndRestart(tmp);
                    ExitThread();
                    return;
                }
                catch (Exception ex)
                {
                    err = ex.Message;
                }
            }
            upd.Busy = false;
            upd.Error = "installation impossible : " + err;
            upd.RaiseChanged();
            if (ask)
                MessageBox.Show("La mise à jour n'a pas pu être installée : " + err + ".\nAuridose continue avec la version actuelle.", RunName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        private void CheckLicence()
        {
            if (licBusy) return;
            licBusy = true;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // Refresh errors are ignored so the callback is still posted and licBusy is
                    // cleared.
                    lic.Refresh();
                }
                catch { }
                try
                {
                    invoker.BeginInvoke(new MethodInvoker(OnLicenceChecked));
                }
                catch { }
            });
        }

        private void OnLicenceChecked()
        {
            licBusy = false;
            // The interval is re-read because a refresh may change the heartbeat.
            licTimer.Interval = lic.HeartbeatSeconds * 1000;
            miLicence.Text = lic.Summary + "…";
            // A blocked licence shows a warning balloon and then the required dialog, unless a
            // dialog is already open.
            if (lic.State == LicenceState.Blocked && !licDialogOpen)
            {
                tray.ShowBalloonTip(10000, "Auridose — licence", lic.Message, ToolTipIcon.Warning);
                ShowLicence(true);
            }
        }

        private void ShowLicence(bool required)
        {
            if (licDialogOpen) return;
            licDialogOpen = true;
            // Modal: this call returns only after the dialog closes, with the menu text then
            // refreshed from the new licence state.
            using (LicenceForm dialog = new LicenceForm(lic, required))
                dialog.ShowDialog();
            licDialogOpen = false;
            miLicence.Text = lic.Summary + "…";
            // While the licence is still blocked, an optional dialog is reopened as required, and
            // closing a required one ends the application.
            if (lic.State != LicenceState.Blocked) return;
            if (!required)
            {
                ShowLicence(true);
                return;
            }
            ExitThread();
        }

        private void SetIconMode(bool live)
        {
            st.IconLive = live;
            st.Save();
            UpdateMenuChecks();
            // Clears the icon cache so the next tick redraws in the new mode.
            iconKey = "";
        }

        private void UpdateMenuChecks()
        {
            miMax.Checked = !st.IconLive;
            miLive.Checked = st.IconLive;
        }

        private void RebuildProfileMenu()
        {
            miProfiles.Text = "Profil : " + Fmt.Trunc(st.P.Name, 40);
            miProfiles.DropDownItems.Clear();
            for (int i = 0; i < st.Profiles.Count; i++)
            {
                // Each handler captures its own copy of the index; capturing i directly would
                // leave every item switching to Profiles.Count after the loop.
                int idx = i;
                ToolStripMenuItem item = new ToolStripMenuItem(st.Profiles[i].Name, null, (s, e) => SwitchProfile(idx));
                item.Checked = i == st.Active;
                if (st.Profiles[i].DeviceName.Length > 0)
                    item.ToolTipText = "Automatique sur : " + st.Profiles[i].DeviceName;
                miProfiles.DropDownItems.Add(item);
            }
            miProfiles.DropDownItems.Add(new ToolStripSeparator());
            miProfiles.DropDownItems.Add("Gérer les profils…", null, (s, e) => ShowDetails());
        }

        private void SwitchProfile(int idx)
        {
            // Out-of-range indexes are ignored.
            if (idx < 0 || idx >= st.Profiles.Count) return;
            st.Active = idx;
            st.Save();
            OnProfileChanged();
            if (form != null)
                form.ReloadProfiles();
        }

        private void AutoSelectProfile(AudioState state)
        {
            // A negative result means no profile is tied to this device; a match that is already
            // active causes no switch and no balloon.
            int idx = st.ProfileForDevice(state.DeviceId);
            if (idx < 0 || idx == st.Active) return;
            SwitchProfile(idx);
            tray.ShowBalloonTip(4000, "Auridose — profil « " + Fmt.Trunc(st.P.Name, 30) + " »", "Activé automatiquement pour la sortie " + state.DeviceName + ".", ToolTipIcon.Info);
        }

        private void OnProfileChanged()
        {
            // Both caches are cleared so the icon and tooltip are rebuilt with the new profile's
            // calibration and name.
            iconKey = "";
            lastTip = "";
            RebuildProfileMenu();
        }

        private void ShowDetails()
        {
            // One details window is created lazily and reused; a minimized one is restored before
            // activation.
            if (form == null)
                form = new DetailsForm(st, dose, OnProfileChanged);
            form.Show();
            if (form.WindowState == FormWindowState.Minimized)
                form.WindowState = FormWindowState.Normal;
            form.Activate();
        }

        private void OnTick()
        {
            tick++;
            // Matches ticks 1, 21, 41…, so the first tick also checks the device.
            if (tick % 20 == 1)
                audio.CheckDevice();
            apps = sessionWatcher.Latest;
            if (tick % 600 == 0)
                dose.Prune();

            AudioState state = audio.Read();
            // Only a readable, non-empty device id that differs from the last one triggers
            // auto-selection; losing the device leaves lastDeviceId unchanged, so returning to the
            // same output does not switch again.
            if (state.Ok && state.DeviceId.Length > 0 && state.DeviceId != lastDeviceId)
            {
                lastDeviceId = state.DeviceId;
                AutoSelectProfile(state);
            }

            Snapshot snap = new Snapshot();
            snap.Audio = state;
            snap.Dose = dose;
            snap.Apps = apps;
            // Muted, unreadable or a volume scalar at or below 0.0005 counts as silence, and
            // silent ticks add no dose.
            snap.Silent = !state.Ok || state.Muted || state.VolumeScalar <= 0.0005f;
            double splFull = st.SplAtFullVolume();
            // Calibrated level at full volume plus the endpoint volume in dB, which is zero or
            // negative: 100 dB at −20 dB volume gives a maximum of 80 dB.
            snap.MaxSpl = splFull + state.VolumeDb;
            foreach (AppInfo app in apps)
            {
                // Picks the playing session with the highest per-app volume; on a tie the first
                // one found is kept.
                if (app.Playing && (snap.LoudestApp == null || app.Volume > snap.LoudestApp.Volume))
                    snap.LoudestApp = app;
            }
            if (snap.LoudestApp != null)
                snap.MaxSplApp = snap.MaxSpl + 20.0 * Math.Log10(Math.Max(snap.LoudestApp.Volume, 1e-06f));

            double power, seconds;
            if (audio.CaptureOk && audio.ReadCapture(out power, out seconds))
            {
                snap.Unit = "dBA";
            }
            else
            {
                // Fallback when no capture data: the peak is treated as a sine amplitude, so mean
                // power is peak squared over two. A peak of 1.0 gives 0.5, which the level below
                // doubles back to 1.0, so full scale reads as baseSpl exactly.
                power = state.Ok ? state.Peak * state.Peak / 2.0 : 0.0;
                seconds = 0.1;
                snap.Unit = "dB";
            }

            // When the setting says the meter already reads after the software volume, VolumeDb is
            // not added again; a hardware volume always adds it.
            bool postVolume = !state.HardwareVolume && st.MeterPostVolume;
            double baseSpl = splFull + (postVolume ? 0.0 : state.VolumeDb);
            // A tick counts only when not silent, with a positive duration and power above 1e-9.
            bool counted = !snap.Silent && seconds > 0.0 && power > 1e-09;
            // A full-scale sine (power 0.5) maps to baseSpl exactly; power 0.05 maps to baseSpl −
            // 10 dB.
            double spl = counted ? baseSpl + 10.0 * Math.Log10(power * 2.0) : 0.0;
            if (counted)
            {
                dose.Add(spl, seconds);
                // Averaging by energy: two equal slots at 80 and 70 dB give (1e8 + 1e7) / 2 =
                // 5.5e7, that is about 77.4 dB, not 75.
                avgE[avgIdx] = Math.Pow(10.0, spl / 10.0) * seconds;
                avgT[avgIdx] = seconds;
                avgIdx = (avgIdx + 1) % avgE.Length;
            }
            // Uncounted ticks write zero energy, so silence pulls the live level down; after ten
            // silent ticks the energy sum is 0 and Playing becomes false.
            liveE[liveIdx] = counted ? Math.Pow(10.0, spl / 10.0) * seconds : 0.0;
            // Time is never zero, so the live level's division below always has a positive
            // denominator.
            liveT[liveIdx] = seconds > 0.0 ? seconds : 0.1;
            liveIdx = (liveIdx + 1) % liveE.Length;

            double energy = 0.0;
            double time = 0.0;
            for (int i = 0; i < liveE.Length; i++)
            {
                energy += liveE[i];
                time += liveT[i];
            }
            // LiveSpl is left unset when there is no energy; time is positive, so the division is
            // always defined when energy is.
            snap.Playing = !snap.Silent && energy > 0.0;
            if (energy > 0.0)
                snap.LiveSpl = 10.0 * Math.Log10(energy / time);

            energy = 0.0;
            time = 0.0;
            for (int i = 0; i < avgE.Length; i++)
            {
                energy += avgE[i];
                time += avgT[i];
            }
            // Only counted ticks overwrite the minute ring, so once any sound was counted the
            // average keeps its last value through silence.
            snap.HasAvg = energy > 0.0;
            if (snap.HasAvg)
                snap.AvgSpl = 10.0 * Math.Log10(energy / time);

            // A true result is what CheckWarnings treats as the end of a required pause.
            bool pauseDone = dose.Tick(counted);
            CheckWarnings(snap, pauseDone);
            // Periodic save every 30 s, on top of saves after each warning and on exit.
            if (tick % 300 == 0)
                dose.Save();
            UpdateTray(snap);
            // The details window, when open, is refreshed every third tick (about 300 ms).
            if (form != null && tick % 3 == 0)
                form.UpdateValues(snap);
        }

        private void CheckWarnings(Snapshot s, bool pauseDone)
        {
            // At most one balloon per call, in this priority: end of weekly pause, end of level
            // rest, then once per second the level and weekly thresholds.
            if (pauseDone)
            {
                double weekDose = dose.Dose;
                // A pause that ends with the 7-day dose still at or above 100 % starts a new pause
                // at once instead of announcing the end.
                if (weekDose >= 1.0)
                {
                    dose.StartPause();
                    dose.Save();
                    tray.ShowBalloonTip(15000, "Auridose — nouvelle pause nécessaire",
                        string.Format("Pause faite, mais la dose sur 7 jours est encore de {0:0} %. Nouvelle pause à respecter : {1} sans écoute.", weekDose * 100.0, Fmt.Long(dose.PauseLeftHours)),
                        ToolTipIcon.Error);
                    return;
                }
                dose.Save();
                tray.ShowBalloonTip(10000, "Auridose — pause terminée",
                    string.Format("Pause respectée, merci pour vos oreilles. Dose sur 7 jours : {0:0} %.", weekDose * 100.0),
                    ToolTipIcon.Info);
                return;
            }
            if (dose.LevelRestDone)
            {
                dose.LevelRestDone = false;
                dose.Save();
                tray.ShowBalloonTip(10000, "Auridose — repos terminé", "Pause respectée, merci pour vos oreilles. Le temps d'écoute par niveau repart à zéro.", ToolTipIcon.Info);
                return;
            }
            if (tick % 10 != 0) return;

            double level = s.ExposureLevel;
            if (!dose.LevelOver && dose.Level >= 1.0)
            {
                // Reaching the level limit also marks the 80 % level warning as shown, so it
                // cannot follow the pause balloon.
                dose.LevelOver = dose.LevelWarned80 = true;
                dose.Save();
                tray.ShowBalloonTip(20000, "Auridose — temps d'écoute dépassé : PAUSE",
                    string.Format("Vous avez atteint le temps maximal pour ce niveau sonore. Pause à respecter : {0} sans son. Tant qu'elle n'est pas faite, le compteur ne repart pas à zéro (réécouter = la pause recommence).", Fmt.Long(dose.RestNeededSec / 3600.0)),
                    ToolTipIcon.Error);
                return;
            }
            if (!dose.LevelWarned80 && dose.Level >= 0.8)
            {
                dose.LevelWarned80 = true;
                dose.Save();
                tray.ShowBalloonTip(10000, "Auridose — 80 % du temps d'écoute",
                    (double.IsNaN(level) ? "" : string.Format("À {0:0} dB, il vous reste ≈ {1} d'écoute. ", level, Fmt.Long(dose.LevelRemainingHours(level))))
                    + "Baissez le volume pour écouter plus longtemps (−3 dB = deux fois plus de temps).",
                    ToolTipIcon.Warning);
                return;
            }

            dose.UpdateWarnings();
            double current = dose.Dose;
            if (!dose.Holding && current >= 1.0)
            {
                dose.StartPause();
                // Starting the weekly pause also marks the 80 % warning as shown for the same
                // reason; Holding stops this branch from restarting an active pause.
                dose.Warned80 = true;
                dose.Save();
                tray.ShowBalloonTip(15000, "Auridose — pause obligatoire",
                    string.Format("Dose de la semaine atteinte ({0:0} %). Pause à respecter : {1} sans écoute (PC éteint compris). Tant qu'elle n'est pas faite, la dose reste bloquée.", current * 100.0, Fmt.Long(dose.PauseLeftHours)),
                    ToolTipIcon.Error);
                return;
            }
            if (!dose.Warned80 && current >= 0.8)
            {
                dose.Warned80 = true;
                dose.Save();
                tray.ShowBalloonTip(10000, "Auridose — 80 % de la dose sur 7 jours",
                    "Vous avez utilisé 80 % de votre dose sonore hebdomadaire (OMS)."
                    + (double.IsNaN(level) ? "" : string.Format(" Il reste ≈ {0} d'écoute à {1:0} dB.", Fmt.Long(dose.RemainingHours(level)), level))
                    + " Pensez à baisser le volume.",
                    ToolTipIcon.Warning);
            }
        }

        private Color TimeColor(Snapshot s)
        {
            double level = s.ExposureLevel;
            if (double.IsNaN(level))
                return Color.Gray;
            // Written as !(x < 0.5) so a NaN remaining time also takes the normal colour; only
            // less than half an hour left gives the warning colour.
            if (!(dose.LevelRemainingHours(level) < 0.5))
                return Fmt.ColorFor(0.0);
            return Fmt.ColorFor(90.0);
        }

        private string LevelLine(Snapshot s)
        {
            double level = s.ExposureLevel;
            // During a level rest, sound playing shows the full rest still required, since
            // listening restarts it; otherwise it shows what is left.
            if (dose.LevelOver)
            {
                return s.Playing
                    ? string.Format("PAUSE ! {0} sans son à faire", Fmt.Long(dose.RestNeededSec / 3600.0))
                    : string.Format("PAUSE : encore {0} sans son", Fmt.Long(dose.RestLeftHours));
            }
            else if (double.IsNaN(level))
            {
                return string.Format("Temps d'écoute utilisé : {0:0} %", dose.Level * 100.0);
            }
            else
            {
                double remaining = dose.LevelRemainingHours(level);
                // Twenty-four hours or more of remaining time is shown as no limit.
                return remaining >= 24.0
                    ? string.Format("À {0:0} dB : pas de limite", level)
                    : string.Format("À {0:0} dB : reste {1}", level, Fmt.Long(remaining));
            }
        }

        private string WeekLine()
        {
            double weekDose = dose.Dose;
            if (!dose.Holding)
                return string.Format("Dose 7 j : {0:0} %", weekDose * 100.0);
            return string.Format("7 j : {0:0} % · pause {1}", weekDose * 100.0, Fmt.Long(dose.PauseLeftHours));
        }

        private void UpdateTray(Snapshot s)
        {
            AudioState state = s.Audio;
            // The maximum uses the loudest app's level when a playing app exists, otherwise the
            // device-wide maximum.
            double maxSpl = s.LoudestApp != null ? s.MaxSplApp : s.MaxSpl;
            string text;
            Color color;
            string tip;
            // Icon text: "?" without an output, "M" when silent, "--" in live mode with no sound,
            // otherwise the level rounded to whole dB.
            if (!state.Ok)
            {
                text = "?";
                color = Color.Gray;
                tip = LevelLine(s) + "\nAucune sortie audio\n" + WeekLine();
            }
            else if (s.Silent)
            {
                text = "M";
                color = Color.Gray;
                tip = LevelLine(s) + "\nSon coupé\n" + WeekLine();
            }
            else
            {
                double shown = st.IconLive ? s.LiveSpl : maxSpl;
                if (st.IconLive && !s.Playing)
                {
                    text = "--";
                    color = Color.Gray;
                }
                else
                {
                    text = Math.Round(shown).ToString("0");
                    color = TimeColor(s);
                }
                string volumeLine = string.Format("Vol {0:0}%", state.VolumeScalar * 100f);
                if (s.LoudestApp != null)
                    volumeLine += string.Format(" · {0} {1:0}%", Fmt.Trunc(s.LoudestApp.Name, 12), s.LoudestApp.Volume * 100f);
                volumeLine += string.Format(" · max {0:0} dB", maxSpl);
                string liveLine;
                if (s.Playing)
                {
                    liveLine = string.Format("Direct {0:0} {1}", s.LiveSpl, s.Unit);
                    if (s.HasAvg)
                        liveLine += string.Format(" · moy. 1 min {0:0}", s.AvgSpl);
                }
                else
                {
                    liveLine = "Pas de son";
                }
                tip = LevelLine(s) + "\n" + volumeLine + "\n" + liveLine + "\n" + WeekLine();
                if (st.Profiles.Count > 1)
                    tip = tip + "\n[" + st.P.Name + "]";
            }
            // An active level rest or weekly pause overrides the colour, even for the gray states.
            if (dose.LevelOver || dose.Holding)
                color = Fmt.ColorFor(100.0);
            // Both caches skip redrawing the tooltip and icon on the ticks where nothing visible
            // changed.
            if (tip != lastTip)
            {
                SetTooltip(tip);
                lastTip = tip;
            }
            string key = text + "|" + color.ToArgb();
            if (key != iconKey)
            {
                SetIcon(text, color);
                iconKey = key;
            }
        }

        private void SetTooltip(string tip)
        {
            // The public Text setter refuses strings longer than 63 characters, so the private
            // field is written and the private UpdateIcon called to show up to 127.
            if (tip.Length > 127)
                tip = tip.Substring(0, 127);
            try
            {
                typeof(NotifyIcon).GetField("text", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(tray, tip);
                typeof(NotifyIcon).GetMethod("UpdateIcon", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(tray, new object[] { tray.Visible });
            }
            catch
            {
                // If the private members are missing, the reflection call throws and the public
                // setter is used with the 63-character limit.
                tray.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
            }
        }

        private void SetIcon(string text, Color bg)
        {
            // Drawn at the system small-icon size; at 16 px the corner radius is 3.52 px and the
            // rounded square is built from four quarter arcs.
            int size = SystemInformation.SmallIconSize.Width;
            using (Bitmap bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                float radius = size * 0.22f;
                using (GraphicsPath path = new GraphicsPath())
                using (SolidBrush brush = new SolidBrush(bg))
                {
                    path.AddArc(0f, 0f, radius * 2f, radius * 2f, 180f, 90f);
                    path.AddArc(size - radius * 2f, 0f, radius * 2f, radius * 2f, 270f, 90f);
                    path.AddArc(size - radius * 2f, size - radius * 2f, radius * 2f, radius * 2f, 0f, 90f);
                    path.AddArc(0f, size - radius * 2f, radius * 2f, radius * 2f, 90f, 90f);
                    path.CloseFigure();
                    g.FillPath(brush, path);
                }
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                StringFormat fmt = StringFormat.GenericTypographic;
                float fontSize = size * 0.8f;
                Font font = new Font("Segoe UI", fontSize, FontStyle.Bold, GraphicsUnit.Pixel);
                SizeF measured = g.MeasureString(text, font, 1000, fmt);
                // The font starts at 80 % of the icon size (12.8 px at 16 px) and shrinks by 0.5
                // px until the text fits within size − 1 or the font reaches 5 px, so a
                // three-digit value can still fit.
                while (measured.Width > size - 1 && fontSize > 5f)
                {
                    font.Dispose();
                    fontSize -= 0.5f;
                    font = new Font("Segoe UI", fontSize, FontStyle.Bold, GraphicsUnit.Pixel);
                    measured = g.MeasureString(text, font, 1000, fmt);
                }
                g.DrawString(text, font, Brushes.White, (size - measured.Width) / 2f, (size - measured.Height) / 2f, fmt);
                font.Dispose();

                // Icon.FromHandle does not own the HICON, so handles are destroyed here; the
                // previous one only after the new icon is set, so the tray never points at a
                // destroyed handle.
                IntPtr handle = bmp.GetHicon();
                Icon old = tray.Icon;
                tray.Icon = Icon.FromHandle(handle);
                if (old != null)
                    old.Dispose();
                if (iconHandle != IntPtr.Zero)
                    Native.DestroyIcon(iconHandle);
                iconHandle = handle;
            }
        }

        private static void MigrateStartup()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true))
                {
                    if (key == null) return;
                    string command = "\"" + Application.ExecutablePath + "\"";
                    // Autostart counts as enabled if either value name is present; the legacy
                    // value is removed and the current one rewritten whenever it differs from the
                    // quoted path of the running executable, for example after the file moved.
                    bool registered = key.GetValue(LegacyRunName) != null || key.GetValue(RunName) != null;
                    if (key.GetValue(LegacyRunName) != null)
                        key.DeleteValue(LegacyRunName, false);
                    // When neither name is present nothing is written, so a disabled autostart
                    // stays disabled. Registry errors are ignored.
                    if (registered && (string)key.GetValue(RunName, "") != command)
                        key.SetValue(RunName, command);
                }
            }
            catch { }
        }

        private static bool IsStartupEnabled()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
                return key != null && key.GetValue(RunName) != null;
        }

        private void AskStartup()
        {
            if (MessageBox.Show("Démarrer Auridose automatiquement avec Windows ?\n\nRecommandé : Auridose ne compte votre temps d'écoute que lorsqu'il est lancé.\n(Modifiable à tout moment : clic droit sur l'icône → « Démarrer avec Windows ».)",
                    RunName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes && !IsStartupEnabled())
            {
                ToggleStartup();
            }
        }

        private void ToggleStartup()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true))
            {
                if (key == null) return;
                if (IsStartupEnabled())
                    key.DeleteValue(RunName, false);
                else
                    key.SetValue(RunName, "\"" + Application.ExecutablePath + "\"");
            }
            // The tick is reread from the registry rather than flipped, so it stays correct when
            // the key is missing or the write does nothing.
            miStartup.Checked = IsStartupEnabled();
        }

        protected override void ExitThreadCore()
        {
            // Timers stop first so no tick touches the objects disposed below.
            timer.Stop();
            licTimer.Stop();
            updTimer.Stop();
            // The licence is released only in the licensed state, and failures are ignored so
            // shutdown continues.
            if (lic.State == LicenceState.Licensed)
            {
                try
                {
                    lic.Release();
                }
                catch { }
            }
            sessionWatcher.Stop();
            // The history is saved before disposal so the last 30 s of listening are kept.
            dose.Save();
            // The icon is hidden before disposal so it leaves the notification area, and its HICON
            // is destroyed only after the tray no longer uses it.
            tray.Visible = false;
            tray.Dispose();
            if (iconHandle != IntPtr.Zero)
                Native.DestroyIcon(iconHandle);
            audio.Dispose();
            if (form != null)
                form.Dispose();
            base.ExitThreadCore();
        }
    }
}
