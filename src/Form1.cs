/*
 * Handles the main window's control events and passes each one on to a Form1 method named for that
 * control, such as the Fire, Show, Macro, Lock, System or Settings methods, usually with the same
 * sender and arguments. The interlock is set in two ways: mouse presses on its button toggle it,
 * and holding Ctrl while any of several controls has focus sets it. Both ways go through
 * ShowSetInterlock and read _isInterlockPressed. Clicking a tab may open the first-time wizard,
 * and the play-sounds checkbox saves its state to the ini settings through utils.
 */
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Windows.Forms;
using System.Timers;
using System.Xml.XPath;

using log4net;

using Microsoft.Win32;

using System.Media;
using GradientTabControl;


namespace BraleLio
{
    public partial class Form1 : Form
    {
        #region control buttons

        #region maindialogtabcontrol
        /// <summary>
        /// Each handler in this region is a one-line forwarder. Passing sender and e through
        /// unchanged lets the target method inspect the control that raised the event.
        /// </summary>
        private void btnCompareToScript_Click(object sender, EventArgs e)
        {
            FireCtrlCompareToScriptClick(sender, e);
        }
        private void btnScan_Click(object sender, EventArgs e)
        {
            FireCtrlScanClick(sender, e);
        }
       
        /// <summary>
        /// An owner-drawn TreeView raises DrawNode for each visible node, so the forwarded method
        /// must paint the node or set e.DrawDefault.
        /// </summary>
        private void viewCtrlModPin_DrawNode(object sender, DrawTreeNodeEventArgs e)
        {
            FireCtrlModPinDrawNode(sender, e);
        }

        /// <summary>
        /// TreeViewCancelEventArgs lets the forwarded method block the new selection by setting
        /// e.Cancel before AfterSelect fires.
        /// </summary>
        private void viewCtrlModPin_BeforeSelect(object sender, TreeViewCancelEventArgs e)
        {
            FireCtrlModPinBeforeSelect(sender, e);
        }

        private void viewCtrlModPin_AfterSelect(object sender, TreeViewEventArgs e)
        {
            FireCtrlModPinAfterSelect(sender, e);
        }

        private void btnNextPin_Click(object sender, EventArgs e)
        {
            ShowNextPinClick(sender, e);
        }

        private void btnNextModule_Click(object sender, EventArgs e)
        {
            ShowNextModuleClick(sender, e);
        }

        private void btnPrevModule_Click(object sender, EventArgs e)
        {
            ShowPrevModuleClick(sender, e);
        }
        private void btnPrevPin_Click(object sender, EventArgs e)
        {
            ShowPrevPinClick(sender, e);
        }
        
        private void btnFire_Click(object sender, EventArgs e)
        {
            ShowFireModPinClick(sender, e);
        }

        private void btnClearFiredList_Click(object sender, EventArgs e)
        {
            ShowClearFiredListClick(sender, e);
        }

        /// <summary>
        /// Only writes the event arguments to the console; a change of script selection starts no
        /// other action here.
        /// </summary>
        private void listViewScript_SelectedIndexChanged(object sender, EventArgs e)
        {
            System.Console.WriteLine("New line selected {0}", e);
        }

        private void listViewScript_DoubleClick(object sender, EventArgs e)
        {
            ShowScriptDoubleClick(sender, e);
        }

        private void btnHoldFire_Click(object sender, EventArgs e)
        {
            ShowHoldFireClick(sender, e);
        }

        private void btnInterlock_MouseDown(object sender, MouseEventArgs e)
        {
            // Toggles the interlock on each press: if it is pressed, it is released, otherwise it
            // is pressed. The return matters, because without it the release would be followed at
            // once by ShowSetInterlock(true).
            if (_isInterlockPressed)
            {
                ShowSetInterlock(false);
                return;
            }
            ShowSetInterlock(true);
        }

        /// <summary>
        /// Left empty, so releasing the mouse keeps whatever state MouseDown chose until the next
        /// press or Ctrl key event.
        /// </summary>
        private void btnInterlock_MouseUp(object sender, MouseEventArgs e)
        {
        }

        private void btnPlay_Click(object sender, EventArgs e)
        {
            ShowPlayClick(sender, e);
        }

        private void btnPause_Click(object sender, EventArgs e)
        {
            ShowPauseClick(sender, e);
        }

        private void btnSTOP_Click(object sender, EventArgs e)
        {
            ShowStopClick(sender, e);
        }

        private void listMacros_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            MacrosSelectedIndexChanged(sender, e);
        }




