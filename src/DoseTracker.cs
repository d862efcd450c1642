using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace LanleNia
{
    // Dose hebdomadaire : énergie acoustique sur une fenêtre glissante de 7 j,
    // en seaux de 5 min. Reset à la main depuis le menu.
    // Sensitive : référence abaissée de 5 dB(A).
    class DoseTracker
    {
        // Pause : la durée demandée est celle qu'il faut pour que la dose
        // retombe à 80 % de l'allocation, 15 min au moins. Seul le silence
        // continu de plus de 2 min est compté.
        const double PauseTarget = 0.8;
        const double MinSilenceSec = 120; // 2 min
        const double MinPauseSec = 900;   // 15 min, plancher

        public bool Sensitive;
        public bool Warned80;
        public bool Holding;
        public double PauseNeededSec;
        public double PauseDoneSec;
        long lastSeen;    // ticks UTC du dernier appel à Tick (la machine a pu dormir)
        double silentRun; // temps de silence continu
        public double PauseLeftHours { get { return Math.Max(0, PauseNeededSec - PauseDoneSec) / 3600.0; } }

        // Niveau d'exposition : 85 dB(A) pendant 8 h, la durée admise
        // diminuant de moitié à chaque +3 dB. Compteur 0→1, remis à zéro
        // après un repos suffisant.
        public double Level;
        public bool LevelOver;      // le niveau a dépassé 1
        public bool LevelWarned80;  // avertissement à 80 %
        public bool LevelRestDone;  // repos accompli après un dépassement

        public double LevelRefDb { get { return Sensitive ? 80 : 85; } }
        public double LimitHours(double dba)
        {
            // Example: at the 85 dB reference, 88 dB(A) gives 4 h and 91 dB(A) gives 2 h; below
            // the reference the limit grows past 8 h.
            return 8.0 * Math.Pow(2, (LevelRefDb - dba) / 3.0);
        }
        public double LevelRemainingHours(double dba)
        {
            // A Level above 1 gives 0 rather than a negative time.
            return Math.Max(0, 1 - Level) * LimitHours(dba);
        }
        // Repos entre deux expositions : 16 h de silence pour un niveau de 1,
        // au prorata du niveau (plafonné à 1.5), arrondi à 5 min.
        public double RestNeededSec
        {
            // Example: a Level of 0.5 gives 28800 s (8 h). Any Level of 1.5 or more gives 86400 s
            // (24 h).
            get { return Math.Ceiling(57600 * Math.Min(Level, 1.5) / 300) * 300; }
        }
        public double RestLeftHours { get { return Math.Max(0, RestNeededSec - silentRun) / 3600.0; } }

        static string FilePath { get { return Path.Combine(Settings.Dir, "dose.ini"); } }
        // Set by Load when dose.ini exists but could not be read: Save then leaves it as it is.
        bool unreadable;

        // Référence de l'allocation hebdomadaire : 40 h à 80 dB(A), 75 en mode sensible.
        public double ReferenceDb { get { return Sensitive ? 75 : 80; } }
        /// <summary>
        /// Weekly energy in Pa²·h: 40 hours at the reference level.
        /// </summary>
        public double Allowance { get { return PressureSq(ReferenceDb) * 40; } }

        // Pression carrée (Pa²) pour un niveau en dB(A).
        public static double PressureSq(double dba)
        {
            // 4e-10 is (20 µPa)². Every +10 dB multiplies the energy by 10.
            return 4e-10 * Math.Pow(10, dba / 10); // référence 20 µPa
        }
        // Durée à ce niveau qui tombe pile sur l'allocation de la semaine.
        public double AllowedHoursPerWeek(double dba)
        {
            // Example: with an 80 dB reference, 83 dB(A) leaves about 20 h per week and 90 dB(A)
            // leaves 4 h.
            return Allowance / PressureSq(dba);
        }
        public void Add(double dba, double seconds)
        {
            // seau de 5 min : clé UTC.
            long k = DateTime.UtcNow.Ticks / BucketTicks;
            double[] cur;
            if (!buckets.TryGetValue(k, out cur))
            {
                cur = new double[2];
                buckets[k] = cur;
            }
            // Energy is stored in Pa²·h so that Energy and Allowance share a unit.
            cur[0] += PressureSq(dba) * seconds / 3600.0;
            cur[1] += seconds;
            Level += seconds / 3600.0 / LimitHours(dba);
            // Buckets are keyed by UTC time but the history uses the local day, so late-evening
            // listening can fall on different dates in the two.
            AddDay(DateTime.Today, PressureSq(dba) * seconds / 3600.0, seconds);
        }

        // Historique : numéro YYYYMMDD de la journée locale.
        public static int DayKey(DateTime d) { return d.Year * 10000 + d.Month * 100 + d.Day; }
        /// <summary>
        /// Inverse of DayKey. For example, 20240315 gives year 2024, month 3, day 15.
        /// </summary>
        public static DateTime DayOf(int key) { return new DateTime(key / 10000, key / 100 % 100, key % 100); }
        void AddDay(DateTime day, double energy, double seconds)
        {
            int k = DayKey(day);
            double[] cur;
            if (!Days.TryGetValue(k, out cur))
            {
                cur = new double[2];
                Days[k] = cur;
            }
            cur[0] += energy;
            cur[1] += seconds;
        }
        // Énergie et temps d'écoute sur la période (les deux bornes incluses,
        // jours locaux) : MeanDb en fait la moyenne dBA.
        public void Sum(DateTime from, DateTime to, out double energy, out double seconds)
        {
            energy = 0;
            seconds = 0;
            int f = DayKey(from), t = DayKey(to);
            foreach (KeyValuePair<int, double[]> kv in Days)
            {
                if (kv.Key < f) continue;
                // Days is sorted by key, so once a key passes the upper bound the rest can be
                // skipped.
                if (kv.Key > t) break;
                energy += kv.Value[0];
                seconds += kv.Value[1];
            }
        }
        // Moyenne en dBA sur une période — NaN sans son.
        public static double MeanDb(double energy, double seconds)
        {
            if (seconds <= 0 || energy <= 0) return double.NaN;
            // Mean pressure² per hour, converted back to dB. Example: 4e-2 Pa²·h over 3600 s gives
            // 80 dB.
            return 10 * Math.Log10(energy / (seconds / 3600.0) / 4e-10); // 20 µPa
        }

        // Retire les seaux sortis de la fenêtre de 7 j, calculée en UTC.
        // Rien n'est retiré pendant une pause.
        public void Prune()
        {
            // While a pause is held the window is frozen, so the dose cannot fall on its own
            // before the pause ends.
            if (Holding) return;
            long k = (DateTime.UtcNow - Window).Ticks / BucketTicks;
            List<long> drop = null;
            foreach (long key in buckets.Keys)
            {
                // Keys are sorted, so the first key inside the window ends the scan. The removals
                // happen after the loop because the dictionary cannot change while it is being
                // enumerated.
                if (key >= k) break;
                if (drop == null) drop = new List<long>();
                drop.Add(key);
            }
            if (drop != null) foreach (long key in drop) buckets.Remove(key);
        }

        public double Energy
        {
            get
            {
                double e = 0;
                foreach (double[] v in buckets.Values) e += v[0];
                return e;
            }
        }
        public double Dose { get { return Energy / Allowance; }} // 1.0 = atteinte
        public double ListenSeconds
        {
            get
            {
                double s = 0;
                foreach (double[] v in buckets.Values) s += v[1];
                return s;
            }
        }
        // Durée disponible à un niveau donné avant l'atteinte.
        public double RemainingHours(double dba)
        {
            // Dividing the energy left by one hour's energy at this level gives hours.
            return Math.Max(0, Allowance - Energy) / PressureSq(dba);
        }
        // Quand la fenêtre de 7 j repassera au-dessous d'une fraction de l'allocation,
        // si on s'arrête maintenant. Simulation des expirations (seau par seau) :
        // null si c'est déjà le cas.
        public DateTime? WhenBelow(double fraction)
        {
            double target = fraction * Allowance;
            double e = Energy;
            if (e <= target) return null;
            // Buckets are walked from oldest to newest; each one leaves the window 7 days after
            // its bucket ends.
            foreach (KeyValuePair<long, double[]> kv in buckets)
            {
                e -= kv.Value[0];
                if (e <= target) return new DateTime((kv.Key + 1) * BucketTicks, DateTimeKind.Utc)
                                        .Add(Window).ToLocalTime();
            }
            // Reached only if every closed bucket has been removed and the total is still above
            // the target.
            return DateTime.Now; // bucket en cours (dernière tranche entamée)
        }
        public void UpdateWarnings()
        {
            // The 80 % warning is re-armed only after the dose drops below 70 %, so it does not
            // flicker around the threshold.
            if (Dose < 0.7) Warned80 = false;
        }
        // Démarrée à la main : à la fin de la pause, la dose retombe à 80 %.
        public void StartPause()
        {
            // Holding is cleared first, otherwise Prune would return without removing anything.
            Holding = false;
            Prune();
            DateTime? t = WhenBelow(PauseTarget);
            double need = t == null ? 0 : (t.Value - DateTime.Now).TotalSeconds;
            // Example: 40 minutes needed becomes 2400 s, which is already a multiple of 300. Any
            // need under 15 minutes is raised to 900 s.
            PauseNeededSec = Math.Ceiling(Math.Max(need, MinPauseSec) / 300) * 300;
            PauseDoneSec = 0;
            Holding = true;
        }
        // Appelé à chaque tick du moteur (100 ms) : vrai quand une pause vient de s'achever.
        public bool Tick(bool playing)
        {
            // temps réel depuis le dernier tick : la session a pu dormir
            long now = DateTime.UtcNow.Ticks;
            // The first Tick after starting has no reference, so it counts 0. A clock that goes
            // backwards gives 0, never a negative value.
            double dt = lastSeen > 0 ? Math.Max(0, (now - lastSeen) / 1e7) : 0;
            lastSeen = now;
            if (playing) { silentRun = 0; return false; }
            double prev = silentRun;
            silentRun += dt;
            // repos entre deux écoutes : le niveau retombe à zéro aussi
            if (Level > 0 && silentRun >= RestNeededSec)
            {
                // LevelRestDone records the rest that follows an overrun; nothing here clears it.
                if (LevelOver) LevelRestDone = true;
                Level = 0;
                LevelOver = LevelWarned80 = false;
            }
            if (!Holding || silentRun < MinSilenceSec) return false;
            // The first 2 minutes of silence are credited all at once when the threshold is
            // crossed; after that, each tick adds only its own interval.
            PauseDoneSec += prev < MinSilenceSec ? silentRun : dt;
            if (PauseDoneSec < PauseNeededSec) return false;
            Holding = false;
            PauseNeededSec = PauseDoneSec = 0;
            Prune();
            return true;
        }
        public void Reset()
        {
            buckets.Clear();
            Warned80 = Holding = false;
            PauseNeededSec = PauseDoneSec = 0;
            Level = 0;
            LevelOver = LevelWarned80 = false;
            // l'historique des 7 derniers jours part avec la dose
            int cut = DayKey(DateTime.Today - Window);
            List<int> drop = new List<int>();
            foreach (int k in Days.Keys)
                if (k >= cut) drop.Add(k);
            foreach (int k in drop) Days.Remove(k);
            Save();
        }

        readonly SortedDictionary<long, double[]> buckets = new SortedDictionary<long, double[]>();

        // Historique par jour : énergie en pressions carrées et secondes
        // d'écoute. Clé : DayKey (jour local), alimenté à chaque Add.
        public readonly SortedDictionary<int, double[]> Days = new SortedDictionary<int, double[]>();
        /// <summary>
        /// Days older than this are not written by Save, so they disappear after the next save and
        /// reload.
        /// </summary>
        public const int HistoryDays = 120;
        static readonly long BucketTicks = TimeSpan.FromMinutes(5).Ticks;
        static readonly TimeSpan Window = TimeSpan.FromDays(7);

        // Chargement. Si aucun seau et un ancien fichier à dose du jour, on
        // l'amorce avec cette dose convertie à 85 dB(A) — sinon l'icône affiche 0 %.
        public static DoseTracker Load()
        {
            DoseTracker d = new DoseTracker();
            DateTime day = DateTime.MinValue;
            double dayDose = 0, dayListen = 0;
            try
            {
                if (File.Exists(FilePath))
                {
                    foreach (string l0 in File.ReadAllLines(FilePath))
                    {
                        string l = l0.Trim();
                        int eq = l.IndexOf('=');
                        if (eq <= 0) continue;
                        string k = l.Substring(0, eq).Trim(), v = l.Substring(eq + 1).Trim();
                        long key; int dayKey; long seen; string[] p; double t, e; bool b;
                        switch (k)
                        {
                            case "B":
                                p = v.Split(';');
                                // Lines whose fields are malformed are skipped, and the rest of
                                // the file still loads.
                                if (p.Length != 3 || !long.TryParse(p[0], NumberStyles.Integer, Settings.Inv, out key) || !double.TryParse(p[1], NumberStyles.Float, Settings.Inv, out e) || !double.TryParse(p[2], NumberStyles.Float, Settings.Inv, out t)) continue;
                                d.buckets[key] = new double[] { e, t };
                                break;
                            case "Sensitive": if (!bool.TryParse(v, out b)) continue; d.Sensitive = b; break;
                            case "Warned80": if (!bool.TryParse(v, out b)) continue; d.Warned80 = b; break;
                            case "Holding": if (!bool.TryParse(v, out b)) continue; d.Holding = b; break;
                            case "PauseNeeded": if (!double.TryParse(v, NumberStyles.Float, Settings.Inv, out t)) continue; d.PauseNeededSec = t; break;
                            case "PauseDone": if (!double.TryParse(v, NumberStyles.Float, Settings.Inv, out t)) continue; d.PauseDoneSec = t; break;
                            case "D":
                                p = v.Split(';');
                                if (p.Length != 3 || !int.TryParse(p[0], NumberStyles.Integer, Settings.Inv, out dayKey) || !double.TryParse(p[1], NumberStyles.Float, Settings.Inv, out e) || !double.TryParse(p[2], NumberStyles.Float, Settings.Inv, out t)) continue;
                                d.Days[dayKey] = new double[] { e, t };
                                break;
                            // !(t >= 0) also rejects NaN.
                            case "Level": if (!double.TryParse(v, NumberStyles.Float, Settings.Inv, out t) || !(t >= 0)) continue; d.Level = t; break;
                            case "LevelOver": if (!bool.TryParse(v, out b)) continue; d.LevelOver = b; break;
                            case "LevelWarned80": if (!bool.TryParse(v, out b)) continue; d.LevelWarned80 = b; break;
                            case "SilentRun": if (!double.TryParse(v, NumberStyles.Float, Settings.Inv, out t) || !(t >= 0)) continue; d.silentRun = t; break;
                            case "LastSeen":
                                if (!long.TryParse(v, NumberStyles.Integer, Settings.Inv, out seen)) continue;
                                // A timestamp in the future would produce a negative interval;
                                // dropping it makes the next Tick start from zero.
                                if (seen > DateTime.UtcNow.Ticks) continue; // horloge reculée : valeur ignorée
                                d.lastSeen = seen;
                                break;
                            // ancien format : dose du jour seulement
                            case "Day": { DateTime dt2; if (!DateTime.TryParseExact(v, "yyyy-MM-dd", Settings.Inv, DateTimeStyles.None, out dt2)) continue; day = dt2; break; }
                            case "Dose": if (!double.TryParse(v, NumberStyles.Float, Settings.Inv, out t)) continue; dayDose = t; break;
                            case "ListenSeconds": if (double.TryParse(v, NumberStyles.Float, Settings.Inv, out t)) dayListen = t; break;
                        }
                    }
                }
            }
            catch { d.unreadable = true; }
            // Migration only applies when there are no buckets and the old day is still inside the
            // 7-day window.
            if (d.buckets.Count == 0 && dayDose > 0 && day > DateTime.Today - Window)
            {
                // migration de l'ancien format : dose de 85 dB(A) au bucket de ce jour-là
                DateTime u = day.ToUniversalTime();
                long endKey = u.Ticks / BucketTicks;
                // The old dose is converted as 8 h at 85 dB(A) per unit of dose, in Pa²·h.
                d.buckets[endKey] = new double[] { dayDose * PressureSq(85) * 8, dayListen };
                d.Warned80 = false;
            }
            // A pause with no duration would never end, so it is cleared.
            if (d.Holding && d.PauseNeededSec <= 0) d.Holding = false;
            // pas encore d'historique par jour : on le reconstitue depuis les seaux
            if (d.Days.Count == 0)
                foreach (KeyValuePair<long, double[]> kv in d.buckets)
                    d.AddDay(new DateTime(kv.Key * BucketTicks, DateTimeKind.Utc).ToLocalTime().Date, kv.Value[0], kv.Value[1]);
            // Buckets loaded from the file may have expired while the application was closed.
            d.Prune();
            return d;
        }

        public void Save()
        {
            if (unreadable) return;
            try
            {
                // Expired buckets are removed so they are not written back.
                Prune();
                Directory.CreateDirectory(Settings.Dir);
                List<string> l = new List<string>();
                l.Add("Version=2");
                l.Add("Sensitive=" + Sensitive);
                l.Add("Warned80=" + Warned80);
                l.Add("Holding=" + Holding);
                l.Add("PauseNeeded=" + PauseNeededSec.ToString("0", Settings.Inv));
                l.Add("PauseDone=" + PauseDoneSec.ToString("0", Settings.Inv));
                l.Add("Level=" + Level.ToString("R", Settings.Inv));
                l.Add("LevelOver=" + LevelOver);
                l.Add("LevelWarned80=" + LevelWarned80);
                l.Add("SilentRun=" + silentRun.ToString("0", Settings.Inv));
                // The reload point is stored so that sleep time counts as silence after a restart.
                l.Add("LastSeen=" + (lastSeen > 0 ? lastSeen : DateTime.UtcNow.Ticks).ToString(Settings.Inv));
                foreach (KeyValuePair<long, double[]> kv in buckets)
                    l.Add("B=" + kv.Key.ToString(Settings.Inv) + ";" + kv.Value[0].ToString("R", Settings.Inv) + ";" + kv.Value[1].ToString("0.0", Settings.Inv));
                int cut = DayKey(DateTime.Today.AddDays(-HistoryDays));
                foreach (KeyValuePair<int, double[]> kv in Days)
                    if (kv.Key >= cut)
                        l.Add("D=" + kv.Key.ToString(Settings.Inv) + ";" + kv.Value[0].ToString("R", Settings.Inv) + ";" + kv.Value[1].ToString("0.0", Settings.Inv));
                File.WriteAllLines(FilePath, l.ToArray());
            }
            catch { }
        }
    }
}
