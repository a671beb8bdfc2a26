using System;
using System.ComponentModel.Design;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Media;
using System.Collections.Generic;
using Multimedia.Midi;
using Microsoft.Win32;
using System.Xml.Serialization;

namespace BraleLio
{
	public partial class Form1 : Form
	{
  public enum PLAYBACK_MODE 
  {
   PLAYBACK_MANUAL,
   PLAYBACK_AUTO,
   PLAYBACK_SDSYNC,
  };

  /// <summary>
  /// Refreshes the child lines under a top-level system node: slot 0 is port/type, slot 1 is the
  /// connection test result. A null controller entry clears the children instead.
  /// </summary>
  void UpdateSystemViewNodeInfo(string name)
  {
   foreach (TreeNode t in systemFCView.Nodes) // system view's field controllers
   {
    if (t.Text == name && FCNames.ContainsKey(name))
    {
     if (FCNames[name] != null)
     {
      // Children are created lazily and then reused by index, so slot 0 must exist before slot 1
      // is added.
      if (t.Nodes.Count == 0)
      {
       t.Nodes.Add("COMPORT");
      }
      if (FCNames[name].isComPortOpen())
      {
						t.Nodes[0].Text = FCNames[name].GetComPort() + " : " + utils.FieldControllerDesc[FCNames[name].GetFCType()].Tag;
      }
      else
      {
       t.Nodes[0].Text = rmGetString("STR_NoComs");
      }
      if (t.Nodes.Count == 1)
      {
       t.Nodes.Add("COMPORTSTATUS");
      }
      t.Nodes[1].Text = FCNames[name].TestConnection() == ComPortStatus.COM_OK ? "Comport OK" : "COMPORT NOT WORKING!";
      t.Expand();
     }
     else
     {
      t.Nodes.Clear();
     }
     SetViewNodeColor(name);
    }
   }
  }
  /// <summary>
  /// Colour priority: failed connection test, then armed (red), then script loaded (green), then
  /// port open (green text), else default.
  /// </summary>
  void SetViewNodeColor(string name)
  {
   if (FCNames.ContainsKey(name) && FCNames[name] != null)
   {
    // A nonzero TestConnection result overrides every other state, so an armed controller that
    // stops answering shows plain.
    if (FCNames[name].TestConnection() != ComPortStatus.COM_OK)
    {
     SetViewNodeForeColor(name, Color.Black);
     SetViewNodeBackColor(name, systemFCView.BackColor);
    }
    else
    {
     if (FCNames[name].isARMED())
     {
      SetViewNodeForeColor(name, Color.White);
      SetViewNodeBackColor(name, Color.Red);
     }
     else if (FCNames[name].isScriptFileLoaded())
     {
      SetViewNodeForeColor(name, Color.White);
      SetViewNodeBackColor(name, Color.Green);
     }
     else if (FCNames[name].isComPortOpen())
     {
      SetViewNodeForeColor(name, Color.Green);
      SetViewNodeBackColor(name, systemFCView.BackColor);
     }
     else 
     {
      SetViewNodeForeColor(name, Color.Black);
      SetViewNodeBackColor(name, systemFCView.BackColor);
     }
    }
   }
   else
   {
    SetViewNodeForeColor(name, Color.Black);
    SetViewNodeBackColor(name, systemFCView.BackColor);
   }
  }
  /// <summary>
  /// Applies to every matching top-level node in both tree views, so the two views stay in step.
  /// </summary>
  void SetViewNodeForeColor(string name, Color c)
  {
   foreach (TreeNode t in systemFCView.Nodes)
   {
    if (t.Text == name) t.ForeColor = c;
   }
   foreach (TreeNode t in viewCtrlModPin.Nodes)
   {
    if (t.Text == name) t.ForeColor = c;
   }
  }
  void SetViewNodeBackColor(string name, Color c)
  {
   foreach (TreeNode t in systemFCView.Nodes)
   {
    if (t.Text == name) t.BackColor = c;
   }
   foreach (TreeNode t in viewCtrlModPin.Nodes)
   {
    if (t.Text == name) t.BackColor = c;
   }
  }

