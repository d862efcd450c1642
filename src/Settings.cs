/*
 * Loads and saves the headphone profiles and a few global flags as key=value lines in config.ini
 * under the roaming AppData folder. Load keeps the list non-empty and Active within range, which
 * the P property and every shortcut depend on. A file that exists but fails to read blocks Save,
 * so the file stays as it is.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

namespace LanleNia
{
    // Réglages : plusieurs profils de casque. Profil actif = celui dont on se sert.
    class Settings
    {
        public List<Profile> Profiles = new List<Profile>();
        public int Active;
        public bool IconLive;
        public bool StartupAsked;
        public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// This throws if Active is out of range; code that edits Profiles must keep Active valid,
        /// as Load does.
        /// </summary>
        public Profile P { get { return Profiles[Active]; } }

        // Le profil enregistré pour ce casque-là, -1 si aucun.
        public int ProfileForDevice(string deviceId)
        {
            // A null or empty id returns -1 at once, so it can never match a profile whose
            // DeviceId is also null or empty.
            if (string.IsNullOrEmpty(deviceId)) return -1;
            for (int i = 0; i < Profiles.Count; i++)
                if (Profiles[i].DeviceId == deviceId) return i;
            return -1;
        }

        public static string Dir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanleNia"); }
        }
        static string FilePath { get { return Path.Combine(Dir, "config.ini"); } }
        // Set by Load when config.ini exists but could not be read: Save then leaves it as it is.
        bool unreadable;

        // Un profil porte ce nom-là (sauf celui-ci) ?
        public bool NameExists(string name, Profile except)
        {
            // The except argument lets a profile being renamed keep its own name without counting
            // as a duplicate; the comparison ignores case.
            foreach (Profile p in Profiles)
                if (p != except && string.Equals(p.Name, name, StringComparison.CurrentCultureIgnoreCase)) return true;
            return false;
        }

        public static Settings Load()
        {
            Settings s = new Settings();
            // This profile is used only when the file has no [profile] section, so it is dropped
            // once any section is present.
            Profile defaults = new Profile(); // valeurs repli, pour les clés absentes
            try
            {
                if (File.Exists(FilePath))
                {
                    Profile cur = null; // profil en cours de lecture
                    foreach (string l0 in File.ReadAllLines(FilePath))
                    {
                        string l = l0.Trim();
                        // Each [profile] line opens a new profile, and every key line after it
                        // belongs to that profile.
                        if (l == "[profile]") { cur = new Profile(); s.Profiles.Add(cur); continue; }
                        int eq = l.IndexOf('=');
                        if (eq <= 0) continue;
                        string k = l.Substring(0, eq).Trim(), v = l.Substring(eq + 1).Trim();
                        if (cur != null) { cur.Set(k, v); continue; }
                        int i; bool b;
                        // Global keys are recognised only before the first profile section; any
                        // other key there feeds the fallback profile.
                        if (k == "Active" && int.TryParse(v, out i)) s.Active = i;
                        else if (k == "IconLive" && bool.TryParse(v, out b)) s.IconLive = b;
                        else if (k == "StartupAsked" && bool.TryParse(v, out b)) s.StartupAsked = b;
                        else defaults.Set(k, v); // ancien fichier mono-profil
                    }
                }
            }
            catch { s.unreadable = true; }
            // A missing, empty or unreadable file still yields one profile, built from default
            // values.
            if (s.Profiles.Count == 0) s.Profiles.Add(defaults);
            // A stale or negative Active falls back to the first profile.
            if (s.Active < 0 || s.Active >= s.Profiles.Count) s.Active = 0;
            return s;
        }

        public void Save()
        {
            // After a failed read, in-memory values may be defaults, so nothing is written over
            // the existing file.
            if (unreadable) return;
            try
            {
                Directory.CreateDirectory(Dir);
                List<string> lines = new List<string>();
                // The global keys go first because Load assigns every key after a [profile] line
                // to that profile.
                lines.Add("Active=" + Active);
                lines.Add("IconLive=" + IconLive);
                lines.Add("StartupAsked=" + StartupAsked);
                foreach (Profile p in Profiles)
                {
                    lines.Add("");
                    lines.AddRange(p.Lines());
                }
                File.WriteAllLines(FilePath, lines.ToArray());
            }
            catch { }
        }

        // Raccourcis vers le profil actif.
        public double SplAtFullVolume() { return P.SplAtFullVolume(); }
        public double VoltsAtIem(double v) { return P.VoltsAtIem(v); }
        public double SourceVrms { get { return P.SourceVrms; } }
        public double Impedance { get { return P.Impedance; } }
        public bool MeterPostVolume { get { return P.MeterPostVolume; } }
    }
}
