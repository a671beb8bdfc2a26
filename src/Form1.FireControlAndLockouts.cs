/*
 * Drives three tabs of the form: fire control, lockouts and macro playback. The fire-control code
 * reads each field controller's state (port open, script loaded, powered, armed) to enable its
 * buttons, and runs arming, scanning, script download and power-up for the selected controller,
 * then rebuilds that controller's status node in the tree view. The lockout code turns position,
 * module and preset-button locks into calls to every controller and into the isLocked flag of
 * matching script rows; a cleared lock leaves a row locked while any other active lock still
 * covers it. A 100 ms UI timer advances the macro state machine and fires each cue whose time has
 * come.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Drawing;
using Multimedia.Midi;
using FontStyle = System.Drawing.FontStyle;
using ButtonState = System.Windows.Forms.ButtonState;

namespace BraleLio
{
    public partial class Form1
    {
        #region FIREDOWNLOAD

        private void InitFireControlTab()
        {
            // Only STOP starts enabled; the other buttons stay disabled until
            // EnableFireControlButtons sees a selected controller that supports them.
            EnableGradientButton(btnScan, false, "", ButtonColors.Gold);
            EnableGradientButton(btnCompareToScript, false, "", ButtonColors.Gold);
            EnableGradientButton(btnDownload, false, "", ButtonColors.Gold);
            EnableGradientButton(btnPowerUp, false, "", ButtonColors.Gold);
            EnableGradientButton(btnEnableFire, false, "", ButtonColors.Gold);
            EnableGradientButton(btnSTOP, true, "", ButtonColors.Red);
        }

        public void CloseFireControlTab()
        {
            Log.Info("Closing Fire Control Tab");
        }

        private void EnableFireControlTab()
        {
            // EnableFiring(false) leaves the selected controller disarmed with joining allowed,
            // and refreshes the other tabs' controls along with these buttons.
            EnableFireControlButtons();
            EnableFiring(false);
        }

        /// <summary>
        /// Works out each button's state from the selected controller's live flags. Scan, download
        /// and power-up need an open port, no arming and support for that feature; compare also
        /// needs a loaded script. For example, with the port open, a script loaded, the controller
        /// unarmed and scan supported, both Scan and Compare are enabled. With no controller
        /// selected, every button here is disabled, including the arm button.
        /// </summary>
        private void EnableFireControlButtons()
        {
            bool haveScript = false;
            bool armed = false;
            bool comportopen = false;
            if (SelectedFireControlFC != null)
            {
                haveScript = SelectedFireControlFC.isScriptFileLoaded();
                armed = SelectedFireControlFC.isARMED();
                comportopen = SelectedFireControlFC.isComPortOpen();
                EnableGradientButton(btnScan, comportopen && !armed && SelectedFireControlFC.doesSupportScanModules(), "", ButtonColors.Gold);
                EnableGradientButton(btnCompareToScript, comportopen && !armed && haveScript && SelectedFireControlFC.doesSupportScanModules(), "", ButtonColors.Gold);
                EnableGradientButton(btnDownload, comportopen && !armed && SelectedFireControlFC.doesSupportHardwareScriptExecution(), "", ButtonColors.Gold);
                EnableGradientButton(btnPowerUp, comportopen && !armed && SelectedFireControlFC.doesSupportModulePowerUp(), "", ButtonColors.Gold);
                // The arm button has three states: red "disarm" while armed, even with the port
                // closed, gold "arm" when the port is open, and disabled "arm" otherwise.
                if (armed)
                {
                    EnableGradientButton(btnEnableFire, true, RM.GetString("STR_DisarmFC"), ButtonColors.Red);
                }
                else if (comportopen)
                {
                    EnableGradientButton(btnEnableFire, true, RM.GetString("STR_ArmFC"), ButtonColors.Gold);
                } else
                {
                    EnableGradientButton(btnEnableFire, false, RM.GetString("STR_ArmFC"), ButtonColors.Gold);
                }
            } else
            {
                EnableGradientButton(btnScan, false, "", ButtonColors.Gold);
                EnableGradientButton(btnCompareToScript, false, "", ButtonColors.Gold);
                EnableGradientButton(btnDownload, false, "", ButtonColors.Gold);
                EnableGradientButton(btnPowerUp, false, "", ButtonColors.Gold);
                EnableGradientButton(btnEnableFire, false, "", ButtonColors.Gold);
            }
        }

        void FireCtrlEnableFireClick(object sender, EventArgs e)
        {
            string pin;
            bool allowArm;
            // Arming needs an open port, a loaded script and powered modules; if any is missing
            // the click arms nothing, though the check below can still stop the running script.
            // An armed controller is always disarmed, even after its port closed or power was lost.
            if (SelectedFireControlFC != null && (SelectedFireControlFC.isARMED() || (SelectedFireControlFC.isComPortOpen() && SelectedFireControlFC.isScriptFileLoaded() && SelectedFireControlFC.isPoweredUp())))
            {
                // The same button toggles. Only an unarmed controller goes through the PIN check
                // before EnableFiring(true).
                if (!SelectedFireControlFC.isARMED())
                {
                    allowArm = true;
                    // An empty or missing FirePIN setting skips the dialog and arms at once.
                    // Otherwise only an OK result from the PIN dialog allows arming.
                    pin = utils.IniGetValue(FDUtilities.IniKeys.FirePIN);
                    if (!String.IsNullOrEmpty(pin))
                    {
                        GetPIN getpin = new GetPIN(this, pin);
                        DialogResult result = getpin.ShowDialog();
                        if (result == DialogResult.OK)
                        {
                            allowArm = true;
                        }
                        else
                        {
                            allowArm = false;
                        }
                    }
                    if (allowArm)
                    {
                        Log.Info("btnEnableFire Clicked.  ARMING CONTROLLER!");
                        EnableFiring(true);
                        // UpdateStatus1 is called only on the arming path; disarming relies on
                        // EnableFiring's refreshes alone.
                        UpdateStatus1();
                    }
                }
                else
                {
                    Log.Info("btnEnableFire Clicked.  DISARMING CONTROLLER!");
                    EnableFiring(false);
                }
            }
            // Runs after every click, including one that changed nothing, so a script left running
            // while the form-level isARMED check reports false is stopped here.
            if (!isARMED())
            {
                StopScript();
            }
        }

        /// <summary>
        /// Unlike EnableFiring, which touches only the selected controller, this disarms and
        /// re-enables joining on every non-null controller in FCNames. It then refreshes each one's
        /// tree nodes and every control that depends on the armed state.
        /// </summary>
        private void HaltSystem()
        {
            foreach (IFieldController ctrl in FCNames.Values)
            {
                if (ctrl != null)
                {
                    ctrl.SetArmed(false);
                    ctrl.SetJoinEnable(true);
                    UpdateSystemViewNodeInfo(ctrl.GetName());
                    UpdateFireControlViewNodeInfo(ctrl.GetName());
                }
            }
            EnableSettingsTab();
            EnableFireControlButtons();
            EnableManualFire();
            UpdateShowButtons();
            EnableMacroButtons();
            RefreshShowDisabledRows();
            RefreshMacroDisabledRows();
        }

        /// <summary>
        /// Arms or disarms only the selected controller, then rebuilds the buttons, manual-fire
        /// controls, show and macro buttons and the disabled-row shading of the other tabs. The
        /// refresh runs even when no controller is selected, so calling this with null still brings
        /// the UI in line with the current state.
        /// </summary>
        private void EnableFiring(bool enable)
        {
            if (enable)
            {
                if (SelectedFireControlFC != null)
                {
                    // Joining is turned off before arming and turned back on only after disarming,
                    // so joining is never enabled while this controller is armed.
                    SelectedFireControlFC.SetJoinEnable(false);
                    SelectedFireControlFC.SetArmed(true);
                    UpdateSystemViewNodeInfo(SelectedFireControlFC.GetName());
                    UpdateFireControlViewNodeInfo(SelectedFireControlFC.GetName());
                }
                // Success is judged by reading the armed state back after SetArmed(true), not by
                // the request itself. If the controller refuses, the log shows "Failed".
                if (isARMED())
                {
                    uiListAddLine(RM.GetString("STR_ArmFC") + " " + RM.GetString("STR_Complete"));
                    beepArmed = 3;
                }
                else
                {
                    uiListAddLine(RM.GetString("STR_ArmFC") + " " + RM.GetString("STR_Failed"));
                }
            }
            else
            {
                if (SelectedFireControlFC != null)
                {
                    SelectedFireControlFC.SetArmed(false);
                    SelectedFireControlFC.SetJoinEnable(true);
                    UpdateSystemViewNodeInfo(SelectedFireControlFC.GetName());
                    UpdateFireControlViewNodeInfo(SelectedFireControlFC.GetName());
                }
            }
            EnableSettingsTab();
            EnableFireControlButtons();
            EnableManualFire();
            UpdateShowButtons();
            EnableMacroButtons();
            RefreshShowDisabledRows();
            RefreshMacroDisabledRows();
        }

        /// <summary>
        /// Runs the module scan in a modal dialog that takes the form itself. When the dialog
        /// closes, the controller's node is rebuilt so the tree shows the new per-pin results from
        /// FCScanStatus.
        /// </summary>
        void FireCtrlScanClick(object sender, EventArgs e)
        {
            Log.Info("btnScan clicked.  Starting module scan of port " + cboComPorts.Text);
            uiProgressLabel(RM.GetString("STR_Scanning") + "...");
            if (SelectedFireControlFC != null)
            {
                uiListAddLine(RM.GetString("STR_Scanning") + " " + SelectedFireControlFC.GetName());
                ScanModules scanmodules = new ScanModules(this);
                scanmodules.ShowDialog();
                UpdateFireControlViewNodeInfo(SelectedFireControlFC.GetName());
                scanmodules = null;
            }
            else
            {
                utils.Beep();
                MessageBox.Show(RM.GetString("STR_WarnThisFCnoScan"));
            }
            // The completion line and the cleared progress label are written even when no
            // controller was selected and only the warning was shown.
            uiListAddLine(String.Format("=============== {0} {1} ===============", RM.GetString("STR_Scan"), RM.GetString("STR_Complete")));
            uiProgressLabel("");
        }

        /// <summary>
        /// Stops early with a beep and a message when no controllers exist or the loaded script has
        /// no rows. Otherwise the modal CompareToScript dialog does the work.
        /// </summary>
        void FireCtrlCompareToScriptClick(object sender, EventArgs e)
        {
            Log.Info("btnCompareToScript Clicked.  Comparing the armed system to the loaded script");

            if (FCNames.Count == 0)
            {
                utils.Beep();
                MessageBox.Show(RM.GetString("STR_WarnNoFCtoScan"));
                return;
            }
            if (scriptFile.RawScript.Count == 0)
            {
                utils.Beep();
                MessageBox.Show(RM.GetString("STR_WarmNoScriptLoadedToCompare"));
                return;
            }

            uiProgressLabel(RM.GetString("STR_CollectingData") + "...");
            CompareToScript comparetoscript = new CompareToScript(this);
            comparetoscript.ShowDialog();
            uiListAddLine(String.Format("=============== {0} {1} ===============", RM.GetString("STR_Comparing"), RM.GetString("STR_Complete")));
            uiProgressLabel("");
        }

        /// <summary>
        /// Sends the selected controller's own section of the loaded script, looked up by
        /// controller name, and then refreshes both tree views on success. Any exception lands in
        /// the catch, which logs it and reapplies the disabled-row shading.
        /// </summary>
        void FireCtrlDownloadClick(object sender, EventArgs e)
        {
            uiProgressLabel(RM.GetString("STR_Downloading") + "...");
            uiListAddLine(RM.GetString("STR_Downloading"));
            try
            {
                if (SelectedFireControlFC != null && SelectedFireControlFC.isComPortOpen())
                {
                    // The indexer throws KeyNotFoundException when the script has no section for
                    // this controller; the catch then logs the failure and refreshes the disabled
                    // rows.
                    SelectedFireControlFC.DownloadScriptToController(scriptFile.FDScripts[SelectedFireControlFC.GetName()]);
                    UpdateSystemViewNodeInfo(SelectedFireControlFC.GetName());
                    UpdateFireControlViewNodeInfo(SelectedFireControlFC.GetName());
                    uiListAddLine(String.Format("============== {0} {1} {2} ================", RM.GetString("STR_Downloading"), SelectedFireControlFC.GetName(), RM.GetString("STR_Complete")));
                }
                else
                {
                    // Also reached when SelectedFireControlFC is null, where GetName throws; the
                    // catch below then logs and shows the failure.
                    uiListAddLine(String.Format("============== {0} {1} {2} ================", RM.GetString("STR_Downloading"), SelectedFireControlFC.GetName(), RM.GetString("STR_Failed")));
                }
            }
            catch (Exception ex)
            {
                Log.Error("Download failed: ", ex);
                uiListAddLine(RM.GetString("STR_Downloading") + " " + RM.GetString("STR_Failed"));
                RefreshShowDisabledRows();
                RefreshMacroDisabledRows();
            }
            uiProgressLabel("");
        }

        void FireCtrlPowerUpClick(object sender, EventArgs e)
        {
            if (SelectedFireControlFC == null || !SelectedFireControlFC.doesSupportModulePowerUp())
            {
                uiListAddLine(String.Format("{0} {1} {2}", SelectedFireControlFC.GetName(), RM.GetString("STR_DoesNotSupport"), RM.GetString("STR_PowerUp")));
                return;
            }
            uiProgressLabel(RM.GetString("STR_PowerUp") + "...");
            uiListAddLine(RM.GetString("STR_PowerUp"));
            // Any exception from PowerUp is swallowed and reported only as a "Failed" line, and
            // the tree nodes are then not refreshed.
            try
            {
                SelectedFireControlFC.PowerUp();
                UpdateSystemViewNodeInfo(SelectedFireControlFC.GetName());
                UpdateFireControlViewNodeInfo(SelectedFireControlFC.GetName());
                uiListAddLine(String.Format("============== {0} {1} {2} ================", RM.GetString("STR_PowerUp"), SelectedFireControlFC.GetName(), RM.GetString("STR_Complete")));
            }
            catch
            {
                uiListAddLine(String.Format("============== {0} {1} {2} ================", RM.GetString("STR_PowerUp"), SelectedFireControlFC.GetName(), RM.GetString("STR_Failed")));
            }
            uiProgressLabel("");
        }

        /// <summary>
        /// Removes the first top-level node whose text equals name. The break is required because
        /// removing a node from the collection being enumerated would make the next iteration
        /// throw.
        /// </summary>
        private void RemoveCtrlModPin(string name)
        {
            foreach (TreeNode parentNode in this.viewCtrlModPin.Nodes)
            {
                if (parentNode.Text == name)
                {
                    parentNode.Remove();
                    break;
                }
            }
        }

        /// <summary>
        /// Rebuilds the status children of every top-level node whose text equals name. The
        /// children come from live calls on the controller: script loaded, a fresh connection test,
        /// power state where supported, armed state and the module tree. A name that is in FCNames
        /// but maps to null has its children cleared; a name not in FCNames is left untouched. When
        /// the controller is present, the matched node also becomes the selected controller.
        /// </summary>
        private void UpdateFireControlViewNodeInfo(string name)
        {
            string selectName = null;
            bool canSelect = false;

            foreach (TreeNode parentNode in this.viewCtrlModPin.Nodes)
            {
                if (parentNode.Text == name)
                {
                    if (FCNames.ContainsKey(name))
                    {
                        if (FCNames[name] != null)
                        {
                            // The first matching node sets selectName. If a second node with the
                            // same text were found, selectName would be cleared, so only the first
                            // match gets selected.
                            if (!canSelect)
                            {
                                canSelect = true;
                                selectName = name;
                            }
                            else
                            {
                                selectName = null;
                            }
                            // Children are rebuilt from scratch in a fixed order, with i tracking
                            // the index of the node just added. Because POWERSTATUS is optional,
                            // later children do not sit at fixed positions.
                            parentNode.Nodes.Clear();
                            int i = 0;
                            parentNode.Nodes.Add("SCRIPTSTATUS");
                            parentNode.Nodes[i++].Text = FCNames[name].isScriptFileLoaded() ? RM.GetString("STR_ScriptOK") : RM.GetString("STR_NoScript");
                            parentNode.Nodes.Add("COMPORTSTATUS");
                            // TestConnection runs a real port test on every refresh, so this line
                            // shows the port state at the time of the call.
                            parentNode.Nodes[i++].Text = (FCNames[name].TestConnection() == ComPortStatus.COM_OK) ? "Comport OK" : "COMPORT NOT WORKING!";
                            if (FCNames[name].doesSupportModulePowerUp())
                            {
                                parentNode.Nodes.Add("POWERSTATUS");
                                parentNode.Nodes[i++].Text = FCNames[name].isPoweredUp() ? RM.GetString("STR_Powered") : RM.GetString("STR_NotPowered");
                            }
                            parentNode.Nodes.Add("ARMSTATUS");
                            parentNode.Nodes[i++].Text = FCNames[name].isARMED() ? RM.GetString("STR_Armed") : RM.GetString("STR_NotArmed");
                            // OpenDMX and DMXUSBPro controllers get no MODULES child; every other
                            // type gets the per-module pin tree.
                            if (FCNames[name].GetFCType() != FCTypes.OpenDMX && FCNames[name].GetFCType() != FCTypes.DMXUSBPro)
                            {
                                parentNode.Nodes.Add("MODULES");
                                // i is not incremented here because MODULES is the last child, and
                                // CreateModPinTree replaces this placeholder text with the module
                                // count.
                                parentNode.Nodes[i].Text = RM.GetString("STR_Modules");  //will be updated below.
                                CreateModPinTree(name, parentNode.Nodes[i]);
                            }
                            parentNode.Expand();
                        }
                        else
                        {
                            parentNode.Nodes.Clear();
                        }
                        SetViewNodeColor(name);
                    }
                    // Selecting the node also makes it the selected controller and the manual-fire
                    // controller. Refreshing a controller's node therefore switches the selection
                    // to that controller.
                    if (selectName != null)
                    {
                        viewCtrlModPin.SelectedNode = parentNode;
                        _selectedCtrlFC = selectName;
                        comboManualFireFC.Text = selectName;
                    }
                }
            }
            EnableFireControlButtons();
        }

        /// <summary>
        /// Adds one child per scanned module, written as "module : [lights]", with one character
        /// per pin. When a pin has a script-compare result, " " means empty and not in the script,
        /// "." means loaded and matching, "X" means empty where the script expects a cue, and "?"
        /// means loaded but not in the script. Without a compare result, "1" means loaded or weak
        /// signal and "0" means anything else. For example, module 3 with pins loaded-matching,
        /// empty-not-in-script and empty-matching shows "3 : [. X]".
        /// </summary>
        private void CreateModPinTree(string name, TreeNode tn)
        {
            int count = 0;

            if (FCScanStatus.ContainsKey(name) && FCScanStatus[name].Modules != null)
            {
                tn.Nodes.Clear();
                foreach (int modkey in FCScanStatus[name].Modules.Keys)
                {
                    count++;
                    string lights = "";
                    foreach (PinStatus pin in FCScanStatus[name].Modules[modkey].listPins)
                    {
                        switch (pin.compareStatus)
                        {
                            case PinStatus.ScanCompareStatus.EmptyPinNotInScript:
                                lights += " ";
                                break;
                            case PinStatus.ScanCompareStatus.LoadedPinMatchesScript:
                                lights += ".";
                                break;
                            case PinStatus.ScanCompareStatus.EmptyPinMatchesScript:
                                lights += "X";
                                break;
                            case PinStatus.ScanCompareStatus.LoadedPinNotInScript:
                                lights += "?";
                                break;
                            case PinStatus.ScanCompareStatus.NoCompare:
                            default:
                                switch (pin.pinStatus)
                                {
                                    case PinStatus.ScanPinStatus.PinWeakSignal:
                                    case PinStatus.ScanPinStatus.PinLoaded:
                                        lights += "1";
                                        break;
                                    case PinStatus.ScanPinStatus.NoPin:
                                    case PinStatus.ScanPinStatus.EmptyPin:
                                    default:
                                        lights += "0";
                                        break;
                                }
                                break;
                        }
                    }
                    tn.Nodes.Add(modkey.ToString() + " : " + "[" + lights + "]");
                    tn.Expand();
                }
            }
            // The label always gets a count, so a controller with no scan data shows "Modules : 0"
            // with no children.
            tn.Text = RM.GetString("STR_Modules") + " : " + count.ToString();
        }

        /// <summary>
        /// Lists each scanned module with a running number for every pin that is not EmptyPin.
        /// pincount is not reset between modules, so numbering continues across them. For example,
        /// module 1 with pins loaded, empty, loaded shows "1: 01", and a following module 2 with
        /// one loaded pin shows "2: 2".
        /// </summary>
        private void CreateOpenDMXTree(string name, TreeNode tn)
        {
            int count = 0;
            int pincount = 0;
            string strDisplay;

            if (FCScanStatus.ContainsKey(name) && FCScanStatus[name].Modules != null)
            {
                tn.Nodes.Clear();
                foreach (int modkey in FCScanStatus[name].Modules.Keys)
                {
                    count++;
                    strDisplay = modkey.ToString() + ": ";
                    foreach (PinStatus pin in FCScanStatus[name].Modules[modkey].listPins)
                    {
                        if (pin.pinStatus != PinStatus.ScanPinStatus.EmptyPin)
                        {
                            strDisplay += pincount++;
                        }
                    }
                    tn.Nodes.Add(strDisplay);
                    tn.Expand();
                }
            }
            tn.Text = RM.GetString("STR_Modules") + " : " + count.ToString();
        }

        /// <summary>
        /// Owner-draws each tree node. It fills the node's back colour, adds a gold border when the
        /// node is selected, then draws the text in the tree's font and the node's fore colour.
        /// </summary>
        void FireCtrlModPinDrawNode(object sender, DrawTreeNodeEventArgs e)
        {
            SolidBrush backBrush = new SolidBrush(e.Node.BackColor);
            e.Graphics.FillRectangle(backBrush, e.Bounds);
            backBrush.Dispose();

            if (e.Node.IsSelected)
            {
                int width = 4;
                Pen BorderPen = new Pen(Color.Gold, width);
                // A pen strokes along the centre of the rectangle's edge, so insetting by half the
                // pen width keeps the 4-pixel border inside e.Bounds. With bounds at X=10 and
                // width 100, the rectangle runs from 12 to 108 and the stroke covers 10 to 110.
                Rectangle BorderRect = new Rectangle(e.Bounds.X+width/2, e.Bounds.Y+width/2, e.Bounds.Width-width, e.Bounds.Height-width);
                e.Graphics.DrawRectangle(BorderPen, BorderRect);
                BorderPen.Dispose();
            }

            TextRenderer.DrawText(
                 e.Graphics, e.Node.Text, e.Node.TreeView.Font,
                 e.Node.Bounds, e.Node.ForeColor);
        }

        /// <summary>
        /// Child nodes have a path separator in FullPath, and none of them can be selected.
        /// Clicking a module line instead copies its module number into textModule for manual
        /// firing; the "Modules : n" header itself is skipped.
        /// </summary>
        void FireCtrlModPinBeforeSelect(object sender, TreeViewCancelEventArgs e)
        {
            string text = e.Node.FullPath;
            if (text.Contains("\\"))
            {
                string strMod = RM.GetString("STR_Modules");
                if (text.Contains(strMod))
                {
                    string moduleLine = text.Substring(text.LastIndexOf("\\") + 1);
                    if (!moduleLine.Contains(strMod))
                    {
                        // The number is the text before " :". For a line "12 : [..X]" this gives
                        // "12", which becomes "C" when the manual-fire controller is a
                        // PDFieldController.
                        textModule.Text = moduleLine.Substring(0, moduleLine.IndexOf(" :"));
                        // The Fire button reads PyroDigital modules in hex.
                        if (GetManualFireController() is PDFieldController)
                            textModule.Text = String.Format("{0:X1}", int.Parse(textModule.Text));
                    }
                }
                // Cancelling every child selection keeps the highlight on a controller node, so
                // the selected controller always matches a top-level node.
                e.Cancel = true;
            }
        }

        void FireCtrlModPinAfterSelect(object sender, TreeViewEventArgs e)
        {
            string text = e.Node.FullPath;
            // Only top-level nodes, whose FullPath is just the controller name, reach this branch,
            // so _selectedCtrlFC always holds a controller name.
            if (!text.Contains("\\"))
            {
                _selectedCtrlFC = text;
                EnableFireControlButtons();
            }
        }

        #endregion

        #region LOCKOUT

        private void InitLocksTab()
        {
            EnableLockButtons();
        }

        /// <summary>
        /// Only NoteOn messages that map to a lock key toggle a lock, through SetLock with the
        /// mapped feature number. All MIDI input is ignored while the mapping dialog is open, so
        /// keys pressed during mapping do not flip locks.
        /// </summary>
        private void midiKeypad_LockMidiKeyEvent(object sender, ChannelMessageEventArgs e)
        {
            if (mappingLockMidi)
                return;
            switch (e.Message.Command)
            {
                case ChannelCommand.NoteOn:
                    midi_Key key = midiKeypad.GetMidiKeyMap(e.Message.MidiChannel, e.Message.Data1);
                    if (key != null)
                    {
                        SetLock(key.FDFeature.Feature);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The finally block clears mappingLockMidi even if the dialog throws, so lock keys are not
        /// left ignored after a failed mapping.
        /// </summary>
        public void LockMapMidi()
        {
            try
            {
                mappingLockMidi = true;
                MapMidi mapmidi = new MapMidi(this, midiKeypad, MIDI_BUTTON_GROUPS.Lock, lastLockClicked);
                mapmidi.ShowDialog();
            }
            finally
            {
                mappingLockMidi = false;
            }
        }

        /// <summary>
        /// Closing the Lock MIDI group is gated on the input being open here, while
        /// CloseCustomLockButtons gates the same close on the output being open, so either open
        /// side leads to a close.
        /// </summary>
        public void CloseLocksTab()
        {
            Log.Info("Closing Locks Tab");
            if (midiKeypad != null)
            {
                if (midiKeypad.IsInputOpen())
                {
                    midiKeypad.MidiCloseGroup(MIDI_BUTTON_GROUPS.Lock);
                }
            }
            CloseCustomLockButtons();
        }

        private void EnableLocksTab()
        {
            // Defaults to the position list, then reloads the position, module and preset lock
            // lists from the current script.
            radioPosLock.Checked = true;
            LoadPOSLockouts();
            LoadMODLockouts();
            LoadPresetLockouts();
            EnableLockButtons();
        }

        private void CloseCustomLockButtons()
        {
            if (midiKeypad != null && midiKeypad.IsOutputOpen())
            {
                midiKeypad.MidiCloseGroup(MIDI_BUTTON_GROUPS.Lock);
            }
        }

        /// <summary>
        /// Applies one preset lock button. It recomputes the preset byte and row locks, remembers
        /// the index for MIDI mapping, and shows the state in red when on and gold when off. A
        /// mapped MIDI key light is set to ON or WAITING to match.
        /// </summary>
        private void CustomLockClick(System.Windows.Forms.Button which, int index, string colName, bool enable)
        {
            // The callers flip the customLockN field before this call, so AddLockout and TestLocks
            // already see the new state. When a lock is being cleared, its own "X" marks no longer
            // count.
            AddLockout(null, null, colName, enable);
            lastLockClicked = index;
            if (enable)
            {
                SetGradientButtonRed(which, "");
                if (midiKeypad != null && midiKeypad.IsOutputOpen())
                {
                    midi_Key key = midiKeypad.GetMidiKeyMap(MIDI_BUTTON_GROUPS.Lock, index);
                    if (key != null)
                    {
                        midiKeypad.SetButtonColor(key.FDFeature.Group, key.FDFeature.Feature, MIDI_BUTTON_STATES.ON);
                    }
                }
            }
            else
            {
                SetGradientButtonGold(which, "");
                if (midiKeypad != null && midiKeypad.IsOutputOpen())
                {
                    midi_Key key = midiKeypad.GetMidiKeyMap(MIDI_BUTTON_GROUPS.Lock, index);
                    if (key != null)
                    {
                        midiKeypad.SetButtonColor(key.FDFeature.Group, key.FDFeature.Feature, MIDI_BUTTON_STATES.WAITING);
                    }
                }
            }
        }

        private void Lock1Click()
        {
            // Each click toggles this lock, and "LOCK1" is both the script column it matches and
            // the name CustomLockClick passes to AddLockout.
            customLock1 = !customLock1;
            CustomLockClick(btnLock1, 1, "LOCK1", customLock1);
        }

        private void Lock2Click()
        {
            customLock2 = !customLock2;
            CustomLockClick(btnLock2, 2, "LOCK2", customLock2);
        }

        private void Lock3Click()
        {
            customLock3 = !customLock3;
            CustomLockClick(btnLock3, 3, "LOCK3", customLock3);
        }

        private void Lock4Click()
        {
            customLock4 = !customLock4;
            CustomLockClick(btnLock4, 4, "LOCK4", customLock4);
        }

        private void Lock5Click()
        {
            customLock5 = !customLock5;
            CustomLockClick(btnLock5, 5, "LOCK5", customLock5);
        }

        private void Lock6Click()
        {
            customLock6 = !customLock6;
            CustomLockClick(btnLock6, 6, "LOCK6", customLock6);
        }

        private void Lock7Click()
        {
            customLock7 = !customLock7;
            CustomLockClick(btnLock7, 7, "LOCK7", customLock7);
        }

        private void Lock8Click()
        {
            customLock8 = !customLock8;
            CustomLockClick(btnLock8, 8, "LOCK8", customLock8);
        }

        /// <summary>
        /// Toggles the numbered preset lock rather than setting it, and returns its new state. A
        /// number outside 1 to 8 changes nothing and returns false. MIDI NoteOn events reach the
        /// locks through this method.
        /// </summary>
        public bool SetLock(int whichLock)
        {
            bool state = false;
            switch (whichLock)
            {
                case 1:
                    Lock1Click();
                    state = customLock1;
                    break;
                case 2:
                    Lock2Click();
                    state = customLock2;
                    break;
                case 3:
                    Lock3Click();
                    state = customLock3;
                    break;
                case 4:
                    Lock4Click();
                    state = customLock4;
                    break;
                case 5:
                    Lock5Click();
                    state = customLock5;
                    break;
                case 6:
                    Lock6Click();
                    state = customLock6;
                    break;
                case 7:
                    Lock7Click();
                    state = customLock7;
                    break;
                case 8:
                    Lock8Click();
                    state = customLock8;
                    break;
                default:
                    break;
            }
            return state;
        }

        private void LockAllPOSCheckedChanged(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                for (int i = 0; i < this.listboxPOSLocks.Items.Count; i++)
                {
                    // SetItemChecked raises ItemCheck for each item, so every item that changes
                    // goes through POSLocksItemChecked and AddLockout one by one.
                    listboxPOSLocks.SetItemChecked(i, checkAllPOS.Checked);
                }
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        private void POSLocksItemChecked(object sender, ItemCheckEventArgs e)
        {
            // ItemCheck fires before the list changes, and items already in the requested state
            // are skipped so they cause no lock work. This event also fires for unchecking, so
            // despite the log text the call below can clear a lock.
            if (e.CurrentValue != e.NewValue)
            {
                string pos = listboxPOSLocks.Items[e.Index].ToString();
                Log.Info("Add POS Lock " + pos);
                AddLockout(pos, null, null, e.NewValue == CheckState.Checked);
            }
        }

        private void MODLocksItemChecked(object sender, ItemCheckEventArgs e)
        {
            if (e.CurrentValue != e.NewValue)
            {
                string mod = listboxMODLocks.Items[e.Index].ToString();
                Log.Info("Add MOD Lock " + mod);
                AddLockout(null, mod, null, e.NewValue == CheckState.Checked);
            }
        }

        /// <summary>
        /// Pushes one lock change to every controller, then recomputes isLocked on script rows.
        /// Only rows whose cell in the matching column (POS, MODULE, or the preset's LOCKn column)
        /// equals the changed value are touched. Rows whose lock state changed are collected in
        /// lockChanges while the show and macro views are refreshed.
        /// </summary>
        private void AddLockout(string pos, string mod, string preset, bool enable)
        {
            //Create a backup copy of the script
            List<ScriptFile.SDScriptRow> copyScript = scriptFile.RawScript.ToList();
            Dictionary<int, bool> orgValues = new Dictionary<int, bool>();

            bool apos = !String.IsNullOrEmpty(pos);             //LOCK FIRING CUE BY POSITION
            bool amod = !String.IsNullOrEmpty(mod);             //LOCK FIRING CUE BY MODULE
            bool alocks = !String.IsNullOrEmpty(preset);        //LOCK FIRING CUE BY PREMADE LOCK

            try
            {
                if (apos)
                {
                    foreach (IFieldController ctrl in FCNames.Values)
                    {
                        if (ctrl != null)
                        {
                            ctrl.SetPosLock(pos, enable);
                        }
                    }
                }
                if (amod)
                {
                    foreach (IFieldController ctrl in FCNames.Values)
                    {
                        if (ctrl != null)
                        {
                            ctrl.SetModuleLock(mod, enable);
                        }
                    }
                }
                if (alocks)
                {
                    // Each preset lock is one bit, lock 1 being bit 0 through lock 8 being bit 7.
                    // For example, locks 1 and 3 on gives 1 + 4 = 5. The whole byte is sent, not
                    // just the lock that changed.
                    byte lockbyte = 0;
                    if (customLock1) lockbyte++;
                    if (customLock2) lockbyte+=2;
                    if (customLock3) lockbyte+=4;
                    if (customLock4) lockbyte+=8;
                    if (customLock5) lockbyte+=16;
                    if (customLock6) lockbyte+=32;
                    if (customLock7) lockbyte+=64;
                    if (customLock8) lockbyte+=128;
                    foreach (IFieldController ctrl in FCNames.Values)
                    {
                        if (ctrl != null)
                        {
                            ctrl.SetPresetLock(lockbyte);
                        }
                    }
                }
                foreach (ScriptFile.SDScriptRow row in copyScript)
                {
                    bool orgState = row.isLocked;
                    foreach (ScriptFile.SDScriptCell c in row.Cells)
                    {
                        string data = c.Data;
                        string colName = ScriptFile.GetColumnName(c.Index);
                        if ("POS" == colName && apos && data == pos)
                        {
                            if (enable)
                            {
                                row.isLocked = true;
                            }
                            else
                            {
                                // Unlocking one key must not free a row that another active lock
                                // still covers; TestLocks checks the remaining position, module
                                // and preset locks, leaving out the value just cleared.
                                row.isLocked = TestLocks(row, pos);
                            }
                        }
                        else if ("MODULE" == colName && amod && data == mod)
                        {
                            if (enable)
                            {
                                row.isLocked = true;
                            }
                            else
                            {
                                row.isLocked = TestLocks(row, mod);
                            }
                        }
                        else if (colName == preset) //aka LOCK1, LOCK2, ....
                        {
                            if (alocks && data == "X")
                            {
                                if (enable)
                                {
                                    row.isLocked = true;
                                }
                                else
                                {
                                    row.isLocked = TestLocks(row, preset);
                                }
                            }
                        }
                    }
                    orgValues.Add(row.Index, row.isLocked);
                    // Only rows whose lock state actually flipped go into lockChanges, keyed by
                    // row index.
                    if (orgState != row.isLocked)
                    {
                        lockChanges.Add(row.Index, row.isLocked);
                    }
                }
                RefreshShowLockedRows();
                RefreshMacroLockedRows();
                // lockChanges is cleared right after both refreshes, so it holds only this call's
                // changes while those refreshes run.
                lockChanges.Clear();
            }
            catch (Exception ex)
            {
                // Any exception is written to the console as its message alone. Controllers
                // already updated above keep their new lock state.
                Console.Out.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Shows the script's position lock keys in sorted order. With no script positions the list
        /// is left empty and the MIDI map button is not refreshed.
        /// </summary>
        private void LoadPOSLockouts()
        {
            listboxPOSLocks.Items.Clear();
            Dictionary<string, int> lockouts = scriptFile.POSLockouts;
            if (lockouts == null || lockouts.Count == 0)
            {
                return;
            }
            List<string> keys = lockouts.Keys.ToList<string>();
            keys.Sort();
            foreach (string key in keys)
            {
                listboxPOSLocks.Items.Add(key);
            }
            EnableLockButtons();
        }

        private void LoadMODLockouts()
        {
            listboxMODLocks.Items.Clear();
            Dictionary<string, int> lockouts = scriptFile.MODLockouts;
            if (lockouts == null || lockouts.Count == 0)
            {
                return;
            }
            List<string> keys = lockouts.Keys.ToList<string>();
            keys.Sort();
            foreach (string key in keys)
            {
                listboxMODLocks.Items.Add(key);
            }
            EnableLockButtons();
        }

        /// <summary>
        /// Buttons first fall back to "Lock1" to "Lock8", then take the first eight preset names
        /// from the script when it supplies any.
        /// </summary>
        private void LoadPresetLockouts()
        {
            btnLock1.Text = "Lock1";
            btnLock2.Text = "Lock2";
            btnLock3.Text = "Lock3";
            btnLock4.Text = "Lock4";
            btnLock5.Text = "Lock5";
            btnLock6.Text = "Lock6";
            btnLock7.Text = "Lock7";
            btnLock8.Text = "Lock8";
            List<string> locks = scriptFile.PresetLockouts;
            if (locks == null || locks.Count == 0)
            {
                return;
            }
            btnLock1.Text = locks[0];
            btnLock2.Text = locks[1];
            btnLock3.Text = locks[2];
            btnLock4.Text = locks[3];
            btnLock5.Text = locks[4];
            btnLock6.Text = locks[5];
            btnLock7.Text = locks[6];
            btnLock8.Text = locks[7];
            EnableLockButtons();
        }

        /// <summary>
        /// Returns true when the row is still held by a checked position or module other than
        /// ignoreValue, or by any preset lock that is on and marked "X" in the row.
        /// </summary>
        private bool TestLocks(ScriptFile.SDScriptRow row, string ignoreValue)
        {
            bool ret = false;
            //test POS lock
            foreach (object onPOS in listboxPOSLocks.CheckedItems)
            {
                // ignoreValue is needed because ItemCheck runs before the list updates. The value
                // being unchecked is still in CheckedItems and would otherwise keep the row
                // locked.
                if (onPOS.ToString() != ignoreValue)
                {
                    if (onPOS.ToString() == row["POS"])
                    {
                        ret = true;
                        break;
                    }
                }
            }
            //test MOD lock
            foreach (object onMOD in listboxMODLocks.CheckedItems)
            {
                if (onMOD.ToString() != ignoreValue && onMOD.ToString() == row["MODULE"])
                {
                    ret = true;
                    break;
                }
            }
            //test Button Locks
            if (!ret)
            {
                // Preset locks are checked only when no position or module lock matched. The lock
                // being cleared is already off, so its own "X" does not count.
                if (customLock1 && "X" == row["LOCK1"]) ret = true;
                if (customLock2 && "X" == row["LOCK2"]) ret = true;
                if (customLock3 && "X" == row["LOCK3"]) ret = true;
                if (customLock4 && "X" == row["LOCK4"]) ret = true;
                if (customLock5 && "X" == row["LOCK5"]) ret = true;
                if (customLock6 && "X" == row["LOCK6"]) ret = true;
                if (customLock7 && "X" == row["LOCK7"]) ret = true;
                if (customLock8 && "X" == row["LOCK8"]) ret = true;
            }
            return ret;
        }

        /// <summary>
        /// The MIDI map button is enabled only while the keypad's MIDI input is open.
        /// </summary>
        private void EnableLockButtons()
        {
            if (midiKeypad != null && midiKeypad.IsInputOpen())
            {
                EnableGradientButton(btnMapMidiLock, true, "", ButtonColors.Gold);
            }
            else
            {
                EnableGradientButton(btnMapMidiLock, false, "", ButtonColors.Gold);
            }
        }
        private void LocksRadioChanged(int who, object sender, EventArgs e)
        {
            // who 0 shows the position list and who 1 the module list. Other values change neither
            // list, and only the newly checked radio button acts.
            RadioButton rb = (RadioButton)sender;
            if (rb.Checked)
            {
                if (who == 0)
                {
                    listboxPOSLocks.Visible = true;
                    listboxMODLocks.Visible = false;
                }
                else if (who == 1)
                {
                    listboxMODLocks.Visible = true;
                    listboxPOSLocks.Visible = false;
                }
            }
            EnableLockButtons();
        }

        #endregion

        #region MACRODOWNLOAD

        private void InitMacrosTab()
        {
            labelMacro.Text = RM.GetString("STR_SelAutoFireMode");
            // A Windows Forms timer ticks on the UI thread every 100 ms, so macro cues fire on the
            // UI thread and at best within about one tick of their time.
            bgMacroWorkerTimer = new System.Windows.Forms.Timer();
            bgMacroWorkerTimer.Tick += new EventHandler(DoMacroWork);
            bgMacroWorkerTimer.Interval = 100;
            bgMacroWorkerTimer.Enabled = true;
            bgMacroWorkerTimer.Start();
            listMacros.BeginUpdate();
            // A width of -2 makes a ListView column size itself to fit its header text.
            listMacros.Columns.Add("Index", "Index", -2);
            listMacros.Columns.Add("Name", "Macro Name", 300);
            listMacros.Columns.Add("Duration", "Duration", -2);
            listMacros.Columns.Add("Status", "Status", -2);
            listMacros.Columns.Add("Played", "Played", -2);
            listMacros.Columns.Add("Total Cues", "Total Cues", -2);
            listMacros.Columns.Add("Live Cues", "Live Cues", -2);
            listMacros.EndUpdate();
            EnableMacroButtons();
            SetMacroTabControls();
        }

        public void CloseMacrosTab()
        {
            Log.Info("Closing Macros Tab");
            // Stopping the timer halts all macro stepping, including any macro still in the Play
            // state.
            bgMacroWorkerTimer.Stop();
            if (midiKeypad != null)
            {
                if (midiKeypad.IsInputOpen())
                {
                    midiKeypad.MidiCloseGroup(MIDI_BUTTON_GROUPS.Macro);
                }
            }
        }

        /// <summary>
        /// Each tick advances the macro state machine. Play fires every due cue and stops the macro
        /// once no cue is left; Stop stops the clock and falls back to Waiting; Pause pauses the
        /// clock. The countdown display updates on every tick whatever the state.
        /// </summary>
        public void DoMacroWork(Object sender, EventArgs e)
        {
            switch (macroCurrState)
            {
                case MacroStates.Play:
                    macroClock.Start();
                    long waittime = PlayMacroCue();
                    // Only the sign of the result is used: -1 means the macro has no more cues.
                    if (waittime < 0) 
                        StopMacro();
                    break;
                case MacroStates.Stop:
                    macroClock.Stop();
                    // Moving straight to Waiting makes the Stop work run once instead of on every
                    // tick.
                    macroCurrState = MacroStates.Waiting;
                    break;
                case MacroStates.Pause:
                    macroClock.Pause();
                    break;
                case MacroStates.Waiting:
                default:
                    break;
            }
            UpdateMacroPlayCountdown();
        }

        /// <summary>
        /// Fires every cue whose time is within 1 ms of the macro clock and returns the
        /// milliseconds until the next one, or -1 when the cues run out. Starting waittime at -1
        /// makes the loop run at least once. For example, at clock 5000 with cues at 4990, 5000 and
        /// 5800, the first two fire in this call and it returns 800.
        /// </summary>
        private long PlayMacroCue()
        {
            long waittime = -1;
            long firetime;
            while (waittime <= 0)
            {
                // The lock is held for one check-and-fire step at a time, so the current-cue
                // position cannot change between reading the firing time and firing the cue.
                lock (macroScriptLock)
                {
                    firetime = GetCurrentMacroFiringTime();
                    if (firetime == -1) return -1;
                    waittime = firetime - macroClock.GetTimeMS();
                    if (waittime <= 1)
                    {
                        FireCue();
                        firetime = GetNextMacroFiringTime();
                        if (firetime == -1) return -1;
                        waittime = firetime - macroClock.GetTimeMS();
                        // A cue already overdue is clamped to 0, which keeps the loop going so it
                        // fires in this same call rather than waiting for the next tick.
                        waittime = (waittime < 0) ? 0 : waittime;
                    }
                }
            }
            return waittime;
        }

        #endregion
    }
}
