/*
 * Loads a script table from disk, shows its rows in the show list view, sets up the MIDI keypad,
 * and drives playback of cues through the field controllers. A new path goes through
 * SetScriptFilePath and IndicateNewFileAvailable to ReloadScript. ReloadScript calls
 * LoadScriptFile, which fills scriptFile, sends each controller its own script and snapshots the
 * rows into listScript, and then ViewScriptFile rebuilds the list view. InitShowTab starts two
 * WinForms timers: one repaints fired rows through RefreshScriptList, and the other calls
 * DoShowWork every 100 ms. While showCurrState is Play, DoShowWork moves showCurrFiringIndex
 * forward against clock. The transport methods send play, pause, stop, sync and refire to the
 * controllers in FCNames, and the refreshInProgress flag keeps the refresh timer from running
 * while the list view is being rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using log4net;
using log4net.Config;
using Multimedia.Midi;
using System.Net.NetworkInformation;

namespace BraleLio
{
    public partial class Form1 : Form
    {

        /// <summary>
        /// Does nothing while armed and asks for confirmation first. On OK, the chosen path goes to
        /// the text box, the INI and SetScriptFilePath, which forces a reload.
        /// </summary>
        void SettingsFileOpenClick(object sender, EventArgs e)
        {
            if (isARMED()) return;
            DialogResult dlgResult = MessageBox.Show(RM.GetString("STR_WarnLoadNewScript"), RM.GetString("STR_TitleLoadNewShow"), MessageBoxButtons.YesNo);
            if (dlgResult == DialogResult.No) return;

             // Offers .tbi script tables first, with an all-files entry as the fallback.
             openFileDialog1.Filter = "Script table (*.tbi)|*.tbi|All files (*.*)|*.*";
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                Log.Info("User selected new script file " + openFileDialog1.FileName);
                textScriptPath.Text = openFileDialog1.FileName;
                utils.IniUpdate(FDUtilities.IniKeys.ScriptFileName, textScriptPath.Text);
                SetScriptFilePath(textScriptPath.Text);
            }
        }

        /// <summary>
        /// TryParse leaves rate at 0 on bad text, so the clamp lifts it to 100. For example, "50"
        /// becomes 100, "abc" becomes 0 and then 100, and "9000" becomes 5000. The INI gets the raw
        /// text while the timer gets the clamped value, which is why InitShowTab clamps again when
        /// it reads the INI.
        /// </summary>
        void SettingsRefreshRateTextChanged(object sender, EventArgs e)
        {
            int rate;
            int.TryParse(textRefreshRate.Text, out rate);
            if (rate < 100) rate = 100;
            if (rate > 5000) rate = 5000;
            utils.IniUpdate(FDUtilities.IniKeys.ListRefreshRate, textRefreshRate.Text);
            listRefreshRate = rate;
            scriptRefresh.Interval = listRefreshRate;
            Log.Info("listRefreshRate changed to " + textRefreshRate.Text);
        }

        /// <summary>
        /// Does nothing until formLoaded is set, so setting the check box during form setup does
        /// not write to the INI.
        /// </summary>
        void SettingsSetFirstTimeCheckChanged(object sender, EventArgs e)
        {
            if (!formLoaded) return;
            bool firstTime = chkFirstTime.Checked;
            _isFirstTimeWiz = firstTime;
            utils.IniUpdate(FDUtilities.IniKeys.FirstTimeWiz, firstTime.ToString());
            Log.Info("First Time Wiz flag changed to " + firstTime.ToString());
            // Turning the flag on resets every per-area first-time flag to True. Turning it off
            // clears only the main flag and leaves the per-area flags as they are.
            if (_isFirstTimeWiz)
            {
                utils.IniUpdate(FDUtilities.IniKeys.FirstTimeWiz, "True");
                utils.IniUpdate(FDUtilities.IniKeys.FirstTimeSettings, "True");
                utils.IniUpdate(FDUtilities.IniKeys.FirstTimeSystem, "True");
                utils.IniUpdate(FDUtilities.IniKeys.FirstTimeFireControl, "True");
                utils.IniUpdate(FDUtilities.IniKeys.FirstTimeShow, "True");
                utils.IniUpdate(FDUtilities.IniKeys.FirstTimeMacros, "True");
                utils.IniUpdate(FDUtilities.IniKeys.FirstTimeLockouts, "True");
            }
        }

        void textFirePIN_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Only allow control characters and digits
            if (!(char.IsControl(e.KeyChar) || char.IsDigit(e.KeyChar)))
            {
                // If it isn't, set e.Handled to true.
                e.Handled = true;
            }

        }

        // ScriptFile file has been changed
        private void scriptFile_Changed(object sender, EventArgs e)
        {
            // Subscribed to scriptFile.Changed once, when LoadScriptFile first creates scriptFile.
            IndicateNewFileAvailable();
        }

        // The specified script path has changed. Set the strings and indicate the change
        public void SetScriptFilePath(string script)
        {
            // forceScriptLoad makes IndicateNewFileAvailable reload even with auto-load unchecked,
            // and makes ReloadScript clear the controller names first.
            tbiFilePath = script;
            forceScriptLoad = true;
            IndicateNewFileAvailable();
        }

        // Something like the specificed script path has changed. Cause the UI to reflect that, and if autoload is enabled, enable it too
        public void IndicateNewFileAvailable()
        {
            // Invoke runs the delegate on the form's UI thread and blocks the caller until it
            // finishes, so this method can be called from a thread other than the UI thread.
            this.Invoke((MethodInvoker)delegate
            {
                bool armed = isARMED();
                if (!armed)
                {
                    // A reload happens only when not armed and either forced or auto-load is on.
                    // In every other case the change is only flagged in yellow. forceScriptLoad
                    // then stays true, so the next ReloadScript still clears the controller names.
                    if ((forceScriptLoad == true) || (checkAutoLoadScript.Checked == true))
                    {
                        ReloadScript();
                        SetTabColor(tabSetting, tabBackColor);
                        return;
                    }
                }

                // Marks the settings tab and the reload button yellow so the user knows a manual
                // reload is pending.
                uiStatus2("CHANGE!", Color.Black, Color.Yellow);
                SetTabColor(tabSetting, Color.Yellow);
                SetGradientButtonYellow(btnReloadScript, "");
            });
        }

        /// <summary>
        /// The order matters. LoadScriptFile must fill scriptFile and listScript before the view,
        /// disabled-row, lockout and macro loaders read them. forceScriptLoad is cleared only at
        /// the end, after ClearFCNames and LoadFCNames have both had their chance to run.
        /// </summary>
        public void ReloadScript()
        {
            if (forceScriptLoad == true)
            {
                ClearFCNames();
            }

            LoadScriptFile();
            ViewScriptFile();
            ViewMacroScriptFile();

            RefreshShowDisabledRows();
            RefreshMacroDisabledRows();
            LoadPOSLockouts();
            LoadMODLockouts();
            LoadPresetLockouts();
            LoadMacros();
            LoadFCNames();
            forceScriptLoad = false;
        }


        // Try to load the file specified by script, which should be a path, minus the actual file name itself.
        public void LoadScriptFile()
        {
            // scriptFile is created once and reused on every later load, so the Changed handler is
            // attached only once.
            if (scriptFile == null)
            {
                // this object did not previously exist
                scriptFile = new ScriptFile();
                scriptFile.Changed += new ScriptFile.ChangedEventHandler(scriptFile_Changed);
            }

            {
                // clear old data
                scriptFile.ControllerNames.Clear();
                // Emptying every collection first means a failed or skipped load leaves an empty
                // script rather than the previous one.
                scriptFile.FDScripts.Clear();
                scriptFile.Macros.Clear();
                scriptFile.POSLockouts.Clear();
                scriptFile.MODLockouts.Clear();
                scriptFile.PresetLockouts.Clear();
                scriptFile.RawScript.Clear();
            }

            // clear any existing status messages
            uiStatus2("");

            // When the path is blank, no load is tried. The collections stay empty and listScript
            // becomes an empty list.
            if (String.IsNullOrWhiteSpace(tbiFilePath) == false)
            {  // only if we have some non-blank chars
            
                // A false return from ScriptFile.LoadScriptFile is turned into an exception, so
                // both kinds of failure share the catch. The catch clears tbiFilePath, so later
                // reloads skip loading until a new path is set.
                try // to load in the new script
                {
                    string path = System.IO.Path.GetDirectoryName(tbiFilePath); // get the folder of the file's path
                    string filename = System.IO.Path.GetFileName(tbiFilePath);
                    scriptFile.scriptFilePath = path;
                    scriptFile.scriptFilename = filename;
                    if (!scriptFile.LoadScriptFile(true))
                        throw new System.IO.InvalidDataException(tbiFilePath);
                    uiStatus2("Script Loaded", Color.Black, Color.Green); // update the UI
                }
                catch // setting the new filename didn't work for some reason
                {
                    tbiFilePath = null;
                    uiStatus2("Trouble loading script", Color.White, Color.Red);
                }
            }

            // Each non-null controller receives the script found in FDScripts under its own
            // GetName(), including after a failed load, when FDScripts has just been cleared.
            foreach (IFieldController fc in FCNames.Values)
            {
                if (fc != null)
                {
                    fc.DownloadScriptToController(scriptFile.FDScripts[fc.GetName()]);
                }
            }
            // listScript is a separate list built from RawScript. It is the list that playback
            // timing and manual firing walk by showCurrFiringIndex.
            listScript = scriptFile.RawScript.ToList<ScriptFile.SDScriptRow>();

        }

        void SettingsMidiSetupClick(object sender, EventArgs e)
        {

            SettingsMidiSetup();

        }

        /// <summary>
        /// mappingMidi stays true while the setup dialog is open, which makes
        /// midiKeypad_SystemMidiKeyEvent ignore keys pressed during mapping. The finally block
        /// re-enables the buttons and clears the flag even if the dialog throws.
        /// </summary>
        private void SettingsMidiSetup()
        {
            mappingMidi = true;
            try
            {
                MidiSetup setup = new MidiSetup(this);
                setup.AudioDeviceID = _midiAudioOutputID;
                setup.InputDeviceID = _midiKeypadInputID;
                setup.OutputDeviceID = _midiKeypadOutputID;

                DialogResult result = setup.ShowDialog();

                if (result == DialogResult.OK)
                {
                    SetupMidiDevices(setup);
                }
            }
            finally
            {
                EnableMacroButtons();
                EnableLockButtons();
                mappingMidi = false;
            }
        }


        /// <summary>
        /// Reacts only to NoteOn messages. The channel and note are looked up in the keypad's key
        /// map, and the mapped feature number picks the transport action.
        /// </summary>
        private void midiKeypad_SystemMidiKeyEvent(object sender, Multimedia.Midi.ChannelMessageEventArgs e)
        {
            if (mappingMidi) return;
            var command = e.Message.Command;
            var channel = e.Message.MidiChannel;
            var note = e.Message.Data1;

            if (command == ChannelCommand.NoteOn)
            {
                var map = midiKeypad.GetMidiKeyMap(channel, note);
                TriggerSystemButton(map.FDFeature.Feature);
            }
        }


        void SystemCreateDMXDevice()
        {
            dlgDMXDevices dlg = new dlgDMXDevices(this);

            dlg.ShowDialog();

        }


        /// <summary>
        /// Maps a system-key feature number to the same handler as the matching on-screen button.
        /// Unmatched numbers do nothing. The shown click handlers ignore their sender and event
        /// arguments, so passing null is harmless for them.
        /// </summary>
        private void TriggerSystemButton(int button)
        {
            switch (button)
            {
                case (int)MIDI_CONSTANTS.system_key.ENABLE:
                    {
                        // ENABLE toggles the interlock. Turning it on has an effect only while
                        // btnInterlock is enabled, as ShowSetInterlock requires.
                        bool setting = !_isInterlockPressed;
                        ShowSetInterlock(setting);
                    }
                    break;
                case (int)MIDI_CONSTANTS.system_key.PLAY:
                    ShowPlayClick(null, null);
                    break;
                case (int)MIDI_CONSTANTS.system_key.PAUSE:
                    ShowPauseClick(null, null);
                    break;
                case (int)MIDI_CONSTANTS.system_key.STOP:
                    ShowStopClick(null, null);
                    break;
                case (int)MIDI_CONSTANTS.system_key.CTRL:
                    FireCtrlEnableFireClick(null, null);
                    break;
                case (int)MIDI_CONSTANTS.system_key.HOLD:
                    ShowHoldFireClick(null, null);
                    break;
            }
            return;
        }



        /// <summary>
        /// Saves the three chosen device IDs and writes them to the INI. It then closes any current
        /// keypad, groups first and then the device, and builds a new one. An input named exactly
        /// "APC MINI" gets an APCMini and anything else gets a MidiKeyboard. The key map, button
        /// groups and event handlers are set up only when the new device's input opened.
        /// </summary>
        public void SetupMidiDevices(MidiSetup dlg)
        {
            _midiAudioOutputID = dlg.AudioDeviceID;
            _midiKeypadInputID = dlg.InputDeviceID;
            _midiKeypadOutputID = dlg.OutputDeviceID;

            utils.IniUpdate(FDUtilities.IniKeys.MidiAudioOutputID, dlg.AudioDeviceID.ToString());
            utils.IniUpdate(FDUtilities.IniKeys.MidiKeypadInputID, dlg.InputDeviceID.ToString());
            utils.IniUpdate(FDUtilities.IniKeys.MidiKeypadOutputID, dlg.OutputDeviceID.ToString());

            try
            {
                // close any existing ones
                if (midiKeypad != null)
                {
                    midiKeypad.MidiCloseGroup(MIDI_BUTTON_GROUPS.Macro);
                    midiKeypad.MidiCloseGroup(MIDI_BUTTON_GROUPS.Lock);
                    midiKeypad.MidiCloseGroup(MIDI_BUTTON_GROUPS.System);
                    midiKeypad.Close();
                }

                // See if it is an APC
                if (dlg.InputDeviceName == "APC MINI")
                    midiKeypad = new APCMini(_midiKeypadInputID, _midiKeypadOutputID, utils);
                else
                    midiKeypad = new MidiKeyboard(_midiKeypadInputID, _midiKeypadOutputID, utils);

                // loaded successfully?
                if (midiKeypad != null && midiKeypad.IsInputOpen())
                {
                    string path = utils.IniGetValue(FDUtilities.IniKeys.KeymapLayoutPath);
                    midiKeypad.LoadFromDisk(path);
                    midiKeypad.MidiOpenGroup(MIDI_BUTTON_GROUPS.Macro);
                    midiKeypad.MidiOpenGroup(MIDI_BUTTON_GROUPS.Lock);
                    midiKeypad.MidiOpenGroup(MIDI_BUTTON_GROUPS.System);
                    // The handlers are attached to the new keypad object. The old object's
                    // subscriptions are not touched here once it is replaced.
                    midiKeypad.ChannelMessageReceivedEvent += new EventHandler<ChannelMessageEventArgs>(midiKeypad_ChannelMessageReceived);
                    midiKeypad.MacroMidiKeyEvent += new EventHandler<ChannelMessageEventArgs>(midiKeypad_MacroMidiKeyEvent);
                    midiKeypad.LockMidiKeyEvent += new EventHandler<ChannelMessageEventArgs>(midiKeypad_LockMidiKeyEvent);
                    midiKeypad.SystemMidiKeyEvent += new EventHandler<ChannelMessageEventArgs>(midiKeypad_SystemMidiKeyEvent);
                }
            }
            catch (Exception ex)
            {
                // After an exception, a plain MidiKeyboard is created, but without loading the key
                // map, opening groups or attaching handlers.
                Log.Error("SetupMidiDevices exception: ", ex);
                // that didn't work, so we'll assume it's a regular keyboard
                midiKeypad = new MidiKeyboard(_midiKeypadInputID, _midiKeypadOutputID, utils);
            }

            // That auto assigned the device if it was an APC Mini, so copy that info back out
            dlg.Midi = midiKeypad;
        }

        /// <summary>
        /// Reads the note and command from each channel message but does nothing further with them.
        /// </summary>
        private void midiKeypad_ChannelMessageReceived(object sender, ChannelMessageEventArgs e)
        {
            int note = e.Message.Data1; var command = e.Message.Command;
        }



        /// <summary>
        /// Starts with every transport button disabled except Clear Fired List. UpdateShowButtons
        /// later enables the others once a script is loaded and the system is armed.
        /// </summary>
        void InitShowTab()
        {
            // Set button availability
            EnableGradientButton(btnFire, false, "", ButtonColors.Gold);
            EnableGradientButton(btnHoldFire, false, "", ButtonColors.Gold);
            EnableGradientButton(btnPlay, false, "", ButtonColors.Gold);
            EnableGradientButton(btnPause, false, "", ButtonColors.Gold);
            EnableGradientButton(btnInterlock, false, "", ButtonColors.Gold);
            EnableGradientButton(btnClearFiredList, true, "", ButtonColors.Gold);

            //Start update loop for view of script file status
            scriptRefresh = new System.Windows.Forms.Timer();
            // The Tick handler is attached before Start, so the first tick already reaches
            // RefreshScriptList.
            scriptRefresh.Tick += new EventHandler(RefreshScriptList);
            scriptRefresh.Enabled = true;
            textRefreshRate.Text = utils.IniGetValue(FDUtilities.IniKeys.ListRefreshRate);
            // A missing INI value defaults to 500 ms. The value is clamped to 100–5000 ms, as the
            // text box's own change handler does.
            if (String.IsNullOrEmpty(textRefreshRate.Text)) textRefreshRate.Text = "500";
            int.TryParse(textRefreshRate.Text, out listRefreshRate);
            if (listRefreshRate < 100) listRefreshRate = 100;
            if (listRefreshRate > 5000) listRefreshRate = 5000;
            scriptRefresh.Interval = listRefreshRate;
            scriptRefresh.Start();



            //Start background worker process for scriptured show playback control
            bgShowWorkerTimer = new System.Windows.Forms.Timer();
            bgShowWorkerTimer.Tick += new EventHandler(DoShowWork);
            // A 100 ms tick bounds playback timing: PlayNextCue advances at most one row per tick,
            // so a cue can be marked up to about one interval late.
            bgShowWorkerTimer.Interval = 100;
            bgShowWorkerTimer.Enabled = true;
            bgShowWorkerTimer.Start();
        }


        /// <summary>
        /// Stops both timers but keeps them, so InitShowTab builds new ones if it runs again.
        /// </summary>
        public void CloseShowTab()
        {
            Log.Info("Closing Show Tab");
            bgShowWorkerTimer.Stop();
            scriptRefresh.Stop();
        }

        // Background thread control method for show playback
        public void DoShowWork(object sender, EventArgs e)
        {

            // In Play, every tick restarts the clock and advances through PlayNextCue. Stop runs
            // clock.Stop once and then moves to Waiting, so later ticks do nothing. Pause pauses
            // the clock on every tick and never advances the index.
            switch (showCurrState)
            {
                case ShowStates.Play:
                    clock.Start();
                    int timeToNext = PlayNextCue();
                    // if  timeToNext < 0 then we're at the end of the script
                    if (timeToNext < 0)
                    {
                        // At the end of the script, StopScript sets the Stop state, and the next
                        // tick stops the clock and moves to Waiting.
                        StopScript();
                    }
                    break;
                case ShowStates.Stop:
                    clock.Stop();
                    showCurrState = ShowStates.Waiting;
                    break;
                case ShowStates.Pause:
                    clock.Pause();
                    break;
            }
        }

        // Play the next SCRIPTCELL at the right time. Wait the remaining time until it gets there
        // The return value is used as an error check by the caller to determine if the script has been completed
        int PlayNextCue()
        {
            // Moves the index forward when the current row is due and returns the milliseconds
            // until the row after it, or -1 past the end. For example, a row at 5000 with the
            // clock at 4999 gives 1, which counts as due. The index then advances, and a next row
            // at 7000 gives 2001. This method sends nothing to the controllers; it only tracks
            // where they should be.
            int timeToNext = -1;
            long nextFiringTime = GetCurrentFiringTime();
            if (nextFiringTime == -1) return (-1);
            timeToNext = (int)(nextFiringTime - clock.GetTimeMS());

            // When two rows share a time, the second gives a negative value after the advance,
            // which is clamped to 0. The next tick then advances past it as well.
            if (timeToNext <= 1)
            {
                // Recompute the countdown end from the cue now due, then advance. That way the
                // display counts toward the next playable cue after it.
                SetCountDownIndex(showCurrFiringIndex);
                IncrementFiringIndex();

                nextFiringTime = GetCurrentFiringTime();
                if (nextFiringTime == -1) return (-1);
                timeToNext = (int)(nextFiringTime - clock.GetTimeMS());
                // should only happen if double clicking on the table
                timeToNext = (timeToNext < 0) ? 0 : timeToNext;
            }

            return (timeToNext);
        }

        // Query the FireController for the cue firing time. If there is no controller, or no file loaded, return -1
        long GetCurrentFiringTime()
        {
            // Returns -1 when there is no list or the index is past the end. A failed TryParse
            // sets the value to 0, so a row with a non-numeric MS reads as time 0 and counts as
            // already due.
            long nextFiringTime = -1;
            if (listScript != null)
                if (showCurrFiringIndex < listScript.Count) // when the script is over, our starting point is greater than script length, thus !!BOOM!!
                    long.TryParse(listScript[showCurrFiringIndex]["MS"], out nextFiringTime);
            return (nextFiringTime);
        }

        /// <summary>
        /// Reads the time of the row after the current one. It returns -1 when the current row is
        /// the last one or beyond it, and 0 when that row's MS does not parse.
        /// </summary>
        long GetNextFiringTime()
        {
            if (listScript == null) return (-1);
            long nextFiringTime = -1;
            if (showCurrFiringIndex < listScript.Count - 1) // when the script is over, our starting point is greater than script length, thus !!BOOM!!
                long.TryParse(listScript[showCurrFiringIndex + 1]["MS"], out nextFiringTime);
            return (nextFiringTime);
        }

        /// <summary>
        /// Allows the index to grow up to listScript.Count + 1. For example, with 10 rows it
        /// increments while the index is below 11. Callers compare against Count to detect the end.
        /// </summary>
        int IncrementFiringIndex()
        {
            if (showCurrFiringIndex < (listScript.Count + 1))
            {
                showCurrFiringIndex++;
            }
            return (showCurrFiringIndex);
        }


        // Play the next SCRIPTCELL immediately
        void FireCueAndAdvance()
        {
            // Manual mode: the current row fires on each controller whose name matches the row's
            // CONTROL text and that has a script loaded. The clock is then synced to that row's
            // time, the index advances, and the end time becomes the next row's time. For example,
            // with row 3 at 12000 and row 4 at 15000, the clock goes to 12000, the index to 4 and
            // the end time to 15000.
            if ((listScript == null) || (showCurrFiringIndex >= listScript.Count)) return;

            clock.Start();
            string controlName = listScript[showCurrFiringIndex]["CONTROL"];
            // A blank CONTROL cell is matched against a controller named "<blank>", the same
            // substitution ShowScriptDoubleClick uses.
            if (string.IsNullOrWhiteSpace(controlName)) controlName = "<blank>";
            foreach (IFieldController fc in FCNames.Values)
            {
                if ((fc != null) && (controlName == fc.GetName()) && (fc.isScriptFileLoaded() == true))
                {   // found a valid firecontroller that has our script
                    fc.FireCueAndAdvance();
                }
            }
            // Update the clock
            clock.SyncTime(GetCurrentFiringTime());
            // Increase the event cursor
            IncrementFiringIndex();
            clock.SetEndTime(GetCurrentFiringTime());
        }

        // Enable or Disable main transport controls depending on system state
        // also update the dynamic labels of the transport buttons
        void UpdateShowButtons()
        {
            // With no script loaded or the system not armed, the interlock is released and the
            // interlock, play and pause buttons are disabled. Otherwise the play and pause labels
            // and their enabled state follow the playback mode: auto gives play or pause depending
            // on _isPlaying, manual gives Fire and Refire, and any other mode disables both.
            bool armed = isARMED();
            SetHoldFireButtonText();

            if ((isScriptFileLoaded() == false) || (armed == false))
            {
                ShowSetInterlock(false);
                EnableGradientButton(btnInterlock, false, "");
                EnableGradientButton(btnPlay, false, "");
                EnableGradientButton(btnPause, false, "");
                return;
            }

            if (btnInterlock.Enabled == false) EnableGradientButton(btnInterlock, true, "");

            if (playbackMode == PLAYBACK_MODE.PLAYBACK_AUTO)
            {
                if (_isPlaying)
                {   // disable play, enable restart label, and disable pause
                    EnableGradientButton(btnPlay, false, RM.GetString("STR_AutoFire"));
                    EnableGradientButton(btnPause, true, RM.GetString("STR_Pause"));
                }
                else
                {   // disable restart label, enable play, and disable pause
                    EnableGradientButton(btnPlay, true, RM.GetString("STR_AutoFire"));
                    EnableGradientButton(btnPause, false, RM.GetString("STR_Pause"));
                }
            }
            else if (playbackMode == PLAYBACK_MODE.PLAYBACK_MANUAL)
            {
                EnableGradientButton(btnPlay, true, RM.GetString("STR_Fire"));
                EnableGradientButton(btnPause, true, RM.GetString("STR_Refire"));
            }
            else
            {
                EnableGradientButton(btnPlay, false, RM.GetString("STR_Play"));
                EnableGradientButton(btnPause, false, RM.GetString("STR_Pause"));
            }
        }

        /// <summary>
        /// Pressing the interlock only takes effect while btnInterlock is enabled. Releasing it
        /// always clears the flag, and the button is colored gold if enabled or gray if not.
        /// </summary>
        private void ShowSetInterlock(bool on)
        {
            if (on)
            {
                if (btnInterlock.Enabled)
                {
                    _isInterlockPressed = true;
                    SetGradientButtonGreen(btnInterlock, "");
                }
            }
            else
            {
                _isInterlockPressed = false;
                if (btnInterlock.Enabled) SetGradientButtonGold(btnInterlock, "");
                else SetGradientButtonGray(btnInterlock, "");
            }
        }


        // Set the Hold Fire Message to all controllers.
        void SetHoldFire(bool on)
        {
            // The flag is set for the form first, then sent only to controllers that report
            // hold-fire support. Other controllers never receive it.
            _isHOLDFIRE = on;
            foreach (IFieldController fc in FCNames.Values)
            {
                if ((fc != null) && (fc.doesSupportHoldFire() == true))
                {
                    fc.SetHoldFire(on);
                }
            }
            UpdateStatus1();
            SetHoldFireButtonText();
        }

        // Change the text to say Hold Fire or Holding....
        private void SetHoldFireButtonText()
        {
            // When not armed, the button is disabled regardless of the hold state. When armed, the
            // text and color show whether hold fire is active.
            if (!isARMED())
            {
                EnableGradientButton(btnHoldFire, false, RM.GetString("STR_HoldFire"), ButtonColors.Gold);
            }
            else if (isHoldFire())
            {
                EnableGradientButton(btnHoldFire, true, RM.GetString("STR_Holding"), ButtonColors.Yellow);
            }
            else
            {
                EnableGradientButton(btnHoldFire, true, RM.GetString("STR_HoldFire"), ButtonColors.Gold);
            }
        }

        /// <summary>
        /// Skipped while refreshInProgress is set. Exceptions are swallowed so that one failed
        /// refresh does not interrupt later ticks.
        /// </summary>
        void RefreshScriptList(object sender, EventArgs e)
        {
            if (refreshInProgress == true) return;

            try
            {
                List<int> localCopyFired = GetFCFiredIndexes(); // get a list of the FC's firedIndex

                RefreshShowFiredRows(localCopyFired); // Put them in the listView
                RefreshMacroFiredRows(localCopyFired);
            }
            catch
            {
            }
        }


        // This method will find a new end time from the provided starting point.
        void SetCountDownIndex(int index)
        {
            // Reads from scriptFile.RawScript rather than listScript. It looks forward from index
            // for the first row that is neither locked nor disabled and has a strictly later time,
            // and sets that as the countdown end. For example, with rows at 1000, 1000 (locked),
            // 1000 and 2500, index 0 gives an end of 2500. An out-of-range index, an unparsable
            // start time or no later row leaves the end time unchanged.
            List<ScriptFile.SDScriptRow> listLocal = scriptFile.RawScript.ToList<ScriptFile.SDScriptRow>(); ;
            if ((index < 0) || (index >= listLocal.Count))
            {
                // invalid index
                return;
            }

            int endIndex = listLocal.Count - 1;
            long currTime = -1;
            if (long.TryParse(listLocal[index]["MS"], out currTime) == false)
            {
                // invalid time in the script
                return;
            }

            if (index < endIndex)
            {
                while (index < endIndex)
                {
                    index++;
                    long nextTime = -1;
                    long.TryParse(listLocal[index]["MS"], out nextTime);

                    if ((listLocal[index].isLocked == false) && (listLocal[index].isDisabled == false) && (nextTime > currTime))
                    {
                        // we have a good next time
                        clock.SetEndTime(nextTime);
                        return;
                    }
                }
            }
            //No next time found. Let end time remain as is.
        }


        // START TRANSPORT CONTROL FUNCTIONS
        private void beginPlaying()
        {
        }
        private void beginPausing()
        {
        }
        private void beginStopping()
        {
            UpdateShowButtons();
        }

        /// <summary>
        /// Play is refused with a beep and a message unless the interlock button is both enabled
        /// and pressed. The interlock stays pressed after play starts.
        /// </summary>
        void ShowPlayClick(object sender, EventArgs e)
        {
            if ((btnInterlock.Enabled == false) || (_isInterlockPressed == false))
            {
                utils.Beep();
                MessageBox.Show("You need to click the 'Enable' button or press the 'Ctrl' key before you can play the show");
                return;
            }
            else
            {
                Log.Info("btnPlay Clicked.  Resuming play.");
                PlayClick();
            }
        }

        /// <summary>
        /// Requires the system to be armed. Auto mode starts timed playback, manual mode fires one
        /// cue, and any other mode changes nothing but still refreshes the buttons.
        /// </summary>
        void PlayClick()
        {
            if (!isARMED()) return;

            if (playbackMode == PLAYBACK_MODE.PLAYBACK_AUTO)
            {
                PlayScript();
            }
            else if (playbackMode == PLAYBACK_MODE.PLAYBACK_MANUAL)
            {
                FireCueAndAdvance();
            }
            UpdateShowButtons();
        }

        // Start play when syn mode, does not check ctrl is enabled, does not check the interlock
        void SyncPlay(int offset)
        {
            // Only acts in sync mode. A negative offset skips the clock sync, so play resumes from
            // the current clock time.
            if (!isARMED()) return;

            if (playbackMode == PLAYBACK_MODE.PLAYBACK_SDSYNC)
            {
                if (offset >= 0) SyncClock(offset);
                PlayScript();
            }
        }


        void SetState(ShowStates newState)
        {
            showCurrState = newState;
        }

        void PlayScript()
        {
            clock.Start();
            // The countdown starts at the first cue from here that will fire, passing over
            // locked and disabled rows.
            int next = showCurrFiringIndex;
            while ((listScript != null) && (next < listScript.Count) && (listScript[next].isLocked || listScript[next].isDisabled)) next++;
            // If no playable row remains, the countdown end time is left as it was.
            long endTime;
            if ((listScript != null) && (next < listScript.Count) && long.TryParse(listScript[next]["MS"], out endTime))
                clock.SetEndTime(endTime);

            // Controllers with a script loaded start their own playback. Setting the Play state
            // afterwards makes DoShowWork begin moving showCurrFiringIndex to follow them.
            foreach (IFieldController fc in FCNames.Values)
            {
                if ((fc != null) && (fc.isScriptFileLoaded() == true))
                {
                    fc.PlayScript();
                }
            }
            _isPlaying = true;
            _isPausing = false;
            SetState(ShowStates.Play);
            uiPlaying();
            UpdateStatus1();
        }
        /// <summary>
        /// Pauses the clock and every loaded controller. Setting the Pause state makes DoShowWork
        /// stop advancing the index.
        /// </summary>
        void PauseScript()
        {
            clock.Pause();
            foreach (IFieldController fc in FCNames.Values)
            {
                if ((fc != null) && (fc.isScriptFileLoaded() == true))
                {
                    fc.PauseScript();
                }
            }
            _isPausing = true;
            _isPlaying = false;
            SetState(ShowStates.Pause);
            uiPausing();
            UpdateStatus1();
        }
        /// <summary>
        /// Does the same as PauseScript but only in sync mode, and it does not check whether the
        /// system is armed.
        /// </summary>
        void SyncPause()
        {
            if (playbackMode == PLAYBACK_MODE.PLAYBACK_SDSYNC)
            {
                clock.Pause();
                foreach (IFieldController fc in FCNames.Values)
                {
                    if ((fc != null) && (fc.isScriptFileLoaded() == true))
                    {
                        fc.PauseScript();
                    }
                }
                _isPausing = true;
                _isPlaying = false;
                SetState(ShowStates.Pause);
                uiPausing();
                UpdateStatus1();
            }
        }


        /// <summary>
        /// Stops the clock and every loaded controller. showCurrFiringIndex is not reset, and the
        /// Stop state is turned into Waiting by the next DoShowWork tick.
        /// </summary>
        void StopScript()
        {
            clock.Stop();
            foreach (IFieldController fc in FCNames.Values)
            {
                if ((fc != null) && (fc.isScriptFileLoaded() == true))
                {
                    fc.StopScript();
                }
            }
            _isPlaying = false;
            _isPausing = false;
            SetState(ShowStates.Stop);
            uiStopping();
            UpdateStatus1();
        }

        /// <summary>
        /// Does the same as StopScript but only in sync mode.
        /// </summary>
        void SyncStop()
        {
            if (playbackMode == PLAYBACK_MODE.PLAYBACK_SDSYNC)
            {
                clock.Stop();
                foreach (IFieldController fc in FCNames.Values)
                {
                    if ((fc != null) && (fc.isScriptFileLoaded() == true))
                    {
                        fc.StopScript();
                    }
                }
                _isPlaying = false;
                _isPausing = false;
                SetState(ShowStates.Stop);
                uiStopping();
                UpdateStatus1();
            }
        }

        /// <summary>
        /// Sets the form's clock and sends the same time to every non-null controller, whether or
        /// not it has a script loaded.
        /// </summary>
        void SyncClock(long ms)
        {
            clock.SyncTime(ms);
            foreach (IFieldController fc in FCNames.Values)
            {
                if (fc != null)
                {
                    fc.SetClockSync(ms);
                }
            }
        }

        /// <summary>
        /// Asks every non-null controller to refire, with no check that a script is loaded.
        /// </summary>
        void RefireCue()
        {
            foreach (IFieldController fc in FCNames.Values)
            {
                if (fc != null)
                {
                    fc.RefireCue();
                }
            }
        }

        void ShowPauseClick(object sender, EventArgs e)
        {
            Log.Info("btnPause Clicked.  Pausing script playback.");
            PauseClick();
        }

        /// <summary>
        /// In manual mode the pause button is labeled Refire by UpdateShowButtons, which is why it
        /// calls RefireCue there.
        /// </summary>
        void PauseClick()
        {
            if (!isARMED()) return;

            if (playbackMode == PLAYBACK_MODE.PLAYBACK_AUTO)
            {
                PauseScript();
            }
            else if (playbackMode == PLAYBACK_MODE.PLAYBACK_MANUAL)
            {
                RefireCue();
            }
            UpdateShowButtons();
        }


        // User Double clicked on a target line in the Show list
        void ShowScriptDoubleClick(object sender, EventArgs e)
        {
            Log.InfoFormat("ListView - New line double clicked {0}", e);
            ListView listView = sender as ListView;
            // The list view index can be used as the script row index because ViewScriptFile adds
            // exactly one item per row, in order.
            int index = listView.FocusedItem.Index;
            ListViewItem item = listView.Items[index];

            // Get the data about the script row that was double clicked
            long nextFiringTime = -1;
            string contName = null;
            string address = null;
            string module = null;
            string pinNum = null;

            // The time column name depends on the script format. FIRE TIME holds hh:mm:ss.mmm
            // text, TIME holds HH:MM:SS:FF text; MS holds milliseconds.
            if (listView.Columns.ContainsKey("FIRE TIME"))
            {   // we're using the EIC script file
                string fireTime = item.SubItems[listView.Columns["FIRE TIME"].Index].Text;
                nextFiringTime = ScriptFile.GetMSfromHHMMSSMS(fireTime);
            }
            else if (listView.Columns.ContainsKey("MS"))
            {   // we're using the FD script file
                string msText = item.SubItems[listView.Columns["MS"].Index].Text;
                long.TryParse(msText, out nextFiringTime);
            }
            else if (listView.Columns.ContainsKey("TIME"))
            {   // we're using the STARFX script file
                string timeText = item.SubItems[listView.Columns["TIME"].Index].Text;
                nextFiringTime = ScriptFile.GetMSfromHHMMSSFF(timeText);
            }
            // These columns are optional and stay null when the loaded format does not have them.
            if (listView.Columns.ContainsKey("CONTROL")) contName = item.SubItems[listView.Columns["CONTROL"].Index].Text;
            if (listView.Columns.ContainsKey("ADDR")) address = item.SubItems[listView.Columns["ADDR"].Index].Text;
            if (listView.Columns.ContainsKey("MODULE")) module = item.SubItems[listView.Columns["MODULE"].Index].Text;
            if (listView.Columns.ContainsKey("PIN")) pinNum = item.SubItems[listView.Columns["PIN"].Index].Text;


            // Set the new scheduled firing index
            showCurrFiringIndex = index;
            if (nextFiringTime >= 0)
            {
                // Syncing the clock and controllers to the row's time makes playback resume from
                // this row, and the countdown then points at the next playable row after it.
                SyncClock(nextFiringTime);
                SetCountDownIndex(index);
            }


            // Use the new line
            if (String.IsNullOrWhiteSpace(contName)) contName = "<blank>";
            comboManualFireFC.Text = contName;


            // If the new target is a PD cue, we'll use the Address column, otherwise the Module/Pin
            if ((FCNames.ContainsKey(contName) == true) && (FCNames[contName] is PDFieldController))
            {   // target is legacy PD
                // For PD controllers the trimmed ADDR text is split: its first two characters
                // become the module and its last character becomes the pin. For example, "0127"
                // gives module "01" and pin "7".
                if (!String.IsNullOrEmpty(address))
                {
                    textModule.Text = address.Trim().Substring(0, 2);
                    textPin.Text = address.Trim().Substring((address.Trim().Length - 1), 1);
                }
            }
            else
            {
                if (!String.IsNullOrWhiteSpace(module)) textModule.Text = module;
                if (!String.IsNullOrWhiteSpace(pinNum)) textPin.Text = pinNum;
            }
            // Refreshes the manual-fire controls now that the controller, module and pin boxes
            // hold the new row's values.
            EnableManualFire();
        }




        void ShowStopClick(object sender, EventArgs e)
        {
            // HaltSystem runs before StopScript, so the system is halted before playback state is
            // reset.
            Log.Info("btnSTOP Clicked.  We have HALTED the system.");
            HaltSystem();
            StopScript();
        }

        void ShowHoldFireClick(object sender, EventArgs e)
        {
            // Toggles hold fire. SetHoldFire also updates the status line and the button text.
            if (isHoldFire() == true)
            {
                Log.Info("btnHoldFire Clicked.  No longer holding fire.");
                SetHoldFire(false);
            }
            else
            {
                Log.Info("btnHoldFire Clicked.  HOLD FIRE is in place");
                SetHoldFire(true);
            }
        }

        // END TRANSPORT FUNCTIONS


        // START SCRIPT FUNCTIONS
        void ViewScriptFile()
        {
            // Setting refreshInProgress makes RefreshScriptList skip its work until the finally
            // block clears the flag.
            refreshInProgress = true;
            List<ScriptFile.SDScriptRow> listLocal;
            List<string> presetLockouts;
            int i = 0;
            try
            {

                listLocal = scriptFile.RawScript.ToList<ScriptFile.SDScriptRow>();
                presetLockouts = scriptFile.PresetLockouts;
                Log.InfoFormat("GetScriptFile: FireController returned script with {0} lines.", listLocal.Count);
                uiProgressLabel(RM.GetString("STR_LoadingScript") + "...");
                uiSetProgressBarMax(listLocal.Count);

                Log.Info("GetScriptFile: Begin ListView Update");
                listViewScript.BeginUpdate();

                Log.Info("GetScriptFile: Begin constructing new ListView...");
                Log.InfoFormat("GetScriptFile: Fire Controller RawScript.length = {0}", listLocal.Count);

                // Set all columns on list view control
                listViewScript.Columns.Clear();
                listViewScript.Items.Clear();

                Log.Info("GetScriptFile: Constructing Header Columns");
                // One header is added for each visible column, with width -2 so that it sizes to
                // its header text. When preset lockouts exist, columns LOCK1 to LOCK8 are titled
                // with presetLockouts entries 0 to 7 instead of their own names.
                foreach (ScriptFile.SDScriptColumn col in ScriptFile.ColumnData)
                {
                    if (col.isVisible == true)
                    {
                        // then it's showable
                        if (presetLockouts.Count > 0)
                        {   // Then they exist and we should decorate the column of the same name
                            if (col.ColumnName == "LOCK1")
                            {
                                listViewScript.Columns.Add(presetLockouts[0], presetLockouts[0], -2);
                            }
                            else if (col.ColumnName == "LOCK2")
                            {
                                listViewScript.Columns.Add(presetLockouts[1], presetLockouts[1], -2);
                            }
                            else if (col.ColumnName == "LOCK3")
                            {
                                listViewScript.Columns.Add(presetLockouts[2], presetLockouts[2], -2);
                            }
                            else if (col.ColumnName == "LOCK4")
                            {
                                listViewScript.Columns.Add(presetLockouts[3], presetLockouts[3], -2);
                            }
                            else if (col.ColumnName == "LOCK5")
                            {
                                listViewScript.Columns.Add(presetLockouts[4], presetLockouts[4], -2);
                            }
                            else if (col.ColumnName == "LOCK6")
                            {
                                listViewScript.Columns.Add(presetLockouts[5], presetLockouts[5], -2);
                            }
                            else if (col.ColumnName == "LOCK7")
                            {
                                listViewScript.Columns.Add(presetLockouts[6], presetLockouts[6], -2);
                            }
                            else if (col.ColumnName == "LOCK8")
                            {
                                listViewScript.Columns.Add(presetLockouts[7], presetLockouts[7], -2);
                            }
                            else
                            {
                                listViewScript.Columns.Add(col.ColumnName, col.ColumnName, -2);
                            }
                        }
                        else
                        {
                            listViewScript.Columns.Add(col.ColumnName, col.ColumnName, -2);
                        }
                    }
                }

                Log.Info("GetScriptFile: Reading script rows.");
                foreach (ScriptFile.SDScriptRow row in listLocal)
                {
                    // i records the current row index so the catch can log which row failed.
                    i = row.Index;
                    ListViewItem lvItem = null;
                    // The first visible cell becomes the item text and each later visible cell
                    // becomes a subitem, so the subitems follow the order of the visible cells.
                    foreach (ScriptFile.SDScriptCell cell in row.Cells)
                    {
                        if (cell.IsVisible == true)
                        {
                            // shows me the data
                            if (lvItem == null)
                            {
                                lvItem = new ListViewItem(cell.Data);
                            }
                            else
                            {
                                lvItem.SubItems.Add(cell.Data);
                            }
                        }
                    }

                    // Items.Add returns the item it added, which SetRowColor then colors according
                    // to the row's state.
                    lvItem = listViewScript.Items.Add(lvItem);
                    SetRowColor(row, lvItem);
                    uiSetProgressBarIncrement(1);
                }
                // HeaderSize sizes each column to fit both its header text and its contents.
                listViewScript.AutoResizeColumns(ColumnHeaderAutoResizeStyle.HeaderSize);
                listViewScript.FullRowSelect = true;
                Log.Info("GetScriptFile: Construction complete.");
                uiListAddLine(RM.GetString("STR_LoadingScript") + " " + RM.GetString("STR_Complete"));
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("GetScriptFile: EXCEPTION THROWN on row {0} : {1}", i, ex.Message);
                Log.Error("GetScriptFile: EXCEPTION=", ex);
                uiStatus2(RM.GetString("STR_Exception") + " " + RM.GetString("STR_LoadingScript"));
                uiListAddLine(RM.GetString("STR_Exception") + " " + RM.GetString("STR_LoadingScript"));
            }
            finally
            {
                // The finally block ends the update, resets the progress display and clears the
                // flag, even when building the view threw.
                listViewScript.EndUpdate();
                uiProgressLabel("");
                uiSetProgressBarMax(0);
                refreshInProgress = false;
            }
        }

        // Modify the query of Fired scriptLines
        // designed to not lock the UI too badly :/
        void RefreshShowFiredRows(List<int> localCopyFired)
        {
            // With no fired indexes the method returns before touching the flag or the view.
            if (localCopyFired.Count == 0) return;
            refreshInProgress = true;
            List<ScriptFile.SDScriptRow> listLocal;
            int i = 0;
            // visit the new firedIndices, checking progress :)
            try
            {
                listViewScript.BeginUpdate();
                listLocal = scriptFile.RawScript.ToList<ScriptFile.SDScriptRow>();
                // When the script and the list view differ in size, indexes cannot be matched
                // between them, so nothing is marked. The finally block still ends the update and
                // clears the flag.
                if (listLocal.Count != listViewScript.Items.Count)
                {
                    Log.Error("RefreshFiredRows: script and listView not same size!");
                    refreshInProgress = false;
                    return;
                }
                ScriptFile.SDScriptRow row = null;
                ListViewItem item = null;
                foreach (int index in localCopyFired)
                {
                    // Because the two counts were just checked to be equal, the last test limits
                    // index to below Count.
                    if ((index >= 0) && (index <= listLocal.Count) && (index < listViewScript.Items.Count))
                    {
                        i = index;
                        lastFiredIndex = i;
                        row = listLocal[i];
                        item = listViewScript.Items[i];
                        // Fired rows turn light blue unless they are already light pink or light
                        // blue, so an existing pink marking is kept.
                        row.isFired = true;
                        // else mark it as firedout
                        if ((item.BackColor != Color.LightPink) && (item.BackColor != Color.LightBlue))
                        {
                            item.BackColor = Color.LightBlue;
                        }
                    }
                }
                {
                    // auto scroll to display in the future
                    int scrollIndex;
                    if (_isPlaying)
                    {
                        // Only while playing, the view scrolls so the row 15 ahead of the last
                        // fired one is visible. For example, with 100 items, a last fired index of
                        // 20 shows row 35, while 90 (which is 85 or more) shows row 90 itself.
                        // lastFiredIndex is a field, so it keeps its value between calls.
                        scrollIndex = (lastFiredIndex < listViewScript.Items.Count - 15) ? lastFiredIndex + 15 : lastFiredIndex; // 15 lookahead if we've got it
                        if (scrollIndex > -1)
                        {
                            // ensure the row is visible
                            item = listViewScript.Items[scrollIndex];
                            // The item is selected only for the EnsureVisible call and then
                            // deselected, so this leaves the item unselected.
                            item.Selected = true;
                            item.EnsureVisible();
                            item.Selected = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("RefreshFiredRows: EXCEPTION THROWN on row {0} : {1}", i, ex.Message);
                Log.Error("RefreshFiredRows: EXCEPTION=", ex);
            }
            finally
            {
                listViewScript.EndUpdate();
                refreshInProgress = false;
            }
        }

    }
}
