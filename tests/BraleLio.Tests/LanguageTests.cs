/*
 * Switches the main window's language through its combo box. The test checks that a tab caption
 * and a resource string change to German and back, while the lock button keeps the label the
 * script gave it. The ini is set to English with the wizard off before the window is built, so it
 * opens in English without the first-run wizard.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using log4net;
using Xunit;

namespace BraleLio.Tests
{
    [Collection("UI")]
    public class LanguageTests
    {
        static readonly ILog log = LogManager.GetLogger(typeof(LanguageTests));

        [Fact]
        public void GermanRelabelsTheWindowAndEnglishReturns()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            FDUtilities utils = new FDUtilities(log);
            utils.IniUpdate(FDUtilities.IniKeys.Language, "English");
            utils.IniUpdate(FDUtilities.IniKeys.FirstTimeWiz, "False");
            using (Form1 form = new Form1(log) { tbiFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "form1.tbi") })
            {
                form.Show();
                Application.DoEvents();
                ComboBox languages = (ComboBox)form.Controls.Find("comboLanguages", true).Single();
                Control settings = form.Controls.Find("tabSetting", true).Single();

                // Only the text is set. The captions are expected to change on the spot, with no
                // other call in between.
                languages.Text = "German";
                Assert.Equal("Einstellungen", settings.Text);
                Assert.Equal("Bereit", form.rmGetString("STR_Ready"));
                Assert.Equal("Front", form.Controls.Find("btnLock1", true).Single().Text);     // the script's lock label

                languages.Text = "English";
                Assert.Equal("Settings", settings.Text);
                Assert.Equal("Ready", form.rmGetString("STR_Ready"));
                form.Close();
            }
        }
    }
}