  // For showing which field controller has been selected, and to see if it's connected to the software yet
  private void SystemViewDrawNode(object sender, DrawTreeNodeEventArgs e)
  {
   // show the background highlight color box
   SolidBrush treeBrush = new SolidBrush(e.Node.BackColor);
   e.Graphics.FillRectangle(treeBrush, e.Bounds);
   treeBrush.Dispose();

   //show the selection box
   if (e.Node.IsSelected)
   {
    int penWidth = 4;
    Pen rectanglePen = new Pen(Color.Gold, penWidth);
    // The rectangle is inset by half the pen width on each side because the pen draws centred on
    // the outline; without it the border would be clipped at the node bounds.
    Rectangle rectangleBorder = new Rectangle(e.Bounds.X + penWidth/2, e.Bounds.Y + penWidth/2, e.Bounds.Width - penWidth, e.Bounds.Height - penWidth);
    e.Graphics.DrawRectangle(rectanglePen, rectangleBorder);
    rectanglePen.Dispose();
   }

   // have to use TextRenderer because DrawTreeNodeEventArgs.Graphics.DrawString() doesn't work well with many fonts.
   TextRenderer.DrawText(e.Graphics, e.Node.Text, e.Node.TreeView.Font, e.Node.Bounds, e.Node.ForeColor);
  }
  private void SystemViewBeforeSelect(object sender, TreeViewCancelEventArgs e)
  {
   // user selected a name in the system view, update to pull that name up in the ControlView page
   string name = e.Node.FullPath;
   // FullPath of a child node contains the tree separator, so only top-level nodes, whose path is
   // the bare controller name, can be selected.
   if (name.Contains("\\")) // only allow the top level nodes to be allowed, make sure that the top level node is always correct, and don't allow them to select secondard information
   {
    e.Cancel = true;
   }
  }
  private void SystemViewAfterSelect(object sender, TreeViewEventArgs e)
  {
   // user selected a name in the system view, update to pull that name up in the ControlView page
   string name = e.Node.FullPath;
   if (!name.Contains("\\"))
   {
    _selectedSystemFC = name;
    comboFCNames.SelectedIndex = comboFCNames.FindStringExact(name);
    UpdateUIToSelectedFC();
   }
  }
  private void SystemViewKeyDown(object sender, KeyEventArgs e)
  {
   // The worker thread is closed before the entry is removed, so no thread keeps running for a
   // controller the UI no longer lists.
   if (e.KeyCode == Keys.Delete)
   {
    e.Handled = true;
    TreeView tv = (TreeView) sender;
    TreeNode t = tv.SelectedNode;
    string name = t == null ? null : t.FullPath;

    if (name != null && FCNames.ContainsKey(name))
    {
     if (FCNames[name] != null)
     {
      FCNames[name].CloseWorkThread();
     }

     RemoveCtrlModPin(name);
     RemoveFCView(name);

     FCScanStatus.Remove(name);
     FCNames.Remove(name);
     // The combo box is rebound to a new BindingSource so it drops the removed name.
     comboFCNames.DataSource = new BindingSource(FCNames, null);

     _selectedSystemFC = null;
     if (_selectedCtrlFC == name)
     {
      _selectedCtrlFC = null;
      EnableFireControlButtons();
     }
     UpdateUIToSelectedFC();
    }
   }
  }
  private void RemoveFCView(string name)
  {
   foreach (TreeNode t in systemFCView.Nodes)
   {
    if (t.Text == name)
    {
     t.Remove();
     return; // found it
    }
   }
  }
  void UpdateUIToSelectedFC()
  {
   // update the settings box
   if (SelectedSystemFC == null)
   {
    comboFCTypes.Enabled = true;
   }
   else
   {
    // The type cannot change while the port is open, so the selector is locked.
    if (SelectedSystemFC.isComPortOpen())
    {// freeze the settings box to prevent ComPort blowing up
     comboFCTypes.Enabled = false;
    }
    else
    { // unfreeze the settings box
     comboFCTypes.Enabled = true;
    }
   }

   EnableOpenComButton();

  }
  /*************************************
   * UI Elements used to display strings - replaces cEmit classes
   * **********************************/
  public string rmGetString(string rmKey)
  {
   // make sure strings are getting set on the Forms thread, not on the worker thread
   string RMString = null;
   this.Invoke(new MethodInvoker(delegate() // anonymous delegate
   {
    try
    {
     RMString = RM.GetString(rmKey);
    }
    catch
    {
     RMString = "MISSING RM STR";
    }
   }));
   return RMString;
  }

  public void uiSetLabelColors(Label label, Color? fore = null, Color? back = null)
  {
   this.Invoke(new MethodInvoker(delegate()
   {
    label.ForeColor = fore.HasValue ? fore.Value : lblForeColor;
    label.BackColor = back.HasValue ? back.Value : lblBackColor;
   }));
  }
  
