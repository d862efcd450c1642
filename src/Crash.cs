using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace LanleNia
{
    // Plantages : toute exception non gérée écrit un rapport, prévient
    // l'utilisateur et termine le programme. Les rapports partent au
    // démarrage suivant si l'envoi est autorisé.
    internal static class Crash
    {
        private static int handling;
        private static string Dir { get { return Path.Combine(Settings.Dir, "rapports"); } }

        public static void Install()
        {
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Handle(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Handle(e.ExceptionObject as Exception);
        }

        private static void Handle(Exception ex)
        {
            // A second exception while the first is being reported is ignored.
            if (Interlocked.Exchange(ref handling, 1) != 0) return;
            Write(ex);
            try
            {
                MessageBox.Show("Auridose s'est arrêté à cause d'une erreur inattendue."
                    + (Updater.Current.SendCrashReports ? "\n\nUn rapport d'erreur anonyme sera envoyé au prochain démarrage." : ""),
                    "Auridose", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch { }
            Environment.Exit(1);
        }

        internal static void Write(Exception ex)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                DateTime now = DateTime.UtcNow;
                StringBuilder s = new StringBuilder();
                s.AppendLine("Date : " + now.ToString("yyyy-MM-dd HH:mm:ss", Settings.Inv) + " UTC");
                s.AppendLine("Version : " + Licence.AppVersion);
                s.AppendLine("Système : " + Environment.OSVersion);
                s.AppendLine();
                s.AppendLine(ex != null ? ex.ToString() : "exception inconnue");
                File.WriteAllText(Path.Combine(Dir, "plantage-" + now.ToString("yyyyMMdd-HHmmss-fff", Settings.Inv) + ".txt"), s.ToString());
            }
            catch { }
        }

        // Envoie les rapports en attente, dans l'ordre, et s'arrête au premier échec.
        public static void SendPending()
        {
            if (!Updater.Current.SendCrashReports) return;
            try
            {
                if (!Directory.Exists(Dir)) return;
                string[] files = Directory.GetFiles(Dir, "plantage-*.txt");
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string f in files)
                {
                    Dictionary<string, string> body = new Dictionary<string, string>();
                    body["version"] = Licence.AppVersion;
                    body["report"] = File.ReadAllText(f);
                    if (Licence.Post("crash", body, 10000).Code != 200) return;
                    File.Delete(f);
                }
            }
            catch { }
        }
    }
}
