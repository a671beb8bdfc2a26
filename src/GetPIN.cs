/*
 * Builds a small modal dialog in code with a masked text box and OK and Cancel buttons. OK
 * compares the typed text with the PIN given to the constructor and sets DialogResult, which
 * closes the dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BraleLio
{
    /// <summary>
    /// Asks for the FIRE PIN before arming; ShowDialog returns OK only when the PIN typed equals
    /// the one given.
    /// </summary>
    public class GetPIN : Form
    {
        private string firePIN;
        private TextBox textPIN;

        public GetPIN(Form1 parent, string pin)
        {
            this.firePIN = pin;

            Label labelPIN = new Label();
            labelPIN.AutoSize = true;
            labelPIN.Location = new Point(12, 12);
            labelPIN.Text = "Enter the FIRE PIN:";

            textPIN = new TextBox();
            textPIN.Location = new Point(12, 35);
            textPIN.Size = new Size(200, 20);
            // UseSystemPasswordChar masks the typed characters with the system's password
            // character.
            textPIN.UseSystemPasswordChar = true;

            Button btnOK = new Button();
            btnOK.Location = new Point(56, 70);
            btnOK.Text = "OK";
            btnOK.Click += new EventHandler(btnOK_Click);

            Button btnCancel = new Button();
            // A button with a DialogResult closes the modal dialog by itself, so Cancel and Escape
            // (through CancelButton) need no handler.
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new Point(137, 70);
            btnCancel.Text = "Cancel";

            this.Controls.Add(labelPIN);
            this.Controls.Add(textPIN);
            this.Controls.Add(btnOK);
            this.Controls.Add(btnCancel);
            this.AcceptButton = btnOK;
            this.CancelButton = btnCancel;
            this.ClientSize = new Size(224, 105);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            // Owner lets CenterParent place the dialog over the main window.
            this.Owner = parent;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "FIRE PIN";
        }

        /// <summary>
        /// The comparison is exact and case-sensitive, so the text must match the stored PIN
        /// character for character.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            // A wrong PIN closes the dialog as Cancel, so the caller does not arm.
            this.DialogResult = (textPIN.Text == firePIN) ? DialogResult.OK : DialogResult.Cancel;
        }
    }
}