  public void uiStatus1(string sDisplayString, Color? fore = null, Color? back = null)
  {
   this.Invoke(new MethodInvoker(delegate()
   {
    labelStatus1.Text = sDisplayString;
    status1ForeColor = fore.HasValue ? fore.Value : lblForeColor;
    status1BackColor = back.HasValue ? back.Value : lblBackColor;
    uiSetLabelColors(labelStatus1, status1ForeColor, status1BackColor);
   }));
  }
  public void uiStatus2(string sDisplayString, Color? fore = null, Color? back = null)
  {
   this.Invoke(new MethodInvoker(delegate()
   {
    labelStatus2.Text = sDisplayString;
    uiSetLabelColors(labelStatus2, fore, back);
   }));
  }
  public void uiStatus3(string sDisplayString, Color? fore = null, Color? back = null)
  {
   this.Invoke(new MethodInvoker(delegate()
   {
    labelStatus3.Text = sDisplayString;
    uiSetLabelColors(labelStatus3, fore, back);
   }));
  }
  /// <summary>
  /// Collects the fired indexes of all non-null controllers on the UI thread. The result may hold
  /// duplicates across controllers, and it is empty when nothing has fired.
  /// </summary>
  public List<int> GetFCFiredIndexes()
  {
   List<int> copyFired = new List<int>();
   this.Invoke(new MethodInvoker(delegate()
   {
    foreach (IFieldController fc in FCNames.Values)
    {
     int[] fciFired;
     if (null != fc)
     {
      fciFired = fc.GetFiredIndexes();
      if (null != fciFired && 0 < fciFired.Length)
      {
       copyFired.AddRange(fciFired);
      }
     }
    }
   }));
   return copyFired;
  }
  /// <summary>
  /// Marks the status line red and the System tab yellow, then redraws every controller's nodes so
  /// each shows its current connection state.
  /// </summary>
  public void uiComProblem(string sDisplayString)
  {
   this.Invoke(new MethodInvoker(delegate()
   {
    // This is the message that comes out when ComPort crashes
    labelStatus3.Text = sDisplayString;
    labelStatus3.BackColor = Color.Red;
    labelStatus3.ForeColor = Color.White;

    SetTabColor(tabSystem, Color.Yellow);

    foreach (IFieldController fc in FCNames.Values)
    {
     if (null != fc)
     {
      UpdateSystemViewNodeInfo(fc.GetName());
      UpdateFireControlViewNodeInfo(fc.GetName());
     }
    }
   }));
  }
  public void uiProgressLabel(string sDisplayString, Color? fore = null, Color? back = null)
  {
   this.Invoke(new MethodInvoker(delegate()
   {
    labelProgress1.Text = sDisplayString;
    uiSetLabelColors(labelProgress1, fore, back);
   }));
  }
  public void uiListClear()
  {
   this.Invoke(new MethodInvoker(delegate()
   {
    listMessages.Items.Clear();
   }));
  }
  public void uiListAddLine(string sLine)
  {
   this.Invoke(new MethodInvoker(delegate()
   {
    listMessages.Items.Add(sLine);
    // Keeps the newest line scrolled into view.
    listMessages.TopIndex = listMessages.Items.Count - 1;
   }));
  }
  public void uiSetProgressBarMax(int full)
  {
   this.Invoke(new MethodInvoker(delegate()
   {
    // A maximum of zero hides the bar instead of showing an empty one.
    if (0 == full)
    {
     progressBar1.Visible = false;
    }
    else
    {
     progressBar1.Visible = true;
    }
    // Value is reset before Maximum is lowered so Value never ends up above Maximum.
    progressBar1.Value = 0;
    progressBar1.Maximum = full;
   }));
  }
  public void uiSetProgressBarIncrement(int inc)
  {
   this.Invoke(new MethodInvoker(delegate()
   {
    progressBar1.Increment(inc);
   }));
  }

  // data mode
  public void uiComProblems(Exception e)
  {
   this.Invoke(new MethodInvoker(delegate()
   {
    ComPortErrors();
   }));
  }

  /// <summary>
  /// Unlike the other ui methods this does not Invoke, so it must be called on the UI thread.
  /// </summary>
  public void uiSetFireMode(PLAYBACK_MODE mode)
  {
   switch (mode)
   {
    case PLAYBACK_MODE.PLAYBACK_MANUAL:
     textFiringMode.Text = RM.GetString("STR_ManualFire");
     break;
    case PLAYBACK_MODE.PLAYBACK_AUTO:
     textFiringMode.Text = RM.GetString("STR_AutoFire");
     break;
    case PLAYBACK_MODE.PLAYBACK_SDSYNC:
     textFiringMode.Text = RM.GetString("STR_SDSync");
     break;
    default:
     textFiringMode.Text = "";
     break;
   }
  }

  public void uiMacroFiredCue(int firedIndex)
  {
   this.Invoke(new MethodInvoker(delegate()
   {
    // don't do this if the macro is out of bounds, or if we didn't fire it.
    if (0 <= firedIndex)
    {
     // firedIndexes is locked because other threads also read it. AddUnique keeps one entry per
     // cue.
     lock (firedIndexes)
     {
      // this could be a DMX device firing and not being on the active screen
      firedIndexes.AddUnique(firedIndex); // we'll use this to tell us when to update the play count 
     }
     // this is handy for autostarting manual fire
     lastFiredMacroIndex = firedIndex;
    }
   }));
  }
  /*************************************
   * Other UI Utilities
   * **********************************/
  public void uiSetClock(TextBox text, long ms)
  {
   // set a clock on the UI for scripts and stuff
   try
   {
    // A value the clock formatter cannot convert leaves the previous text unchanged.
    text.Text = ScriptFile.GetClockFromMS(ms);
   }
   catch
   {
    //ignored
   }
  }
  public void uiPlaying()
  {
   beginPlaying();
  }
  public void uiPausing()
  {
   beginPausing();
  }
  public void uiStopping()
  {
   beginStopping();
  }
  public void uiEnableGradientButton(Button btn, bool enable, string text = "", ButtonColors color = ButtonColors.Gold)
  {
   EnableGradientButton(btn, enable, text, color);
  }
 }
}
