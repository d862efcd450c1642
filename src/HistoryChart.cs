/*
 * Draws the listening-history bar chart from the daily totals the DoseTracker keeps. Each paint
 * first builds the period bounds, then asks the tracker for the energy and listening seconds of
 * each period. It then draws one bar per period: its height is listening time against a shared
 * scale, and its colour comes from the mean dB level. Toggling Weeks is the only state change, and
 * it triggers a full repaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace LanleNia
{
    // 14 jours ou 12 semaines (lundi → dimanche) : durée d'écoute en barres, l'échelle
    // fixée à la plus haute, et la moyenne en dB sous chaque barre, la barre
    // prenant la couleur de ce niveau.
    class HistoryChart : Control
    {
        static readonly CultureInfo Fr = new CultureInfo("fr-FR");
        readonly DoseTracker dose;
        bool weeks;
        /// <summary>
        /// The setter invalidates the control, so switching between days and weeks repaints right
        /// away with the other period count.
        /// </summary>
        public bool Weeks
        {
            get { return weeks; }
            set { weeks = value; Invalidate(); }
        }

        public HistoryChart(DoseTracker d)
        {
            dose = d;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Size = new Size(940, 190);
            Margin = new Padding(3, 4, 3, 4);
        }

        /// <summary>
        /// Fills both arrays oldest first, so the last slot is always today or the current week.
        /// Both bounds are local calendar days, and Sum includes them both.
        /// </summary>
        void Periods(int n, DateTime[] from, DateTime[] to)
        {
            DateTime today = DateTime.Today;
            // This steps back to the Monday of the current week: for a Sunday, (0 + 6) % 7 = 6
            // days back; for a Monday, 0.
            DateTime thisWeek = today.AddDays(-((int)today.DayOfWeek + 6) % 7);
            for (int i = 0; i < n; i++)
            {
                // Slot i lies n - 1 - i periods back; for example, with n = 14, slot 0 is 13 days
                // ago.
                int ago = n - 1 - i;
                if (weeks) { from[i] = thisWeek.AddDays(-7 * ago); to[i] = from[i].AddDays(6); }
                else from[i] = to[i] = today.AddDays(-ago);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            int n = weeks ? 12 : 14;
            DateTime[] from = new DateTime[n], to = new DateTime[n];
            Periods(n, from, to);
            double[] exposure = new double[n], mean = new double[n];
            // The minimum scale keeps short sessions from filling the whole height. The scale then
            // grows to the longest bar and is rounded up to whole hours, so a longest day of 2.3 h
            // gives a 3 h scale.
            double max = weeks ? 4 : 1; // échelle minimale
            for (int i = 0; i < n; i++)
            {
                double energy, seconds;
                dose.Sum(from[i], to[i], out energy, out seconds);
                exposure[i] = seconds / 3600.0;
                mean[i] = DoseTracker.MeanDb(energy, seconds);
                if (exposure[i] > max) max = exposure[i];
            }
            max = Math.Ceiling(max);
            // Leaves 20 px above for the scale caption and 38 px below for the two 16 px label
            // rows under the baseline. At the default 190 px height, this gives 132 px of bar
            // height.
            float chart = Height - 20 - 38;
            // Each bar takes 60 % of its slot and is centred in it.
            float slot = (Width - 8f) / n, bar = slot * 0.6f;
            float baseY = 20 + chart;
            using (Pen grid = new Pen(SystemColors.ControlDark))
            using (Pen light = new Pen(Color.FromArgb(60, SystemColors.ControlDark)) { DashStyle = DashStyle.Dot })
            {
                g.DrawLine(light, 4, 20, Width - 4, 20);
                TextRenderer.DrawText(g, "échelle : " + Fmt.Duration(max),
                    Font, new Rectangle(4, 0, Width - 8, 18), SystemColors.GrayText,
                    TextFormatFlags.Bottom | TextFormatFlags.NoPadding);
                g.DrawLine(grid, 4, baseY, Width - 4, baseY);
            }
            for (int i = 0; i < n; i++)
            {
                float x = 4 + i * slot;
                bool today = i == n - 1;
                if (exposure[i] > 0)
                {
                    float h = (float)(exposure[i] / max * chart);
                    // A 2 px floor keeps a very short but non-zero session visible.
                    h = Math.Max(2, h);
                    // Listening time can exist with zero energy; MeanDb then returns NaN, and the
                    // bar is drawn in grey.
                    Color c = double.IsNaN(mean[i]) ? SystemColors.GrayText : Fmt.ColorFor(mean[i]);
                    using (SolidBrush b = new SolidBrush(c))
                        g.FillRectangle(b, x + (slot - bar) / 2, baseY - h, bar, h);
                    TextRenderer.DrawText(g, Fmt.Duration(exposure[i]), Font,
                        new Rectangle((int)x, (int)(baseY - h) - 17, (int)slot, 16),
                        SystemColors.ControlText, TextFormatFlags.Bottom |
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
                }
                string label = today ? (weeks ? "cette s." : "auj.") : from[i].ToString("dd/MM", Fr);
                using (Font f = new Font(Font, today ? FontStyle.Bold : FontStyle.Regular))
                    TextRenderer.DrawText(g, label, f, new Rectangle((int)x, (int)baseY + 3, (int)slot, 16),
                        SystemColors.ControlText, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
                if (!double.IsNaN(mean[i]))
                    TextRenderer.DrawText(g, mean[i].ToString("0") + " dB", Font,
                        new Rectangle((int)x, (int)baseY + 19, (int)slot, 16), SystemColors.GrayText,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
            }
        }
    }
}
