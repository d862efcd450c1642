using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace LanleNia
{
    // Mises à jour : vérification auprès du même serveur que la licence,
    // téléchargement à côté du programme, remplacement puis redémarrage.
    // Réglages dans update.ini.
    internal class Updater
    {
        private static Updater current;
        public static Updater Current
        {
            get { if (current == null) current = Load(); return current; }
        }

        public bool AutoCheck = true;
        public bool SendCrashReports = true;
        public volatile bool Busy;
        public string Error = "";
        public string Notes = "";
        public string Available = "";   // "" quand aucune version plus récente
        public Action RequestCheck, RequestInstall;
        public event Action Changed;
        private string url = "";
        private long lastCheck;          // ticks UTC de la dernière vérification réussie
        private string notified = "";    // dernière version annoncée par une bulle

        private static string FilePath { get { return Path.Combine(Settings.Dir, "update.ini"); } }
        private static string ExePath { get { return Application.ExecutablePath; } }
        private static string OldPath { get { return Path.ChangeExtension(ExePath, ".old"); } }
        private static string DownloadPath { get { return Path.ChangeExtension(ExePath, ".new"); } }

        private static Updater Load()
        {
            Updater u = new Updater();
            try
            {
                if (File.Exists(FilePath))
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        int ix = line.IndexOf('=');
                        if (ix <= 0) continue;
                        string k = line.Substring(0, ix).Trim(), v = line.Substring(ix + 1).Trim();
                        bool b;
                        if (k == "AutoCheck" && bool.TryParse(v, out b)) u.AutoCheck = b;
                        else if (k == "SendCrashReports" && bool.TryParse(v, out b)) u.SendCrashReports = b;
                        else if (k == "LastCheck") long.TryParse(v, out u.lastCheck);
                        else if (k == "Notified") u.notified = v;
                    }
            }
            catch { }
            return u;
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Settings.Dir);
                File.WriteAllLines(FilePath, new[] { "AutoCheck=" + AutoCheck, "SendCrashReports=" + SendCrashReports,
                    "LastCheck=" + lastCheck, "Notified=" + notified });
            }
            catch { }
        }

        public void RaiseChanged()
        {
            Action h = Changed;
            if (h != null) h();
        }

        /// <summary>Asks the server for the latest version. Returns false, with Error set, when it could not.</summary>
        public bool Check()
        {
            Licence.ApiResult r = Licence.Post("update", new Dictionary<string, string> { { "version", Licence.AppVersion } }, 15000);
            if (r.Code != 200)
            {
                Error = r.Code == 0 ? "serveur de mise à jour injoignable"
                    : r.Str("message").Length > 0 ? r.Str("message") : "refus du serveur (code " + r.Code + ")";
                return false;
            }
            Version offered, mine = new Version(Licence.AppVersion);
            Available = Version.TryParse(r.Str("version"), out offered) && offered > mine ? r.Str("version") : "";
            Notes = r.Str("notes");
            url = r.Str("url");
            Error = "";
            lastCheck = DateTime.UtcNow.Ticks;
            Save();
            return true;
        }

        public bool DueForAutoCheck
        {
            get { return AutoCheck && DateTime.UtcNow.Ticks - lastCheck >= TimeSpan.TicksPerDay; }
        }

        /// <summary>True the first time an available version is announced.</summary>
        public bool TakeNotification()
        {
            if (Available.Length == 0 || Available == notified) return false;
            notified = Available;
            Save();
            return true;
        }

        public string StatusText
        {
            get
            {
                string s = Licence.AppVersion;
                if (Busy) return s + " — vérification en cours…";
                if (Available.Length > 0) return s + " — version " + Available + " disponible";
                if (Error.Length > 0) return s + " — " + Error;
                return lastCheck > 0 ? s + " — à jour" : s;
            }
        }

        // Le dossier du programme accepte-t-il un nouveau fichier ?
        public static bool CanReplace()
        {
            try
            {
                string probe = Path.Combine(Path.GetDirectoryName(ExePath), "maj-" + Guid.NewGuid().ToString("N") + ".tmp");
                using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
                return true;
            }
            catch { return false; }
        }

        public string Download()
        {
            if (url.Length == 0) throw new InvalidOperationException("adresse de téléchargement inconnue");
            try
            {
                using (WebClient wc = new WebClient()) wc.DownloadFile(url, DownloadPath);
                return DownloadPath;
            }
            catch (Exception ex)
            {
                try { File.Delete(DownloadPath); } catch { }
                throw new InvalidOperationException("téléchargement impossible (" + ex.Message + ")");
            }
        }

        /// <summary>
        /// Puts the download in place of the running program, keeping the old one as .old, and
        /// starts it. A failed move puts the old program back and throws.
        /// </summary>
        public void ReplaceAndRestart(string path)
        {
            string exe = ExePath, old = OldPath;
            if (File.Exists(old)) File.Delete(old);
            File.Move(exe, old);
            try
            {
                File.Move(path, exe);
            }
            catch (Exception ex)
            {
                File.Move(old, exe);
                throw new IOException("remplacement du programme impossible (" + ex.Message + ")");
            }
            Process.Start(exe, "--apres-maj " + Process.GetCurrentProcess().Id);
        }

        public static bool IsRestart(string[] args)
        {
            return Array.IndexOf(args, "--apres-maj") >= 0;
        }

        // Après une mise à jour, attend (15 s au plus) la fin de l'ancien processus.
        public static void WaitForPrevious(string[] args)
        {
            int ix = Array.IndexOf(args, "--apres-maj"), pid;
            if (ix < 0 || ix + 1 >= args.Length || !int.TryParse(args[ix + 1], out pid)) return;
            try
            {
                using (Process p = Process.GetProcessById(pid)) p.WaitForExit(15000);
            }
            catch { }
        }

        public static void CleanupOldFiles()
        {
            foreach (string f in new[] { OldPath, DownloadPath })
                try { if (File.Exists(f)) File.Delete(f); } catch { }
        }
    }
}
