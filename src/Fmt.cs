using System;
using System.Drawing;
using System.Globalization;

namespace LanleNia
{
    static class Fmt
    {
        static readonly CultureInfo Fr = new CultureInfo("fr-FR");

        // Temps disponible avant l'atteinte, affiché au plus utile.
        public static string Duration(double hours)
        {
            if (hours >= 100) return "> 100 h";
            // At 10 h and above minutes are dropped. 12.7 shows "12 h".
            if (hours >= 10) { double h = Math.Floor(hours); return h.ToString("0") + " h"; }
            // Example: 1.75 h is 105 minutes, shown as "1 h 45".
            if (hours >= 1) { int m = (int)Math.Floor(hours * 60); return string.Format("{0} h {1:00}", m / 60, m % 60); }
            double mn = hours * 60;
            return mn >= 1 ? Math.Floor(mn).ToString("0") + " min" : "< 1 min";
        }
        // Durées longues, en jours et heures.
        public static string Long(double hours)
        {
            // The 1-hour margin keeps exactly 7 days, or a value rounded just above it, displayed
            // as "7 j 0 h".
            if (hours >= 24 * 7 + 1) return "> 7 j";
            if (hours >= 24) { int h = (int)Math.Floor(hours); return string.Format("{0} j {1} h", h / 24, h % 24); }
            return Duration(hours);
        }
        public static string When(DateTime t)
        {
            if (t.Date == DateTime.Today) return "à " + t.ToString("HH:mm", Fr);
            if (t.Date == DateTime.Today.AddDays(1)) return "demain " + t.ToString("HH:mm", Fr);
            return t.ToString("ddd HH:mm", Fr);
        }

        // La valeur qui compte : combien de temps par semaine reste possible à ce niveau.
        // L'allocation vaut 40 h/semaine au niveau de référence.
        public static string Exposure(double spl, DoseTracker d)
        {
            double weekly = d.AllowedHoursPerWeek(spl);
            // At 168 h per week or more the exposure cannot be reached even by listening all week.
            return weekly >= 24 * 7 ? "sans limite pratique" : "≈ " + Duration(weekly) + " / semaine";
        }

        // Couleur selon le niveau.
        public static Color ColorFor(double spl)
        {
            if (spl < 85) return Color.FromArgb(46, 125, 50);      // vert
            if (spl < 95) return Color.FromArgb(230, 126, 34);     // orange
            return Color.FromArgb(198, 40, 40);                    // rouge
        }

        /// <summary>
        /// The ellipsis takes the last place, so n must be at least 1.
        /// </summary>
        public static string Trunc(string s, int n) { return s.Length > n ? s.Substring(0, n - 1) + "…" : s; }
    }
}
