/*
 * Builds the listening-level window and keeps it up to date. The left column shows live
 * measurements, listening time per level, the seven-day dose and the software update options. The
 * right column edits the active profile, offers a device catalogue and shows the listening
 * history. Edits to any control go through Apply into the active profile of the shared Settings,
 * which is saved at once before the onChanged callback runs; switching, creating, renaming or
 * deleting a profile reloads every field through ReloadProfiles and LoadFields. UpdateValues
 * receives each measurement snapshot, tracks the current output device and refreshes the readouts
 * only while the window is visible.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Drawing;

namespace LanleNia {
    internal class DetailsForm : Form {
        /// <summary>
        /// Holds the profile list, the Active index and the current profile P; every edit made in
        /// this window is written there and saved straight away with st.Save.
        /// </summary>
        private readonly Settings st;
        private readonly DoseTracker dose;
        /// <summary>
        /// Callback run after each saved change so the owner can react to the new settings; it is
        /// called without a null check, so a delegate must be supplied.
        /// </summary>
        private readonly Action onChanged;

        // --- groupe "Mesure en cours"
        private TableLayoutPanel outer;
        /// <summary>
        /// Value labels returned by Row; each keeps its caption label in Tag so both can be hidden
        /// together or the caption rewritten.
        /// </summary>
        private Label lDevice, lVolume, lApps, lMax, lLive, lAvg, lRemain, lDose, lListen, lRecover;
        private Label lExpo, lElec, lLevelLeft, lLevelUsed, lRest, lHist;
        private HistoryChart chart;
        /// <summary>
        /// Counts UpdateValues calls made while the window is visible; every twentieth call
        /// recomputes the history totals.
        /// </summary>
        private int histTick;
        /// <summary>
        /// Profile number fields; each ValueChanged event runs Apply, which copies all fields back
        /// into the active profile.
        /// </summary>
        private NumericUpDown nSens, nImp, nVrms, nZout, nBtMax, nSpkMax, nRef, nDist, nKnobPos, nKnobMax;
        private CheckBox cAdapter, cPost, cSensitive, cKnobLinked;
        private ComboBox cbKind, cbKnobType;
        private ComboBox cbBrand, cbModel;
        private Label hWired, hSource, hWireless, hSpeaker;
        private Label lCatInfo;
        private Button bCreate, bApplyCat;
        private ComboBox cbProfile;
        private Button bDelete;
        private CheckBox cAuto;
        private Label lVersion;
        private Button bUpdate;
        private CheckBox cAutoUpdate;

        // La sortie Windows actuellement utilisee (mise a jour par UpdateValues).
        private string curDeviceId = "", curDeviceName = "";
        /// <summary>
        /// Raised while the code itself sets control values, so that Apply, the profile selector
        /// and ToggleAuto ignore the change events this raises instead of writing half-loaded
        /// values back into the profile.
        /// </summary>
        private bool loading;

        /// <summary>
        /// Controls are created in a fixed order because later calls read earlier ones: FillModels
        /// needs the catalogue buttons and info label, ReloadProfiles needs every profile field,
        /// and UpdateHistory needs lHist and the chart.
        /// </summary>
        public DetailsForm(Settings settings, DoseTracker doseTracker, Action changed) {
            st = settings;
            dose = doseTracker;
            onChanged = changed;

            Text = "Auridose — niveau d'écoute";
            // If the icon cannot be extracted from the executable, the exception is swallowed and
            // the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Font;
            Font = new Font("Segoe UI", 9f);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            outer = new TableLayoutPanel();
            outer.ColumnCount = 2;
            outer.AutoSize = true;
            outer.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            outer.Padding = new Padding(10);
            outer.Location = new Point(0, 0);
            outer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            outer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // Two auto-sized columns placed side by side in row 0 of outer; the right margin on
            // the measurement column separates them.
            TableLayoutPanel meas = NewColumn(), prof = NewColumn();
            meas.Margin = new Padding(0, 0, 24, 0);
            outer.Controls.Add(meas, 0, 0);
            outer.Controls.Add(prof, 1, 0);

            TableLayoutPanel t = meas;
            Header(t, "Mesure en cours");
            lDevice = Row(t, "Sortie audio :");
            lVolume = Row(t, "Volume Windows :");
            lApps = Row(t, "Applications actives :");
            lMax = Row(t, "Niveau max possible :");
            lMax.Font = new Font(Font, FontStyle.Bold);
            lLive = Row(t, "Niveau en direct (1 s) :");
            lAvg = Row(t, "Moyenne dernière minute de son :");
            lExpo = Row(t, "Écoute admise au niveau max :");
            lElec = Row(t, "Électrique (0 dBFS) :");

            Header(t, "Temps d'écoute par niveau (NIOSH : 85 dBA = 8 h, +3 dB = temps ÷ 2)");
            lLevelLeft = Row(t, "Temps restant à ce niveau :");
            lLevelLeft.Font = new Font(Font, FontStyle.Bold);
            lLevelUsed = Row(t, "Temps d'écoute utilisé :");
            lRest = Row(t, "Repos (remise à zéro) :");

            Header(t, "Dose sonore — 7 jours glissants (OMS-UIT H.870)");
            lDose = Row(t, "Dose utilisée :");
            lDose.Font = new Font(Font, FontStyle.Bold);
            lListen = Row(t, "Temps d'écoute sur 7 jours :");
            lRemain = Row(t, "Reste sur 7 jours à ce niveau :");
            lRecover = Row(t, "Marge retrouvée (en pause) :");

            cSensitive = new CheckBox();
            cSensitive.AutoSize = true;
            cSensitive.Checked = dose.Sensitive;
            cSensitive.Text = "Mode sensible (enfants, acouphènes) : toutes les limites 5 dB plus basses";
            cSensitive.MaximumSize = new Size(470, 0);
            // Toggling sensitive mode changes the dose limits, so the warnings are recomputed
            // before the tracker is saved and the owner is notified.
            cSensitive.CheckedChanged += delegate {
                dose.Sensitive = cSensitive.Checked;
                dose.UpdateWarnings(); dose.Save(); onChanged();
            };
            // Each control is added at the current RowCount and the count is then increased; the
            // helpers below follow the same pattern, giving every control its own row.
            t.Controls.Add(cSensitive, 0, t.RowCount);
            t.SetColumnSpan(cSensitive, 2);
            t.RowCount++;

            Header(t, "Logiciel");
            lVersion = Row(t, "Version :");
            FlowLayoutPanel verBtns = new FlowLayoutPanel();
            verBtns.AutoSize = true;
            verBtns.WrapContents = false;
            verBtns.Margin = new Padding(0);
            // When a newer version is reported as available, the button asks for installation;
            // otherwise it asks for a check. If the chosen delegate is null, the click does
            // nothing.
            bUpdate = Btn("Rechercher une mise à jour", delegate {
                var u = Updater.Current;
                Action a = u.Available.Length > 0 ? u.RequestInstall : u.RequestCheck;
                if (a != null) a();
            });
            cAutoUpdate = new CheckBox();
            cAutoUpdate.AutoSize = true;
            cAutoUpdate.Margin = new Padding(8, 7, 3, 3);
            cAutoUpdate.Text = "Vérifier automatiquement chaque jour";
            cAutoUpdate.Checked = Updater.Current.AutoCheck;
            cAutoUpdate.CheckedChanged += delegate {
                Updater.Current.AutoCheck = cAutoUpdate.Checked;
                Updater.Current.Save();
            };
            verBtns.Controls.Add(bUpdate);
            verBtns.Controls.Add(cAutoUpdate);
            t.Controls.Add(verBtns, 0, t.RowCount);
            t.SetColumnSpan(verBtns, 2);
            t.RowCount++;
            CheckBox cCrash = new CheckBox();
            cCrash.AutoSize = true;
            cCrash.Margin = new Padding(3, 4, 3, 3);
            cCrash.Text = "Envoyer un rapport d'erreur anonyme si Auridose plante";
            cCrash.Checked = Updater.Current.SendCrashReports;
            cCrash.CheckedChanged += delegate {
                Updater.Current.SendCrashReports = cCrash.Checked;
                Updater.Current.Save();
            };
            t.Controls.Add(cCrash, 0, t.RowCount);
            t.SetColumnSpan(cCrash, 2);
            t.RowCount++;
            // The updater raises Changed when its status moves. Dispose removes this handler so
            // the shared updater stops calling into a disposed form.
            Updater.Current.Changed += RefreshUpdate;
            RefreshUpdate();

            // Colonne de droite : le profil actif.
            t = prof;
            Header(t, "Profil");
            FlowLayoutPanel prow = new FlowLayoutPanel();
            prow.AutoSize = true;
            prow.WrapContents = false;
            prow.Margin = new Padding(0);
            cbProfile = new ComboBox();
            cbProfile.DropDownStyle = ComboBoxStyle.DropDownList;
            cbProfile.Width = 230;
            cbProfile.Margin = new Padding(3, 4, 6, 3);
            // ReloadProfiles sets SelectedIndex itself under the loading flag, so only a choice
            // made by the user switches and saves the active profile.
            cbProfile.SelectedIndexChanged += delegate {
                if (loading || cbProfile.SelectedIndex < 0) return;
                st.Active = cbProfile.SelectedIndex;
                st.Save();
                LoadFields(); onChanged();
            };
            prow.Controls.Add(cbProfile);
            prow.Controls.Add(Btn("Nouveau…", NewProfile));
            prow.Controls.Add(Btn("Renommer…", RenameProfile));
            bDelete = Btn("Supprimer", DeleteProfile);
            prow.Controls.Add(bDelete);
            t.Controls.Add(prow, 0, t.RowCount);
            t.SetColumnSpan(prow, 2);
            t.RowCount++;
            cAuto = new CheckBox();
            cAuto.AutoSize = true;
            cAuto.MaximumSize = new Size(470, 0);
            cAuto.Margin = new Padding(3, 4, 3, 3);
            // ToggleAuto returns early while loading, so the programmatic Checked changes made by
            // UpdateAutoBox are not treated as user choices.
            cAuto.CheckedChanged += delegate { ToggleAuto(); };
            t.Controls.Add(cAuto, 0, t.RowCount);
            t.SetColumnSpan(cAuto, 2);
            t.RowCount++;

            FlowLayoutPanel catrow = new FlowLayoutPanel();
            catrow.AutoSize = true;
            catrow.WrapContents = false;
            catrow.Margin = new Padding(0, 8, 0, 0);
            Label catLbl = new Label();
            catLbl.AutoSize = true;
            catLbl.Margin = new Padding(3, 7, 6, 3);
            catLbl.Text = "Catalogue (" + Catalog.All.Count + " modèles) :";
            cbBrand = new ComboBox();
            cbBrand.DropDownStyle = ComboBoxStyle.DropDownList;
            cbBrand.Width = 160;
            cbBrand.MaxDropDownItems = 25;
            cbBrand.Margin = new Padding(3, 4, 6, 3);
            // Index 0 is a placeholder; FillModels treats it as "no brand" and leaves the model
            // list empty.
            cbBrand.Items.Add("— marque —");
            foreach (var b in Catalog.Brands()) cbBrand.Items.Add(b);
            cbBrand.SelectedIndex = 0;
            cbModel = new ComboBox();
            cbModel.DropDownStyle = ComboBoxStyle.DropDownList;
            cbModel.Width = 260;
            cbModel.MaxDropDownItems = 25;
            cbModel.Margin = new Padding(3, 4, 3, 3);
            // These handlers are attached after the brand is set to index 0, so that first
            // selection does not trigger FillModels; it is called explicitly once the buttons
            // exist.
            cbBrand.SelectedIndexChanged += delegate { FillModels(); };
            cbModel.SelectedIndexChanged += delegate { UpdateCatalogButtons(); };
            catrow.Controls.Add(catLbl);
            catrow.Controls.Add(cbBrand);
            catrow.Controls.Add(cbModel);
            t.Controls.Add(catrow, 0, t.RowCount);
            t.SetColumnSpan(catrow, 2);
            t.RowCount++;

            FlowLayoutPanel actrow = new FlowLayoutPanel();
            actrow.AutoSize = true;
            actrow.WrapContents = false;
            actrow.Margin = new Padding(0);
            bCreate = Btn("Créer un profil avec ce modèle", CreateFromCatalog);
            bApplyCat = Btn("Appliquer au profil actuel", ApplyCatalogToCurrent);
            lCatInfo = new Label();
            lCatInfo.AutoSize = true;
            lCatInfo.Margin = new Padding(6, 8, 3, 3);
            lCatInfo.ForeColor = SystemColors.GrayText;
            actrow.Controls.Add(bCreate);
            actrow.Controls.Add(bApplyCat);
            actrow.Controls.Add(lCatInfo);
            t.Controls.Add(actrow, 0, t.RowCount);
            t.SetColumnSpan(actrow, 2);
            t.RowCount++;
            // Runs only now because UpdateCatalogButtons writes to bCreate, bApplyCat and
            // lCatInfo, which were just created.
            FillModels();

            Header(t, "Appareil");
            // LoadFields casts p.Kind to an index and Apply casts the index back to DeviceKind, so
            // this item order must match the DeviceKind values.
            cbKind = Combo(t, "Type d'appareil :", new string[] { "Casque / intra filaire", "Casque / intra sans fil (Bluetooth)", "Enceinte" });

            // Headers are kept in fields so UpdateKindVisibility can hide each device section
            // whole.
            hWired = Header(t, "Écouteurs filaires");
            nSens = Num(t, "Sensibilité (dB SPL / Vrms) :", 80, 140, 1);
            nImp = Num(t, "Impédance (Ω) :", 1, 1000, 1);
            cAdapter = Check(t, "Adaptateur d'impédance 10 Ω branché");

            hSource = Header(t, "Source (DAC / carte son / dongle)");
            // With two decimals Num gives this field steps of 0.05 V.
            nVrms = Num(t, "Tension max à 100 % (Vrms) :", 0.01m, 20, 2);
            nZout = Num(t, "Impédance de sortie (Ω) :", 0, 100, 1);

            hWireless = Header(t, "Sans fil (Bluetooth)");
            nBtMax = Num(t, "Niveau max à 100 % (dB SPL) :", 40, 140, 1);

            hSpeaker = Header(t, "Enceinte");
            nSpkMax = Num(t, "Niveau max mesuré (dB SPL) :", 40, 140, 1);
            nRef = Num(t, "… mesuré à une distance de (m) :", 0.1m, 10, 2);
            // Overrides the 0.05 step that Num sets for two-decimal fields.
            nRef.Increment = 0.1m;
            nDist = Num(t, "Ma distance de l'enceinte (m) :", 0.1m, 50, 2);
            nDist.Increment = 0.1m;
            cKnobLinked = Check(t, "Le volume de l'enceinte suit le volume Windows (Bluetooth, USB…)");
            nKnobPos = Num(t, "Position du bouton de volume :", 0, 1000, 1);
            nKnobMax = Num(t, "… sur une course totale de :", 1, 1000, 1);
            // Index 0 maps to KnobLog true and index 1 to false, both in LoadFields and in Apply.
            cbKnobType = Combo(t, "Type de bouton :", new string[] { "Potentiomètre (progressif)", "Crans réguliers (numérique)" });
            cPost = Check(t, "Volume logiciel : le signal capté inclut déjà le volume");

            // Every profile field now exists, so the selector and all fields can be filled from
            // the settings.
            ReloadProfiles();

            // Bas de la colonne de droite : l'historique d'ecoute.
            t = prof;
            Header(t, "Historique d'écoute");
            FlowLayoutPanel histBar = new FlowLayoutPanel();
            histBar.AutoSize = true;
            histBar.WrapContents = false;
            histBar.Margin = new Padding(0);
            // Both buttons sit in the same panel, which makes them mutually exclusive; the handler
            // on rWeeks alone covers both directions because unchecking it raises the event too.
            RadioButton rDays = new RadioButton(), rWeeks = new RadioButton();
            rDays.Text = "Par jour (14 jours)";
            rWeeks.Text = "Par semaine (12 semaines)";
            rDays.AutoSize = rWeeks.AutoSize = true;
            rDays.Margin = new Padding(3, 3, 12, 3);
            rWeeks.Margin = new Padding(3, 3, 24, 3);
            rDays.Checked = true;
            chart = new HistoryChart(dose);
            rWeeks.CheckedChanged += delegate { chart.Weeks = rWeeks.Checked; };
            lHist = new Label();
            lHist.AutoSize = true;
            lHist.Margin = new Padding(3, 2, 3, 3);
            lHist.MaximumSize = new Size(600, 0);
            histBar.Controls.Add(rDays);
            histBar.Controls.Add(rWeeks);
            t.Controls.Add(histBar, 0, t.RowCount);
            t.SetColumnSpan(histBar, 2);
            t.RowCount++;
            t.Controls.Add(lHist, 0, t.RowCount);
            t.SetColumnSpan(lHist, 2);
            t.RowCount++;
            chart.Size = new Size(600, 170);
            t.Controls.Add(chart, 0, t.RowCount);
            t.SetColumnSpan(chart, 2);
            t.RowCount++;
            // Fills the history summary once at startup; after that UpdateValues refreshes it
            // every twentieth visible tick.
            UpdateHistory();

            Label note = new Label();
            note.AutoSize = true;
            note.MaximumSize = new Size(960, 0);
            note.ForeColor = SystemColors.GrayText;
            note.Margin = new Padding(3, 10, 3, 3);
            note.Text = "Le niveau en direct et la dose sont mesurés sur le son réellement envoyé à la sortie (volume des applications compris), pondéré A comme en audiométrie. La dose ne compte que quand du son sort ; elle couvre les 7 derniers jours et chaque écoute en sort 7 jours plus tard (norme OMS-UIT H.870). Cette dose n'a pas de remise à zéro : même si l'audition semble récupérer, des lésions peuvent persister. Temps par niveau (NIOSH, 85 dBA pendant 8 h, temps divisé par 2 tous les +3 dB) : le compteur ne repart à zéro qu'après un silence continu de 16 h × la part utilisée (16 h après une limite atteinte). « Niveau max » = un son à pleine échelle au volume actuel, en tenant compte de l'application active la plus forte. Estimation calibrée à 1 kHz, à ±3 dB environ ; elle dépend de la tension réelle de votre source. Catalogue : mesures rtings.com (sensibilité à 1 V, niveau max en Bluetooth, niveau max des enceintes à 1 m). rtings ne publie pas l'impédance : 16 Ω (intra) ou 32 Ω (casque) par défaut. Enceintes : -6 dB à chaque doublement de distance (en plein air ; dans une pièce, le niveau baisse un peu moins). Bouton de volume : estimation selon sa position sur sa course totale.";
            // The explanatory note goes in row 1 of outer and spans both columns under the two
            // panels.
            outer.Controls.Add(note, 0, 1);
            outer.SetColumnSpan(note, 2);

            Controls.Add(outer);

            // Sizing waits for Shown because FitToScreen needs a window handle and the real border
            // size.
            Shown += delegate { FitToScreen(); };

            // La fenetre survit a sa fermeture par l'utilisateur : on la cache.
            FormClosing += delegate(object s, FormClosingEventArgs e) {
                // Only a close requested by the user is cancelled and turned into Hide; other
                // close reasons, such as application exit or system shutdown, close the form
                // normally.
                if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
            };
        }

        // Remplit le resume de l'historique d'ecoute : semaine en cours, semaine
        // precedente et 30 derniers jours, en duree et en niveau moyen.
        private void UpdateHistory() {
            DateTime today = DateTime.Today;
            // Monday of the current week. DayOfWeek runs from Sunday = 0 to Saturday = 6, so (dow
            // + 6) % 7 gives the days since Monday: Wednesday (3) gives 2 and Sunday (0) gives 6.
            DateTime mon = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
            double e1, s1, e2, s2, e3, s3;
            dose.Sum(mon, today, out e1, out s1);
            // The previous week runs from the Monday before this one to the Sunday just before
            // this week's Monday.
            dose.Sum(mon.AddDays(-7), mon.AddDays(-1), out e2, out s2);
            // The range starts 29 days before today and ends today, so it covers 30 calendar days,
            // today included.
            dose.Sum(today.AddDays(-29), today, out e3, out s3);
            lHist.Text = "Cette semaine : " + Period(e1, s1) + "  ·  semaine dernière : " + Period(e2, s2)
                + "\n30 derniers jours : " + Period(e3, s3);
            // The chart reads the tracker itself when it paints, so it only needs a redraw here.
            chart.Invalidate();
        }

        private static string Period(double energy, double seconds) {
            // Less than one second of listening is reported as no listening, which also avoids a
            // mean level computed over almost no time.
            if (seconds < 1) return "aucune écoute";
            double h = seconds / 3600.0;
            // Durations of 10 hours or more are rounded to whole hours; shorter ones use
            // Fmt.Duration. For example, 36000 s gives 10.0 h and prints "10 h". The mean level
            // comes from the summed energy divided over the seconds.
            return (h >= 10 ? h.ToString("0") + " h" : Fmt.Duration(h))
                + " (moy. " + DoseTracker.MeanDb(energy, seconds).ToString("0") + " dB)";
        }

        // Met a jour la zone "Logiciel" : version installee et bouton de mise a jour.
        private void RefreshUpdate() {
            var u = Updater.Current;
            lVersion.Text = u.StatusText;
            // The version line turns bold when an update is available.
            lVersion.Font = new Font(Font, u.Available.Length > 0 ? FontStyle.Bold : FontStyle.Regular);
            // The button has three states: waiting while busy, installing the named version, or
            // checking again.
            bUpdate.Text = u.Busy ? "Patientez…" : u.Available.Length > 0 ? "Installer la " + u.Available + "…" : "Rechercher une mise à jour";
            bUpdate.Enabled = !u.Busy;
            // New texts change the layout width, so a visible window is refitted to the screen.
            if (Visible) FitToScreen();
        }

        protected override void Dispose(bool disposing) {
            if (disposing) Updater.Current.Changed -= RefreshUpdate;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Each column has two auto-sized columns, caption on the left and value on the right, and
        /// is anchored top-left so the shorter column does not stretch.
        /// </summary>
        private static TableLayoutPanel NewColumn() {
            return new TableLayoutPanel {
                ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Anchor = AnchorStyles.Top | AnchorStyles.Left, Margin = new Padding(0),
                ColumnStyles = { new ColumnStyle(SizeType.AutoSize), new ColumnStyle(SizeType.AutoSize) }
            };
        }

        // Taille voulue de la fenetre = taille preferee de la mise en page + bordures.
        // Si elle tient a l'ecran, la fenetre s'ajuste seule ; sinon elle est bornee
        // a l'ecran et defile.
        private void FitToScreen() {
            // Nothing is done until the handle exists, since the screen lookup and the border size
            // depend on it.
            if (!IsHandleCreated) return;
            Rectangle wa = Screen.FromControl(this).WorkingArea;
            Size pref = outer.GetPreferredSize(Size.Empty);
            // The difference between the outer size and the client size is the width and height of
            // the borders and the title bar.
            Size chrome = Size - ClientSize;
            int h = pref.Height + chrome.Height;
            int w = pref.Width + chrome.Width;
            if (h <= wa.Height && w <= wa.Width) {
                if (!AutoSize) { AutoScroll = false; AutoSize = true; }
            } else {
                // Ecran trop petit : on borne la fenetre a l'ecran et ca defile.
                AutoSize = false;
                AutoScroll = true;
                // The width grows by a scrollbar only when the height overflows, so the vertical
                // scrollbar does not cover the right column. For example, a layout of 1000×1100
                // with borders of 16×39 on a 1920×1040 work area gives 1033×1040.
                int sb = h > wa.Height ? SystemInformation.VerticalScrollBarWidth : 0;
                Size = new Size(Math.Min(w + sb, wa.Width), Math.Min(h, wa.Height));
            }
            // Clamps the window inside the work area; when it is wider than the area, the Math.Max
            // keeps its left edge visible. The location is written only when it actually moves.
            int x = Math.Max(wa.Left, Math.Min(Left, wa.Right - Width));
            int y = Math.Max(wa.Top, Math.Min(Top, wa.Bottom - Height));
            if (x != Left || y != Top) Location = new Point(x, y);
        }

        private Label Header(TableLayoutPanel t, string text) {
            Label l = new Label();
            l.Text = text;
            l.AutoSize = true;
            l.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            // Only a header in the first row of a column gets the small top margin; later ones get
            // 12 pixels to separate the sections.
            l.Margin = new Padding(3, t.RowCount == 0 ? 3 : 12, 3, 4);
            t.Controls.Add(l, 0, t.RowCount);
            t.SetColumnSpan(l, 2);
            t.RowCount++;
            return l;
        }

        private Label Row(TableLayoutPanel t, string caption) {
            Label l = new Label();
            l.Text = caption;
            l.AutoSize = true;
            l.Margin = new Padding(3, 4, 12, 4);
            Label v = new Label();
            v.Text = "—";
            v.AutoSize = true;
            v.Margin = new Padding(3, 4, 3, 4);
            // Long values wrap within 280 pixels instead of widening the column; the apps list and
            // the recovery text use several lines.
            v.MaximumSize = new Size(280, 0);
            // UpdateValues also uses this Tag to rewrite the captions of lRecover and lElec.
            v.Tag = l; // pour pouvoir masquer la ligne et son libelle ensemble
            t.Controls.Add(l, 0, t.RowCount);
            t.Controls.Add(v, 1, t.RowCount);
            t.RowCount++;
            return v;
        }

        private NumericUpDown Num(TableLayoutPanel t, string caption, decimal min, decimal max, int dec) {
            Label l = new Label();
            l.Text = caption;
            l.AutoSize = true;
            l.Margin = new Padding(3, 6, 12, 3);
            NumericUpDown n = new NumericUpDown();
            n.Minimum = min; n.Maximum = max; n.DecimalPlaces = dec;
            // Two-decimal fields step by 0.05 and all others by 0.5, whatever their range.
            n.Increment = dec >= 2 ? 0.05m : 0.5m;
            n.Width = 90;
            n.ValueChanged += delegate { Apply(); };
            n.Tag = l; // libelle masque avec le controle
            t.Controls.Add(l, 0, t.RowCount);
            t.Controls.Add(n, 1, t.RowCount);
            t.RowCount++;
            return n;
        }

        private ComboBox Combo(TableLayoutPanel t, string caption, string[] items) {
            Label l = new Label();
            l.Text = caption;
            l.AutoSize = true;
            l.Margin = new Padding(3, 7, 12, 3);
            ComboBox c = new ComboBox();
            c.DropDownStyle = ComboBoxStyle.DropDownList;
            c.Width = 260;
            c.Items.AddRange(items);
            c.SelectedIndexChanged += delegate { Apply(); };
            c.Tag = l; // libelle masque avec le controle
            t.Controls.Add(l, 0, t.RowCount);
            t.Controls.Add(c, 1, t.RowCount);
            t.RowCount++;
            return c;
        }

        /// <summary>
        /// Shows or hides a control together with its caption label held in Tag. Headers and
        /// checkboxes have no Tag, so only the control itself changes.
        /// </summary>
        private static void Show(Control c, bool visible) {
            if (c.Visible != visible) c.Visible = visible;
            Control lbl = c.Tag as Control;
            if (lbl != null && lbl.Visible != visible) lbl.Visible = visible;
        }

        private void UpdateKindVisibility() {
            // Visibility follows the kind stored in the profile, not the combo, which is why Apply
            // stores the kind before calling this method.
            Profile p = st.P;
            bool wired = p.Kind == DeviceKind.Jack, wireless = p.Kind == DeviceKind.Wireless,
                spk = p.Kind == DeviceKind.Speaker;

            // Mise en page suspendue pendant les changements de visibilite.
            SuspendLayout();
            Show(hWired, wired); Show(nSens, wired); Show(nImp, wired);
            Show(cAdapter, wired);
            // The source section (voltage and output impedance) only matters for wired earphones,
            // so it is shown under the same condition.
            Show(hSource, wired); Show(nVrms, wired); Show(nZout, wired);
            Show(hWireless, wireless); Show(nBtMax, wireless);
            Show(hSpeaker, spk); Show(nSpkMax, spk); Show(nRef, spk); Show(nDist, spk);
            Show(cKnobLinked, spk);
            // The knob fields are shown only for speakers whose volume does not follow Windows.
            bool knob = spk && !p.KnobLinked;
            Show(nKnobPos, knob); Show(nKnobMax, knob); Show(cbKnobType, knob);
            ResumeLayout(true);
            if (Visible) FitToScreen();
        }

        private CatalogEntry SelectedEntry() {
            // cbModel.Tag holds the entry list in the same order as the combo items, so the
            // selected index indexes it directly; with no selection or no list there is no entry.
            if (cbModel.SelectedIndex < 0 || !(cbModel.Tag is List<CatalogEntry>)) return null;
            return ((List<CatalogEntry>)cbModel.Tag)[cbModel.SelectedIndex];
        }

        private void FillModels() {
            cbModel.Items.Clear();
            // The placeholder brand at index 0 gives an empty list, which disables the model combo
            // and both catalogue buttons.
            List<CatalogEntry> es = cbBrand.SelectedIndex > 0
                ? Catalog.Models((string)cbBrand.SelectedItem)
                : new List<CatalogEntry>();
            foreach (var e in es) cbModel.Items.Add(e.Label);
            cbModel.Tag = es;
            // The first model is selected by default whenever the brand has any.
            if (es.Count > 0) cbModel.SelectedIndex = 0;
            cbModel.Enabled = es.Count > 0;
            // Called directly so that the buttons and the info text match the new list even when
            // nothing ends up selected.
            UpdateCatalogButtons();
        }

        private void UpdateCatalogButtons() {
            CatalogEntry e = SelectedEntry();
            bCreate.Enabled = bApplyCat.Enabled = e != null;
            if (e == null) { lCatInfo.Text = ""; return; }
            List<string> bits = new List<string>();
            // A NaN value means the catalogue has no such measurement, so that part is left out.
            // For example, an entry with sensitivity 110.2 and the other two values NaN shows
            // "110.2 dB/V".
            if (!double.IsNaN(e.Sensitivity)) bits.Add(string.Format("{0:0.0} dB/V", e.Sensitivity));
            if (!double.IsNaN(e.BtMax)) bits.Add(string.Format("BT max {0:0.0} dB", e.BtMax));
            if (!double.IsNaN(e.SpeakerMax)) bits.Add(string.Format("max {0:0.0} dB à 1 m", e.SpeakerMax));
            lCatInfo.Text = string.Join(" · ", bits.ToArray());
        }

        // Cree un profil pret a l'emploi avec le modele du catalogue.
        private void CreateFromCatalog() {
            CatalogEntry e = SelectedEntry();
            if (e == null) return;
            string name = AskName("Nouveau profil depuis le catalogue", e.Brand + " " + e.Model);
            if (name == null) return;
            // Cloning the current profile carries its other settings, such as the source, into the
            // new one before the catalogue values are applied.
            Profile p = st.P.Clone(name);
            // Distance d'ecoute et bouton de volume remis a des valeurs neutres.
            p.ListenDistance = 1; p.KnobPos = 10; p.KnobMax = 10; p.KnobLog = true;
            e.ApplyTo(p);
            st.Profiles.Add(p);
            // The new profile is last in the list and becomes the active one; ReloadProfiles then
            // refreshes the selector and every field.
            st.Active = st.Profiles.Count - 1;
            st.Save();
            ReloadProfiles(); onChanged();
        }

        // Remplace les reglages du profil actuel par ceux du modele choisi.
        private void ApplyCatalogToCurrent() {
            CatalogEntry e = SelectedEntry();
            if (e == null) return;
            if (MessageBox.Show(this,
                    "Remplacer les réglages de l'appareil du profil « " + st.P.Name + " » par ceux du "
                    + e.Brand + " " + e.Model + " ?\n(La source et la sortie audio associée sont conservées.)",
                    "Auridose", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Only after a Yes answer is the entry written into the active profile, after which
            // the fields are reloaded from it.
            e.ApplyTo(st.P);
            st.Save(); LoadFields(); onChanged();
        }

        private CheckBox Check(TableLayoutPanel t, string caption) {
            CheckBox c = new CheckBox();
            c.Text = caption;
            c.AutoSize = true;
            c.CheckedChanged += delegate { Apply(); };
            t.Controls.Add(c, 0, t.RowCount);
            t.SetColumnSpan(c, 2);
            t.RowCount++;
            return c;
        }

        private Button Btn(string text, Action click) {
            Button b = new Button();
            b.Text = text;
            b.AutoSize = true;
            b.Margin = new Padding(0, 3, 4, 3);
            b.Click += delegate { click(); };
            return b;
        }

        private static void SetNum(NumericUpDown n, double v) {
            // NumericUpDown rejects values outside Minimum..Maximum, so stored values are clamped
            // first; for example, an impedance of 2000 shows as 1000.
            n.Value = Math.Max(n.Minimum, Math.Min(n.Maximum, (decimal)v));
        }

        // --- gestion des profils

        public void ReloadProfiles() {
            // Under the loading flag, setting SelectedIndex here does not save or switch anything
            // through the selector handler.
            loading = true;
            cbProfile.Items.Clear();
            foreach (Profile p in st.Profiles) cbProfile.Items.Add(p.Name);
            cbProfile.SelectedIndex = st.Active;
            // Deleting is disabled when a single profile is left, matching the guard in
            // DeleteProfile.
            bDelete.Enabled = st.Profiles.Count > 1;
            loading = false;
            LoadFields();
        }

        private void LoadFields() {
            // The loading flag stops each control assignment below from running Apply and writing
            // a half-loaded profile.
            loading = true;
            Profile p = st.P;
            SetNum(nSens, p.Sensitivity); SetNum(nImp, p.Impedance);
            cAdapter.Checked = p.Adapter10;
            SetNum(nVrms, p.SourceVrms); SetNum(nZout, p.SourceZout);
            cbKind.SelectedIndex = (int)p.Kind;
            // Both max-level fields show the same MaxSpl; the visible one depends on the kind.
            SetNum(nBtMax, p.MaxSpl); SetNum(nSpkMax, p.MaxSpl);
            SetNum(nRef, p.RefDistance); SetNum(nDist, p.ListenDistance);
            cKnobLinked.Checked = p.KnobLinked;
            SetNum(nKnobPos, p.KnobPos); SetNum(nKnobMax, p.KnobMax);
            cbKnobType.SelectedIndex = p.KnobLog ? 0 : 1;
            cPost.Checked = p.MeterPostVolume;
            loading = false;
            UpdateKindVisibility();
            // The auto-activation box depends on the displayed profile's device, so it is
            // refreshed along with the fields.
            UpdateAutoBox();
        }

        // Case "activer automatiquement" : montre la sortie attachee au profil affiche,
        // ou propose d'attacher ce profil a la sortie actuelle.
        private void UpdateAutoBox() {
            Profile p = st.P;
            // A non-empty DeviceId means the profile is already tied to an output.
            bool hasTarget = p.DeviceId.Length > 0;
            string t;
            if (hasTarget) {
                t = "Activer automatiquement quand la sortie est : " + Fmt.Trunc(p.DeviceName, 60)
                    + (p.DeviceId == curDeviceId ? "" : " (non branchée)");
            } else t = curDeviceId.Length > 0
                ? "Activer automatiquement quand la sortie est : " + Fmt.Trunc(curDeviceName, 60) + " (actuelle)"
                : "Activer automatiquement sur la sortie actuelle (aucune détectée)";
            // Setting Checked raises CheckedChanged; the loading flag makes ToggleAuto ignore it.
            loading = true;
            if (cAuto.Checked != hasTarget) cAuto.Checked = hasTarget;
            if (cAuto.Text != t) cAuto.Text = t;
            // The box can be used only if there is a tied output to release or a current output to
            // tie to.
            cAuto.Enabled = hasTarget || curDeviceId.Length > 0;
            loading = false;
        }

        private void ToggleAuto() {
            if (loading) return;
            Profile p = st.P;
            if (cAuto.Checked) {
                // With no output detected there is nothing to tie to; UpdateAutoBox then clears
                // the tick again.
                if (curDeviceId.Length == 0) { UpdateAutoBox(); return; }
                // Ce profil gagne cette sortie : ses autres profils la perdent.
                foreach (Profile q in st.Profiles)
                    if (!ReferenceEquals(q, p) && q.DeviceId == curDeviceId) { q.DeviceId = ""; q.DeviceName = ""; }
                p.DeviceId = curDeviceId;
                p.DeviceName = curDeviceName;
            } else { p.DeviceId = ""; p.DeviceName = ""; }
            st.Save();
            UpdateAutoBox(); onChanged();
        }

        private string AskName(string title, string initial) {
            // Repeats until a usable name is given or the dialog is cancelled, which returns null.
            while (true) {
                string s = Prompt(this, title, "Nom du profil :", initial);
                if (s == null) return null;
                s = s.Trim();
                // A blank or whitespace-only name simply opens the prompt again.
                if (s.Length == 0) continue;
                // When renaming, the current profile is excluded from the duplicate check so it
                // can keep its own name; the title of RenameProfile begins with the text tested
                // here.
                if (!st.NameExists(s, title.StartsWith("Renommer") ? st.P : null)) return s;
                MessageBox.Show(this, "Un profil porte déjà ce nom.", "Auridose", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // After a duplicate, the prompt reopens with the rejected text so it can be
                // edited.
                initial = s;
            }
        }

        private void NewProfile() {
            string name = AskName("Nouveau profil (copie des réglages actuels)", st.P.Name + " (copie)");
            if (name == null) return;
            // The new profile copies the current settings and becomes the active one at the end of
            // the list.
            st.Profiles.Add(st.P.Clone(name));
            st.Active = st.Profiles.Count - 1;
            st.Save(); ReloadProfiles(); onChanged();
            // Focus goes to the sensitivity field so the copy can be edited at once.
            nSens.Focus();
        }

        private void RenameProfile() {
            string name = AskName("Renommer le profil", st.P.Name);
            if (name == null) return;
            st.P.Name = name;
            st.Save(); ReloadProfiles(); onChanged();
        }

        private void DeleteProfile() {
            // Guard matching the disabled button: the last profile cannot be deleted.
            if (st.Profiles.Count <= 1) return;
            if (MessageBox.Show(this, "Supprimer le profil « " + st.P.Name + " » ?", "Auridose",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            st.Profiles.RemoveAt(st.Active);
            // Clamps the active index after removal. Deleting index 2 of 3 profiles sets it to 1;
            // deleting index 0 keeps 0, which is now the former second profile.
            if (st.Active >= st.Profiles.Count) st.Active = st.Profiles.Count - 1;
            st.Save(); ReloadProfiles(); onChanged();
        }

        private static string Prompt(IWin32Window owner, string title, string label, string initial) {
            // The using block disposes the dialog after the text has been read in the return
            // statement.
            using (Form f = new Form()) {
                f.Text = title;
                f.Font = new Font("Segoe UI", 9f);
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MinimizeBox = f.MaximizeBox = false;
                f.ShowInTaskbar = false;
                f.StartPosition = FormStartPosition.CenterParent;
                f.AutoSize = true;
                f.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                f.Padding = new Padding(10);
                TableLayoutPanel p = new TableLayoutPanel();
                p.AutoSize = true;
                p.ColumnCount = 1;
                p.Dock = DockStyle.Fill;
                Label l = new Label();
                l.Text = label;
                l.AutoSize = true;
                TextBox tb = new TextBox();
                tb.Text = initial;
                tb.Width = 320;
                // Profile names are limited to 60 characters.
                tb.MaxLength = 60;
                FlowLayoutPanel btns = new FlowLayoutPanel();
                btns.AutoSize = true;
                // The right-to-left flow puts the first added button, Cancel, at the right edge
                // with OK to its left.
                btns.FlowDirection = FlowDirection.RightToLeft;
                btns.Dock = DockStyle.Fill;
                Button ok = new Button(); ok.Text = "OK"; ok.DialogResult = DialogResult.OK;
                Button no = new Button(); no.Text = "Annuler"; no.DialogResult = DialogResult.Cancel;
                btns.Controls.Add(no);
                btns.Controls.Add(ok);
                p.Controls.Add(l);
                p.Controls.Add(tb);
                p.Controls.Add(btns);
                f.Controls.Add(p);
                // Enter confirms and Escape cancels the dialog.
                f.AcceptButton = ok;
                f.CancelButton = no;
                f.Shown += delegate { tb.SelectAll(); tb.Focus(); };
                // The raw text is returned without trimming; AskName trims it.
                return f.ShowDialog(owner) == DialogResult.OK ? tb.Text : null;
            }
        }

        /// <summary>
        /// Copies every field back into the active profile on any edit, so each field event
        /// rewrites the whole profile, not just the changed value.
        /// </summary>
        private void Apply() {
            if (loading) return;
            Profile p = st.P;
            p.Sensitivity = (double)nSens.Value;
            p.Impedance = (double)nImp.Value;
            p.Adapter10 = cAdapter.Checked;
            p.SourceVrms = (double)nVrms.Value;
            p.SourceZout = (double)nZout.Value;
            // The kind is read before cbKind's choice is stored below, so MaxSpl comes from the
            // field matching the kind held when the edit was made.
            p.MaxSpl = (double)(p.Kind == DeviceKind.Speaker ? nSpkMax.Value : nBtMax.Value);
            // With no selection the stored kind is kept.
            if (cbKind.SelectedIndex >= 0) p.Kind = (DeviceKind)cbKind.SelectedIndex;
            p.RefDistance = (double)nRef.Value;
            p.ListenDistance = (double)nDist.Value;
            p.KnobLinked = cKnobLinked.Checked;
            p.KnobPos = (double)nKnobPos.Value;
            p.KnobMax = (double)nKnobMax.Value;
            // Only index 1 means stepped; index 0 or no selection gives a progressive knob.
            p.KnobLog = cbKnobType.SelectedIndex != 1;
            p.MeterPostVolume = cPost.Checked;

            // Les deux champs de niveau max partagent la meme valeur (casque ou enceinte) :
            // on repose le nombre pour que l'autre champ suive.
            loading = true;
            SetNum(nBtMax, p.MaxSpl); SetNum(nSpkMax, p.MaxSpl);
            loading = false;
            // The kind or the knob link may have just changed, so the visible sections are
            // recomputed.
            UpdateKindVisibility();
            st.Save();
            onChanged();
        }

        // --- lectures (appelees a chaque mesure)

        public void UpdateValues(Snapshot s) {
            // Runs on each measurement; the device is tracked even when the window is hidden so
            // the auto-activation box is correct when it is shown again.
            AudioState a = s.Audio;
            if (a.Ok) {
                // Identifie la sortie branchee pour l'association "activer automatiquement".
                if (a.DeviceId != curDeviceId || a.DeviceName != curDeviceName) {
                    curDeviceId = a.DeviceId; curDeviceName = a.DeviceName;
                    UpdateAutoBox();
                }
            }
            // No readout is refreshed while the window is hidden.
            if (!Visible) return;
            // histTick grows only while visible, so the totals are recomputed on visible ticks 20,
            // 40, 60 and so on.
            if (++histTick % 20 == 0) UpdateHistory();  // les totaux ne sont recalcules qu'une fois sur 20

            // This local variable hides the field; the readouts use the tracker carried by the
            // snapshot.
            DoseTracker dose = s.Dose;
            double lv = s.ExposureLevel;
            // When no sound is playing, the level shown is the last average heard, or the maximum
            // volume level if there is no average yet.
            string suffix = s.Playing ? "" : (s.HasAvg ? " (dernier niveau entendu)" : " (volume au maximum)");
            if (dose.LevelOver) {
                lLevelLeft.Text = "0 — temps dépassé, PAUSE obligatoire";
                lLevelLeft.ForeColor = Fmt.ColorFor(100);
            } else {
                // A remaining time of 24 hours or more is shown as no limit at this level; a NaN
                // level shows a dash.
                double lr = double.IsNaN(lv) ? 0 : dose.LevelRemainingHours(lv);
                lLevelLeft.Text = double.IsNaN(lv) ? "—" : (lr >= 24 ? string.Format("pas de limite à {0:0} dB{1}", lv, suffix)
                    : string.Format("{0} à {1:0} dB{2}", Fmt.Long(lr), lv, suffix));
                // The label turns to the warning colour once 80 % of the per-level limit is used.
                lLevelLeft.ForeColor = dose.Level >= 0.8 ? Fmt.ColorFor(90) : SystemColors.ControlText;
            }
            // Without a current level, the reference level is used to express the total allowed
            // time.
            lLevelUsed.Text = string.Format("{0:0} % de la limite  (à {1:0} dB : {2} au total)",
                dose.Level * 100, double.IsNaN(lv) ? dose.LevelRefDb : lv,
                Fmt.Long(dose.LimitHours(double.IsNaN(lv) ? dose.LevelRefDb : lv)));
            // Three cases: counter at zero, limit exceeded (continuous silence still needed, shown
            // differently while sound plays), or the silence needed to reset below the limit.
            if (dose.Level <= 0) lRest.Text = "compteur à zéro";
            else if (dose.LevelOver) lRest.Text = s.Playing
                    ? string.Format("{0} de silence continu à faire (la pause recommence tant que du son sort)", Fmt.Long(dose.RestNeededSec / 3600))
                    : string.Format("encore {0} de silence (sur {1}) avant la remise à zéro", Fmt.Long(dose.RestLeftHours), Fmt.Long(dose.RestNeededSec / 3600));
            else lRest.Text = string.Format("remise à zéro après {0} de silence continu", Fmt.Long(dose.RestNeededSec / 3600));
            lRest.ForeColor = dose.LevelOver ? Fmt.ColorFor(100) : SystemColors.ControlText;

            double d = dose.Dose;
            // Dose is a fraction where 1.0 is 100 %; the label turns to the warning colour at 0.8
            // and to the alarm colour at 1.0.
            lDose.Text = string.Format("{0:0} %  (100 % = {1:0} dBA pendant 40 h / semaine)", d * 100, dose.ReferenceDb);
            lDose.ForeColor = d >= 1 ? Fmt.ColorFor(100) : (d >= 0.8 ? Fmt.ColorFor(90) : SystemColors.ControlText);
            lListen.Text = Fmt.Duration(dose.ListenSeconds / 3600);

            // During a mandatory pause the row caption is rewritten through Tag, and it is
            // restored in the else branch.
            if (dose.Holding) {
                ((Label)lRecover.Tag).Text = "Pause obligatoire :";
                lRecover.Text = string.Format("encore {0} sans écoute", Fmt.Long(dose.PauseLeftHours))
                    + (s.Playing ? " (en attente : du son sort)" : "")
                    + "\nla dose reste bloquée tant que la pause n'est pas faite";
                lRecover.ForeColor = Fmt.ColorFor(100);
            } else {
                ((Label)lRecover.Tag).Text = "Marge retrouvée (en pause) :";
                lRecover.ForeColor = SystemColors.ControlText;
                DateTime? u100 = dose.WhenBelow(1.0), u50 = dose.WhenBelow(0.5);
                // A null result from WhenBelow(0.5) is shown as enough margin; the "under 100 %"
                // line is left out when WhenBelow(1.0) is null.
                if (u50 == null) lRecover.Text = "marge suffisante (dose sous 50 %)";
                else lRecover.Text = (u100 != null ? "sous 100 % " + Fmt.When(u100.Value) + "\n" : "")
                    + "sous 50 % " + Fmt.When(u50.Value);
            }

            lRemain.Text = dose.Holding ? "0 — pause obligatoire en cours"
                : (double.IsNaN(lv) ? "—" : string.Format("≈ {0} à {1:0} dB (au moins)", Fmt.Long(dose.RemainingHours(lv)), lv));

            // Without an output device the device rows show dashes; the dose and time rows above
            // were already refreshed.
            if (!a.Ok) {
                lDevice.Text = "aucun périphérique de sortie";
                lVolume.Text = lApps.Text = lMax.Text = lLive.Text = lAvg.Text = lExpo.Text = lElec.Text = "—";
                return;
            }

            lDevice.Text = a.DeviceName;
            lVolume.Text = string.Format("{0:0} %  ({1:0.0} dB)  {2}{3}", a.VolumeScalar * 100, a.VolumeDb,
                a.HardwareVolume ? "[volume matériel]" : "[volume logiciel]", a.Muted ? "  — MUET" : "");

            StringBuilder ab = new StringBuilder();
            foreach (AppInfo ap in s.Apps) {
                if (ab.Length > 0) ab.Append('\n');
                ab.AppendFormat("{0} : {1:0} %{2}", Fmt.Trunc(ap.Name, 28), ap.Volume * 100, ap.Playing ? "  ♪" : "");
                // Each app's maximum is the full-scale level plus its volume in dB, for example
                // 100 dB at volume 0.5 gives 100 − 6.0 ≈ 94 dB. Volumes at or below 0.0005 (about
                // −66 dB) are skipped, which also avoids the logarithm of zero.
                if (!s.Silent && ap.Volume > 0.0005f) ab.AppendFormat("  → max {0:0} dB", s.MaxSpl + 20.0 * Math.Log10(ap.Volume));
            }
            lApps.Text = ab.Length > 0 ? ab.ToString() : "aucune";

            if (s.Silent) {
                lMax.Text = "silence";
                lMax.ForeColor = SystemColors.ControlText;
                lLive.Text = lAvg.Text = lExpo.Text = "—";
            } else {
                // The loudest app's maximum is used when there is one; otherwise the device
                // maximum is used.
                double mx = s.LoudestApp != null ? s.MaxSplApp : s.MaxSpl;
                lMax.Text = s.LoudestApp != null
                    ? string.Format("{0:0.0} dB SPL  ({1} à {2:0} %)", mx, Fmt.Trunc(s.LoudestApp.Name, 20), s.LoudestApp.Volume * 100)
                    : string.Format("{0:0.0} dB SPL", mx);
                lMax.ForeColor = Fmt.ColorFor(mx);
                lLive.Text = s.Playing ? string.Format("{0:0.0} {1}", s.LiveSpl, s.Unit) : "pas de son";
                lAvg.Text = s.HasAvg ? string.Format("{0:0.0} {1}", s.AvgSpl, s.Unit) : "—";
                lExpo.Text = Fmt.Exposure(mx, dose);
            }

            Profile p = st.P;
            Label eLabel = (Label)lElec.Tag;
            if (p.Kind == DeviceKind.Jack) {
                eLabel.Text = "Électrique (0 dBFS) :";
                // Tension aux ecouteurs a pleine echelle, volume Windows compris.
                double volts = st.VoltsAtIem(st.SourceVrms) * Math.Pow(10, a.VolumeDb / 20.0);
                // Power P = V² / R in milliwatts; 0.1 V into 32 Ω gives 0.01 / 32 × 1000 ≈ 0.313
                // mW.
                double mw = volts * volts / st.Impedance * 1000.0;
                lElec.Text = s.Silent ? "—" : string.Format("{0:0.0} mV  /  {1:0.000} mW aux écouteurs", volts * 1000.0, mw);
            } else if (p.Kind == DeviceKind.Speaker) {
                eLabel.Text = "Corrections enceinte :";
                // Free-field correction of −20·log10(distance / reference), with both distances at
                // least 0.05 m; listening at 2 m with a 1 m reference gives −6.0 dB, and at 0.5 m
                // it gives +6.0 dB.
                double dcorr = -20.0 * Math.Log10(Math.Max(0.05, p.ListenDistance) / Math.Max(0.05, p.RefDistance));
                // The format prints an explicit sign and shows an exact zero as "0".
                lElec.Text = string.Format("distance {0:+0.0;-0.0;0} dB", dcorr)
                    + (p.KnobLinked ? "  ·  bouton suit Windows" : string.Format("  ·  bouton {0:0.0} dB", p.KnobDb()));
            } else {
                // For wireless devices the row shows the stored level at 100 % volume.
                eLabel.Text = "Sans fil :";
                lElec.Text = string.Format("{0:0.0} dB SPL à 100 % de volume", p.MaxSpl);
            }
        }
    }
}
