/*
 * Builds a fixed-size dialog in code that shows the product name, version and description read
 * from the executing assembly's attributes, with an OK button that closes it.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace BraleLio
{
    /// <summary>
    /// Shows the program's name, version and description from the assembly attributes; Program
    /// shows it as the splash screen and the About button as the about box.
    /// </summary>
    public class AboutBox1 : Form
    {
        public AboutBox1()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Both the product and the description attributes must be present on the assembly for
            // these two lines to yield their text.
            string product = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute))).Product;
            string description = ((AssemblyDescriptionAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyDescriptionAttribute))).Description;

            Label labelInfo = new Label();
            labelInfo.Dock = DockStyle.Fill;
            labelInfo.TextAlign = ContentAlignment.MiddleCenter;
            labelInfo.Text = product + "\nVersion " + assembly.GetName().Version + "\n\n" + description;

            Button btnOK = new Button();
            btnOK.Dock = DockStyle.Bottom;
            btnOK.Text = "OK";
            btnOK.Click += new EventHandler(btnOK_Click);

            // The fill label is added before the bottom-docked button, so docking places the
            // button first and the label takes the rest of the client area.
            this.Controls.Add(labelInfo);
            this.Controls.Add(btnOK);
            // Enter presses OK.
            this.AcceptButton = btnOK;
            this.ClientSize = new Size(360, 160);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "About " + product;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