        /// <summary>
        /// Each lock button calls its own parameterless method, and sender and args are dropped.
        /// </summary>
        private void btnLock1_Click(object sender, EventArgs e)
        {
            Lock1Click();
        }
        private void btnLock2_Click(object sender, EventArgs e)
        {
            Lock2Click();
        }
        private void btnLock3_Click(object sender, EventArgs e)
        {
            Lock3Click();
        }
        private void btnLock4_Click(object sender, EventArgs e)
        {
            Lock4Click();
        }
        private void btnLock5_Click(object sender, EventArgs e)
        {
            Lock5Click();
        }
        private void btnLock6_Click(object sender, EventArgs e)
        {
            Lock6Click();
        }
        private void btnLock7_Click(object sender, EventArgs e)
        {
            Lock7Click();
        }
        private void btnLock8_Click(object sender, EventArgs e)
        {
            Lock8Click();
        }

        private void checkAllPOS_CheckedChanged(object sender, System.EventArgs e)
        {
            LockAllPOSCheckedChanged(sender, e);
        }

        /// <summary>
        /// ItemCheck fires before the checked state changes, so the forwarded method must read the
        /// pending value from e.NewValue.
        /// </summary>
        private void listboxPOSLocks_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            POSLocksItemChecked(sender, e);
        }

        private void listboxMODLocks_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            MODLocksItemChecked(sender, e);
        }


        /// <summary>
        /// Compares with == rather than testing a flag, so the interlock is set only when Ctrl
        /// alone is held: Ctrl+Shift gives Control|Shift and does not match. KeyDown repeats while
        /// a key is held, so this may call ShowSetInterlock(true) many times.
        /// </summary>
        private void btnInterlock_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (Control.ModifierKeys == Keys.Control)
            {
                ShowSetInterlock(true);
            }
        }

        /// <summary>
        /// Releases only when the Ctrl key itself comes up, checked through KeyCode, because
        /// ModifierKeys would no longer include Control at this point.
        /// </summary>
        private void btnInterlock_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode == Keys.ControlKey)
            {
                ShowSetInterlock(false);
            }
        }

        /// <summary>
        /// The same Ctrl press-and-release pair is repeated for Play, Stop, Pause, Hold Fire and
        /// the tab control, so holding Ctrl works whichever of them has focus.
        /// </summary>
        private void btnPlay_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (Control.ModifierKeys == Keys.Control)
            {
                ShowSetInterlock(true);
            }
        }

        private void btnPlay_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode == Keys.ControlKey)
            {
                ShowSetInterlock(false);
            }
        }

        private void btnSTOP_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (Control.ModifierKeys == Keys.Control)
            {
                ShowSetInterlock(true);
            }
        }

        private void btnSTOP_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode == Keys.ControlKey)
            {
                ShowSetInterlock(false);
            }
        }

        private void btnPause_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (Control.ModifierKeys == Keys.Control)
            {
                ShowSetInterlock(true);
            }
        }

        private void btnPause_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode == Keys.ControlKey)
            {
                ShowSetInterlock(false);
            }
        }

        /// <summary>
        /// The Hold Fire pair lists KeyUp before KeyDown. That order has no effect, because each is
        /// a separate event handler.
        /// </summary>
        private void btnHoldFire_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode == Keys.ControlKey)
            {
                ShowSetInterlock(false);
            }

        }

        private void btnHoldFire_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (Control.ModifierKeys == Keys.Control)
            {
                ShowSetInterlock(true);
            }
        }

        private void gradientTab1_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (Control.ModifierKeys == Keys.Control)
            {
                ShowSetInterlock(true);
            }
        }

        private void gradientTab1_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode == Keys.ControlKey)
            {
                ShowSetInterlock(false);
            }
        }



        /// <summary>
        /// The wizard opens only when three checks pass: the _isFirstTimeWiz setting is on, the
        /// static IsRunning flag says no wizard is already open, and ShouldRun(utils) accepts the
        /// chosen tab. InitComp is called before Show, and Show is modeless, so the main form stays
        /// usable.
        /// </summary>
        private void ShowFirstTimeWiz(int tab)
        {
            if (_isFirstTimeWiz)
            {
                if (!Form_FirstTimeWiz.IsRunning)
                {
                    Form_FirstTimeWiz wiz = new Form_FirstTimeWiz(this);
                    wiz.TabNumber = tab;
                    if (wiz.ShouldRun(utils))
                    {
                        wiz.InitComp();
                        wiz.Show();
                    }
                }
            }

        }

        private void gradientTab1_Click(object sender, EventArgs e)
        {
            // Treats the sender as the GradientTab and uses its selected index to tell the wizard
            // which tab's help to consider.
            var tabcontrol = sender as GradientTabControl.GradientTab;
            int tab = tabcontrol.SelectedIndex;
            ShowFirstTimeWiz(tab);

        }


        #endregion maindialogtabcontrol



        /// <summary>
        /// The next three handlers are empty and have no effect.
        /// </summary>
        private void labelProgress1_Click(object sender, EventArgs e)
        {

        }

        private void listMessages_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        private void textClock_TextChanged(object sender, EventArgs e)
        {

        }

        private void cboComPorts_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            SystemComPorts_SelectedIndexChanged(sender, e);
        }

        private void comboManualFireFC_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            ShowManualFireFC_SelectedIndexChanged(sender, e);
        }

        private void btnPlayMacro_Click(object sender, EventArgs e)
        {
            MacroPlay();
        }

        private void btnPauseMacro_Click(object sender, EventArgs e)
        {
            MacroPause();
        }

        private void btnStopMacro_Click(object sender, EventArgs e)
        {
            MacroStop();
        }

        private void btnScanComports_Click(object sender, EventArgs e)
        {
            ComPortsScanAndLoad();
        }

        /// <summary>
        /// Reads the chosen controller type and applies its port settings at once, with no separate
        /// confirm step.
        /// </summary>
        private void comboFCTypes_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateCOMPORTSettings(GetSelectedFCType());
        }

        private void chkFirstTime_CheckedChanged(object sender, EventArgs e)
        {
            SettingsSetFirstTimeCheckChanged(sender, e);
        }

        private void chkPlaySounds_CheckedChanged(object sender, EventArgs e)
        {
            // Updates the flag in memory and saves it to the ini as bool.ToString gives it ("True"
            // or "False"), so a later load can restore the choice.
            var isChecked = chkPlaySounds.Checked;
            _playSounds = isChecked;
            this.utils.IniUpdate(FDUtilities.IniKeys.PlaySounds, isChecked.ToString());
        }


        private void btnAbout_Click(object sender, EventArgs e)
        {
            // Modeless, so each click creates and shows another About window.
            AboutBox1 about = new AboutBox1();
            about.Show();
        }

        private void btnHelp_Click(object sender, EventArgs e)
        {
            string file = "file://" + Application.StartupPath + @"\Show Director Control.chm";
            Help.ShowHelp(this, file);
        }


        private void btnMidiSetup_Click(object sender, EventArgs e)
        {
            SettingsMidiSetupClick(sender, e);
        }

        private void btnMapMidi_Click(object sender, EventArgs e)
        {
            MacroMapMidi();
        }

        private void btnMapMidiLock_Click(object sender, EventArgs e)
        {
            LockMapMidi();
        }

        private void radioPosLock_CheckedChanged(object sender, EventArgs e)
        {
           // LocksRadioChanged gets 0 for the position-lock radio and 1 for the module-lock radio.
           // When the two radios share a group, switching between them raises CheckedChanged on
           // both, so it runs twice.
           LocksRadioChanged(0, sender, e);
        }

        private void radioModuleLock_CheckedChanged(object sender, EventArgs e)
        {
            LocksRadioChanged(1, sender, e);
        }

        /// <summary>
        /// The serial-port combos below each forward to their own System method, so every setting
        /// is handled on its own.
        /// </summary>
        private void btnCreateDMXDevice_Click(object sender, EventArgs e)
        {
            SystemCreateDMXDevice();
        }

        private void cboBaudRate_SelectedIndexChanged(object sender, EventArgs e)
        {
            SystemBaudRateSelectedIndexChanged(sender, e);
        }

        private void cboDataBits_SelectedIndexChanged(object sender, EventArgs e)
        {
            SystemDataBitsSelectedIndexChanged(sender, e);
        }

        private void cboStopBits_SelectedIndexChanged(object sender, EventArgs e)
        {
            SystemStopBitsSelectedIndexChanged(sender, e);
        }

        private void cboParity_SelectedIndexChanged(object sender, EventArgs e)
        {
            SystemParitySelectedIndexChanged(sender, e);
        }

        private void cboHandshake_SelectedIndexChanged(object sender, EventArgs e)
        {
            SystemHandshakeSelectedIndexChanged(sender, e);
        }


        #endregion control buttons

        #region copy dialogmember code from .Designer.cs file

        /// <summary>
        /// Disposes the designer's components container only when disposing is true, not from a
        /// finalizer, and then lets Form.Dispose release the child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion copy dialogmember code from .Designer.cs file

    }
}
