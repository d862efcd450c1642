/*
 * Dialog for typing, activating or removing a licence key. It holds a single-column layout with a
 * status label, the key box and a row of buttons. Each button handler calls the shared Licence on
 * the UI thread, disables the controls while the network call runs, then rereads State and Details
 * through RefreshView. With required set, closing the dialog means quitting: its close button
 * returns Cancel, and only a successful activation returns OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanleNia
{
    internal class LicenceForm : Form
    {
        private readonly Licence lic;
        private readonly bool required;
        private readonly Label lStatus;
        private readonly TextBox tKey;
        private readonly Button bActivate, bClose, bRemove;

        public LicenceForm(Licence lic, bool required)
        {
            this.lic = lic; this.required = required;
            Text = "Auridose — licence";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(14);
            Font = SystemFonts.MessageBoxFont;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            TableLayoutPanel layout = new TableLayoutPanel();
            layout.AutoSize = true; layout.ColumnCount = 1;
            Controls.Add(layout);

            lStatus = new Label();
            // A width cap with zero height lets the status text wrap at 460 pixels and grow
            // downward.
            lStatus.AutoSize = true; lStatus.MaximumSize = new Size(460, 0);
            lStatus.Margin = new Padding(0, 0, 0, 12);
            layout.Controls.Add(lStatus);

            Label lk = new Label(); lk.Text = "Clé de licence :"; lk.AutoSize = true;
            layout.Controls.Add(lk);
            tKey = new TextBox(); tKey.Width = 460;
            // Upper-casing matches how Activate normalises keys.
            tKey.CharacterCasing = CharacterCasing.Upper;
            tKey.Font = new Font(FontFamily.GenericMonospace, Font.Size + 1);
            // When licensed, the box starts empty and Details shows only the key's last
            // characters. Otherwise it is prefilled with the stored key.
            tKey.Text = lic.State == LicenceState.Licensed ? "" : lic.Key;
            layout.Controls.Add(tKey);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            // Right-to-left flow puts the first added button, bClose, at the far right.
            buttons.AutoSize = true; buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.Dock = DockStyle.Fill;
            buttons.Margin = new Padding(0, 12, 0, 0);

            bClose = new Button(); bClose.AutoSize = true;
            bClose.Text = required ? "Quitter Auridose" : "Fermer";
            bClose.Click += delegate { DialogResult = required ? DialogResult.Cancel : DialogResult.OK; Close(); };
            bActivate = new Button(); bActivate.AutoSize = true; bActivate.Text = "Activer";
            bActivate.Click += delegate { DoActivate(); };
            bRemove = new Button(); bRemove.AutoSize = true; bRemove.Text = "Retirer la clé de ce PC";
            bRemove.Click += delegate { DoRemove(); };

            buttons.Controls.Add(bClose);
            buttons.Controls.Add(bActivate);
            buttons.Controls.Add(bRemove);
            layout.Controls.Add(buttons);

            // Enter clicks Activer and Escape clicks the close button, which sets the same
            // DialogResult as a mouse click.
            AcceptButton = bActivate; CancelButton = bClose;
            RefreshView();
        }

        private void RefreshView()
        {
            lStatus.Text = lic.Details;
            lStatus.ForeColor = lic.State == LicenceState.Blocked ? Color.FromArgb(198, 40, 40) : SystemColors.ControlText;
            // Removal is offered only while licensed.
            bRemove.Visible = lic.State == LicenceState.Licensed;
        }

        private void Busy(bool on)
        {
            UseWaitCursor = on;
            bActivate.Enabled = bClose.Enabled = bRemove.Enabled = tKey.Enabled = !on;
            // DoEvents repaints the disabled controls and the wait cursor before the blocking
            // call, which runs on the UI thread.
            Application.DoEvents();
        }
        private void DoActivate()
        {
            string key = tKey.Text.Trim();
            Busy(true);
            bool ok;
            if (key.Length == 0)
            {
                // No key typed: simply ask again (e.g. "retry" after coming back online).
                lic.Refresh();
                // With no key typed, any state other than Blocked counts as success, including a
                // trial or an offline lease.
                ok = lic.State != LicenceState.Blocked;
            }
            else ok = lic.Activate(key);
            Busy(false);
            RefreshView();
            if (ok)
            {
                MessageBox.Show(this, lic.Details, "Auridose", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK; Close();
            }
            else if (key.Length > 0)
            {
                // After a failed Activate, the restored state's Details may not mention the
                // failure, so the stored message is shown explicitly in red.
                lStatus.Text = lic.Message;
                lStatus.ForeColor = Color.FromArgb(198, 40, 40);
            }
        }
        private void DoRemove()
        {
            if (MessageBox.Show(this,
                    "Retirer la clé de ce PC ?\n\nLa place sera libérée pour un autre poste. Sans clé, Auridose repassera en essai (s'il en reste) ou demandera une licence.",
                    "Auridose", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Busy(true); lic.RemoveKey(); Busy(false);
            RefreshView();
            // Clears the box so the removed key is not offered again.
            tKey.Text = "";
        }
    }
}
