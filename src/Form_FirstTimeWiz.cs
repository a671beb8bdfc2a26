/*
 * Shows a help window for one tab, and stores whether it should appear again as a "True"/"False"
 * value in the ini settings. The caller sets TabNumber, calls ShouldRun to read that tab's flag
 * and keep the utilities object, then calls InitComp. The constructor does not build the controls,
 * so InitComp must run before the form is shown. On load, the label text is chosen by TabNumber;
 * ticking the checkbox writes that tab's flag back; closing clears the shared IsRunning flag.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BraleLio
{
 public partial class Form_FirstTimeWiz : Form
 {
  private FDUtilities _utils = null;
  private Form _parent;

  public int TabNumber = 0;
  public Form_FirstTimeWiz(Form parent)
  {
   _parent = parent;
  }

  /// <summary>
  /// Static, so it is shared by every instance: InitComp sets it and Closing clears it, which keeps
  /// a second wizard from passing ShouldRun while one is open.
  /// </summary>
  public static bool IsRunning = false;
  public bool ShouldRun(FDUtilities utils)
  {
   if(IsRunning) // these are modeless windows so we don't want to compete with the settings box for user attention
   { return false; }

   _utils = utils;

   // Stays false for a TabNumber outside 0 to 5, and for any stored value other than exactly
   // "True".
   bool run = false;

   switch (TabNumber)
   {
    case 0:
     run = utils.IniGetValue(FDUtilities.IniKeys.FirstTimeSettings) == "True" ? true : false;
     break;
    case 1:  // System
     run = utils.IniGetValue(FDUtilities.IniKeys.FirstTimeSystem) == "True" ? true : false;
     break;
    case 2:  // Fire Control
     run = utils.IniGetValue(FDUtilities.IniKeys.FirstTimeFireControl) == "True" ? true : false;
     break;
    case 3:  // Show
     run = utils.IniGetValue(FDUtilities.IniKeys.FirstTimeShow) == "True" ? true : false;
     break;
    case 4:  // Macros
     run = utils.IniGetValue(FDUtilities.IniKeys.FirstTimeMacros) == "True" ? true : false;
     break;
    case 5:  // Lockouts
     run = utils.IniGetValue(FDUtilities.IniKeys.FirstTimeLockouts) == "True" ? true : false;
     break;
   }

   return run;
  }

  private void Form_FirstTimeWiz_Closing(object sender, EventArgs e)
  {
			IsRunning = false;
  }

  public void InitComp()
  {
			IsRunning = true;
   InitializeComponent();
  }

  private void Form_FirstTimeWiz_Load(object sender, EventArgs e)
  {
   switch (TabNumber)
   {
    case 0:
     labelWhichTab.Text = "This is the first time wiz for tab Settings";
     break;
    case 1:
     labelWhichTab.Text = "This is the first time wiz for tab System";
     break;
    case 2:
     labelWhichTab.Text = "This is the first time wiz for tab Fire Control";
     break;
    case 3:
     labelWhichTab.Text = "This is the first time wiz for tab Show";
     break;
    case 4:
     labelWhichTab.Text = "This is the first time wiz for tab Macros";
     break;
    case 5:
     labelWhichTab.Text = "This is the first time wiz for tab Lockouts";
     break;
   }

   this.TopMost = true;
			// Places the window 200 pixels right of and below the parent's top-left corner, so a
			// parent at (100, 50) gives (300, 250).
			this.Location = new System.Drawing.Point(_parent.Left + 200, _parent.Top + 200);
  }

  private void chkDontShowAgain_CheckedChanged(object sender, EventArgs e)
  {
   // _utils is set only by ShouldRun, so without that call the checkbox writes nothing.
   if(_utils == null) { return; }
   bool isChecked = this.chkDontShowAgain.Checked;

   switch (TabNumber)
   {
    case 0:
     // Checked stores "False", so ShouldRun returns false for this tab next time.
     _utils.IniUpdate(FDUtilities.IniKeys.FirstTimeSettings, isChecked ? "False" : "True");
     break;
    case 1:  // System
     _utils.IniUpdate(FDUtilities.IniKeys.FirstTimeSystem, isChecked ? "False" : "True");
     break;
    case 2:  // Fire Control
     _utils.IniUpdate(FDUtilities.IniKeys.FirstTimeFireControl, isChecked ? "False" : "True");
     break;
    case 3:  // Show
     _utils.IniUpdate(FDUtilities.IniKeys.FirstTimeShow, isChecked ? "False" : "True");
     break;
    case 4:  // Macros
     _utils.IniUpdate(FDUtilities.IniKeys.FirstTimeMacros, isChecked ? "False" : "True");
     break;
    case 5:  // Lockouts
     _utils.IniUpdate(FDUtilities.IniKeys.FirstTimeLockouts, isChecked ? "False" : "True");
     break;
   }

  }

  private void btnDone_Click(object sender, EventArgs e)
  {
   this.Close();
  }
 }
}
