/*
 * Loads a catalogue of headphones, earphones and speakers from the embedded tab-separated
 * resource. It then serves brand and model lists from it and copies a chosen entry's figures into
 * a Profile. The list is loaded on first access to All and kept for the process. A missing
 * resource or read error leaves whatever rows were parsed, possibly none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LanleNia {
    internal class CatalogEntry {
        public string Type;      // "intra" | "supra" | "enceinte"
        public string Brand;
        public string Model;
        public double Sensitivity = double.NaN;   // dB SPL / V
        public double BtMax = double.NaN;         // SPL ressenti à l'IEM en Bluetooth
        public double SpeakerMax = double.NaN;    // SPL max à 1 m (enceinte)
        public bool Wireless;

        public string Label {
            get {
                // Any Type other than the three known codes is labelled "casque".
                string t = Type == "intra" ? "intra" : Type == "supra" ? "supra-auriculaire" : Type == "enceinte" ? "enceinte" : "casque";
                return Model + "  (" + t + ")";
            }
        }

        /// <summary>
        /// Speakers overwrite MaxSpl with SpeakerMax even when it is NaN. For other types, Kind
        /// becomes Jack only with a known sensitivity and either a wired entry or no BtMax. So a
        /// wireless entry with both values becomes Wireless, and one with no sensitivity becomes
        /// Wireless too.
        /// </summary>
        public void ApplyTo(Profile p) {
            if (Type == "enceinte") {
                p.Kind = DeviceKind.Speaker;
                p.MaxSpl = SpeakerMax;
                p.RefDistance = 1.0;
                p.KnobLinked = true;
                return;
            }
            if (!double.IsNaN(Sensitivity)) {
                p.Sensitivity = Sensitivity;
                // Without a per-model impedance, a fixed 16 Ω is used for "intra" and 32 Ω
                // otherwise.
                p.Impedance = Type == "intra" ? 16 : 32;
                p.Adapter10 = false;
            }
            if (!double.IsNaN(BtMax)) p.MaxSpl = BtMax;
            p.Kind = ((!Wireless || double.IsNaN(BtMax)) && !double.IsNaN(Sensitivity)) ? DeviceKind.Jack
                : DeviceKind.Wireless;
        }
    }

    internal static class Catalog {
        private static List<CatalogEntry> entries;
        public static List<CatalogEntry> All {
            get { if (entries == null) entries = Load(); return entries; }
        }

        private static List<CatalogEntry> Load() {
            List<CatalogEntry> list = new List<CatalogEntry>();
            try {
                // A missing resource makes the reader constructor throw, which the catch turns
                // into an empty list.
                using (Stream s = typeof(Catalog).Assembly.GetManifestResourceStream("LanleNia.catalog.tsv"))
                using (StreamReader sr = new StreamReader(s, Encoding.UTF8)) {
                    string line;
                    while ((line = sr.ReadLine()) != null) {
                        if (line.Length == 0 || line[0] == '#') continue;
                        string[] f = line.Split('\t');
                        // Rows need seven tab-separated fields; blank lines and lines starting
                        // with '#' are skipped.
                        if (f.Length < 7) continue;
                        CatalogEntry e = new CatalogEntry();
                        e.Type = f[0]; e.Brand = f[1]; e.Model = f[2];
                        e.Sensitivity = Num(f[3]); e.BtMax = Num(f[4]); e.SpeakerMax = Num(f[5]);
                        e.Wireless = f[6] == "1";
                        list.Add(e);
                    }
                }
            } catch { }
            return list;
        }

        /// <summary>
        /// Empty or unparsable fields become NaN, which ApplyTo reads as "unknown".
        /// </summary>
        private static double Num(string s) {
            double d;
            return double.TryParse(s, System.Globalization.NumberStyles.Float, Settings.Inv, out d) ? d : double.NaN;
        }

        public static List<string> Brands() {
            List<string> l = new List<string>();
            // Duplicates are removed by exact string match, then sorted ignoring case.
            foreach (CatalogEntry e in All) if (!l.Contains(e.Brand)) l.Add(e.Brand);
            l.Sort(StringComparer.CurrentCultureIgnoreCase);
            return l;
        }

        public static List<CatalogEntry> Models(string brand) {
            List<CatalogEntry> l = new List<CatalogEntry>();
            foreach (CatalogEntry e in All) if (e.Brand == brand) l.Add(e);
            l.Sort(delegate (CatalogEntry x, CatalogEntry y) {
                return string.Compare(x.Model, y.Model, StringComparison.CurrentCultureIgnoreCase);
            });
            return l;
        }
    }
}
