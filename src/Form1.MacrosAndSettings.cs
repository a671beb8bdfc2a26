/*
 * Runs macro playback and the settings tab of the main form. LoadMacros fills listMacros with one
 * item per macro, and each item's Tag holds its SDMacro. PlayMacro, PauseMacro and StopMacro
 * change that object and the shared fields macroPlayIndex, macroId, macroCurrFiringIndex,
 * macroClock and isMacroPlaying/isMacroPaused, and EnableMacroButtons derives the buttons from
 * them. During play, GetCurrentMacroFiringTime and GetNextMacroFiringTime walk the script rows of
 * macroId, and FireCue sends the row they stop on to its field controller. listViewMacro shows the
 * selected macro's script rows, and the View and Refresh methods share refreshInProgress so that
 * an overlapping call is dropped. InitSettingsTab and InitMidiKeypad read the ini file, start the
 * heartbeat timer, load the script and open the MIDI keypad, whose macro keys toggle play and
 * stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO.Ports;
using System.Windows.Forms;
using System.Text;
using log4net;
using System.Drawing;
using static BraleLio.FDUtilities;
using Multimedia.Midi;

namespace BraleLio
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Fires the script row at macroCurrFiringIndex, which GetCurrentMacroFiringTime leaves on
        /// a row of macroId. The macro row is updated before the controller is looked up, so a row
        /// whose CONTROL names no known controller still counts as fired but sends nothing. A blank
        /// or whitespace CONTROL is looked up under the "&lt;blank&gt;" key.
        /// </summary>
        private void FireCue()
        {
            UpdateMacroFiredCue(macroCurrFiringIndex);
            string controller = listScript[macroCurrFiringIndex]["CONTROL"];
            if (string.IsNullOrWhiteSpace(controller.Trim()))
            {
                controller = "<blank>";
            }
            if (!FCNames.ContainsKey(controller))
                return;

            int cueIndex = -1;
            IFieldController fc = FCNames[controller];
            // The cue number sent is the row's INDEX column, not the MACRO or MS value; a null
            // controller entry or an INDEX that does not parse skips firing and the UI update.
            if (fc != null && int.TryParse(listScript[macroCurrFiringIndex]["INDEX"], out cueIndex))
            {
                fc.FireMacroCue(cueIndex);
                uiMacroFiredCue(cueIndex);
            }
        }

        /// <summary>
        /// Scans forward from macroCurrFiringIndex for the first row whose MACRO equals macroId,
        /// returns its MS and leaves the index on that row. Example: index 3, rows 3 and 4 belong
        /// to macro 2, row 5 is macro 5 with MS 12000, macroId 5: the index ends at 5 and 12000 is
        /// returned. With no match the index ends at Count and -1 is returned.
        /// </summary>
        private long GetCurrentMacroFiringTime()
        {
            long msTime = -1;
            // If the index starts at or past Count, the method returns -1 at once.
            while (macroCurrFiringIndex < listScript.Count)
            {
                int rowMacroId = -1;
                msTime = -1;
                try
                {
                    // TryParse writes 0 when the text does not parse, so a row with an unreadable
                    // MACRO is treated as macro 0.
                    int.TryParse(listScript[macroCurrFiringIndex]["MACRO"], out rowMacroId);
                    if (rowMacroId == macroId)    //we found a matching macroId, record the ms
                    {
                        // Likewise an unreadable MS yields 0, not -1, so the row still counts as
                        // found.
                        long.TryParse(listScript[macroCurrFiringIndex]["MS"], out msTime);
                        break;
                    }
                    else
                        macroCurrFiringIndex++;

                }
                catch (Exception)
                {
                    // An exception while reading a row ends the scan with -1 and leaves the index
                    // on that row.
                    return -1;
                }
            }
            return msTime;
            
        }

        /// <summary>
        /// Steps past the row just fired before searching; without this the search would stop on
        /// the same row again.
        /// </summary>
        private long GetNextMacroFiringTime()
        {
            macroCurrFiringIndex++;
            return GetCurrentMacroFiringTime();
        }


        #region Control UI

        /// <summary>
        /// Returns the first selected row of listMacros, or -1 when nothing is selected; callers
        /// treat -1 as no selection.
        /// </summary>
        private int SelectedMacro()
        {
            int selIndex = -1;
            if (listMacros.SelectedIndices.Count > 0)                                    //if a row is selected, get the index
            {
                selIndex = listMacros.SelectedIndices[0];
            }

            return selIndex;
        }

        private void EnableMacrosTab()
        {
            LoadMacros();
        }

        /// <summary>
        /// Rebuilds listMacros from scriptFile.Macros. Row order here defines macroPlayIndex and
        /// the selection indexes that the play, pause, stop and refresh methods use to find a macro
        /// through its item's Tag. Sub-item order must match the MacroColumns indexes used by
        /// UpdateMacroRow.
        /// </summary>
        private void LoadMacros()
        {
            int i = 0;
            try
            {
                listMacros.BeginUpdate();
                listMacros.Items.Clear();
                List<ScriptFile.SDMacro> macros = scriptFile.Macros;
                foreach (ScriptFile.SDMacro macro in macros)
                {
                    ListViewItem item = new ListViewItem(macro.macroNumber.ToString());
                    item.SubItems.Add(macro.macroName);
                    // The full span is shown: a macro from 60000 to 150000 ms shows the clock text
                    // for 90000 ms.
                    long msDur = macro.macroEndTime - macro.macroStartTime;
                    string strDur = ScriptFile.GetClockFromMS(msDur);
                    item.SubItems.Add(strDur);
                    item.SubItems.Add(macro.macroCurState.ToString());
                    item.SubItems.Add(macro.macroHasBeenPlayed.ToString());
                    item.SubItems.Add(macro.macroCueCount.ToString());
                    item.SubItems.Add(macro.macroLiveCues.ToString());
                    item.Tag = macro;
                    listMacros.Items.Add(item);                    
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("LoadMacros: EXCEPTION THROWN on row {0} : {1}", i, ex.Message);
                Log.Error("LoadMacros: EXCEPTION=", ex);
            }
            finally
            {
                // EndUpdate runs in finally, so the list draws again even after a failed row; rows
                // added before the failure stay.
                listMacros.EndUpdate();
            }
            // Buttons are recomputed because the rows and macro states they depend on were just
            // replaced.
            EnableMacroButtons();
        }

        /// <summary>
        /// Rewrites one listMacros row from the macro object. A stopped macro shows its full
        /// length, and a playing or paused one shows the time from macroPlayTime to the end,
        /// clamped at 0. For example, an end of 90000 with a play time of 95000 shows 0.
        /// </summary>
        private void UpdateMacroRow(int index, ScriptFile.SDMacro macro)
        {
            ListViewItem item = listMacros.Items[index];
            string strDur;
            long msDur;
            if (macro.macroCurState == MacroStates.Stop)
            {
                msDur = macro.macroEndTime - macro.macroStartTime;
                strDur = ScriptFile.GetClockFromMS(msDur);
            }
            else
            {
                msDur = macro.macroEndTime - macro.macroPlayTime;    
            }
            if (msDur < 0)
            {
                msDur = 0;
            }
            strDur = ScriptFile.GetClockFromMS(msDur);

            // Column 0, the macro number, is left as it was.
            item.SubItems[MacroColumns.Name].Text = macro.macroName;
            item.SubItems[MacroColumns.Duration].Text = strDur;
            item.SubItems[MacroColumns.State].Text = macro.macroCurState.ToString();
            item.SubItems[MacroColumns.Played].Text = macro.macroHasBeenPlayed.ToString();
            item.SubItems[MacroColumns.TotalCues].Text = macro.macroCueCount.ToString();
            item.SubItems[MacroColumns.LiveCues].Text = macro.macroLiveCues.ToString();
            item.Tag = macro;

        }

        private void MacroPlay()
        {
            PlayMacro();
        }

        private void MacroPause()
        {
            PauseMacro();
        }

        private void MacroStop()
        {
            StopMacro();
        }

        /// <summary>
        /// Records the overall macro state; Play, Pause and Stop call it after the flags and
        /// buttons are set.
        /// </summary>
        private void SetState(MacroStates newState)
        {
            macroCurrState = newState;
        }

        /// <summary>
        /// Starts or resumes the selected macro. The checks run in the order armed, interlock,
        /// selection, and a failed check returns before any state changes.
        /// </summary>
        private void PlayMacro()
        {
            // validate state 
            if (!isARMED())
            {
                MessageBox.Show("You are not armed.  You must ARM the system before you can play a macro.");
                return;
            }

            // Playing needs both the interlock button enabled and _isInterlockPressed set; if
            // either is missing, the request is refused with a beep.
            if (!(btnInterlock.Enabled && _isInterlockPressed))
            {
                utils.Beep();
                MessageBox.Show("You need to click the 'Enable' button or press the 'Ctrl' key before you can play a macro.");
                return;
            }

            if (SelectedMacro() == -1)
            {
                MessageBox.Show("You do not have a macro selected.  Please click on a macro to select.");
                return;
            }
            else    // if a different macro is selected, pause the macro that was already playing (if any)
            {
                // PauseMacro acts on macroPlayIndex, so it must run before macroPlayIndex moves to
                // the new selection below; otherwise the newly selected macro would be paused
                // instead of the old one.
                if (macroPlayIndex != -1 && SelectedMacro() != macroPlayIndex)
                {
                    this.PauseMacro();
                }
            }

            macroPlayIndex = SelectedMacro();
            // The macro object comes from the item's Tag set by LoadMacros.
            ScriptFile.SDMacro macro = listMacros.Items[macroPlayIndex].Tag as ScriptFile.SDMacro;
            
            // A macro that is not paused starts from its first row and start time and counts one
            // more play. A paused macro resumes at macroLastPlayedCue and macroPlayTime, and its
            // play count is left as it is.
            if (macro.macroCurState != MacroStates.Pause)
            {
                macro.macroHasBeenPlayed++;
                // macroId is the filter GetCurrentMacroFiringTime uses to pick this macro's rows
                // out of the shared script.
                macroId = macro.macroNumber;
                macroCurrFiringIndex = macro.macroStartIndex;
                // The clock is set to the macro's own start time, so it runs on the script's time
                // scale rather than from zero.
                this.SyncMacroClock(macro.macroStartTime);  // sync to playstart
                this.macroClock.SetEndTime(macro.macroEndTime);
                UpdateMacroRow(macroPlayIndex, macro);
            }
            else
            {
                macroId = macro.macroNumber;
                macroCurrFiringIndex = macro.macroLastPlayedCue;
                this.SyncMacroClock(macro.macroPlayTime);
                this.macroClock.SetEndTime(macro.macroEndTime);
                UpdateMacroRow(macroPlayIndex, macro);
            }

            macro.Play();
    
            // update ui
            isMacroPlaying = true;
            isMacroPaused = false;
            EnableMacroButtons();

            SetState(MacroStates.Play);

            // update the MIDI keypad
            if (midiKeypad != null && midiKeypad.IsOutputOpen() && macroId != -1)
            {
                // The keypad button mapped to this macro number lights ON while it plays;
                // PauseMacro sets it to DISABLED and StopMacro to WAITING. A macro with no mapped
                // key is skipped.
                midi_Key key = midiKeypad.GetMidiKeyMap(MIDI_BUTTON_GROUPS.Macro, macroId);
                if (key != null)
                {
                    midiKeypad.SetButtonColor(key.FDFeature.Group, key.FDFeature.Feature, MIDI_BUTTON_STATES.ON);
                }
            }
        }

        /// <summary>
        /// Pauses the macro at macroPlayIndex, passing the current firing row and clock time to
        /// SDMacro.Pause. The flags, buttons, state and keypad are set to paused even when
        /// macroPlayIndex is below 0.
        /// </summary>
        private void PauseMacro()
        {
            if (macroPlayIndex >= 0)
            {
                ScriptFile.SDMacro macro = listMacros.Items[macroPlayIndex].Tag as ScriptFile.SDMacro;
                macro.Pause(macroCurrFiringIndex, macroClock.GetTimeMS());
                UpdateMacroRow(macroPlayIndex, macro);
            }

            // update ui
            isMacroPlaying = false;
            isMacroPaused = true;
            EnableMacroButtons();
            SetState(MacroStates.Pause);

            // update the MIDI keypad
            if (midiKeypad != null && midiKeypad.IsOutputOpen() && macroId != -1)
            {
                midi_Key key = midiKeypad.GetMidiKeyMap(MIDI_BUTTON_GROUPS.Macro, macroId);
                if (key != null)
                {
                    midiKeypad.SetButtonColor(key.FDFeature.Group, key.FDFeature.Feature, MIDI_BUTTON_STATES.DISABLED);
                }
            }
        }

        /// <summary>
        /// Handles two cases. If a macro other than the playing one is selected, only that macro is
        /// stopped, if it is not already stopped, and the method returns; the playing macro, the
        /// flags and the keypad stay as they were. Otherwise the macro at macroPlayIndex is stopped
        /// and the shared flags are reset.
        /// </summary>
        private void StopMacro()
        {
            // if a different macro is selected, stop the stored macro (if any)
            if (SelectedMacro() >= 0 && SelectedMacro() != macroPlayIndex)
            {
                ScriptFile.SDMacro selectedMacro = listMacros.Items[SelectedMacro()].Tag as ScriptFile.SDMacro;
                if (selectedMacro.macroCurState != MacroStates.Stop)
                {
                    selectedMacro.Stop();
                    UpdateMacroRow(SelectedMacro(), selectedMacro);
                }
                return;
            }

            // stop the macro
            if (macroPlayIndex >= 0)
            {
                // macroPlayIndex is not reset here; UpdateMacroPlayCountdown sets it to -1 once it
                // sees the stopped state.
                ScriptFile.SDMacro macro = listMacros.Items[macroPlayIndex].Tag as ScriptFile.SDMacro;
                macro.Stop();
                UpdateMacroRow(macroPlayIndex, macro);
            }

            // update ui
            isMacroPlaying = false;
            isMacroPaused = false;
            EnableMacroButtons();
            SetState(MacroStates.Stop);

            // update the MIDI keypad
            if (midiKeypad != null && midiKeypad.IsOutputOpen() && macroId != -1)
            {
                midi_Key key = midiKeypad.GetMidiKeyMap(MIDI_BUTTON_GROUPS.Macro, macroId);
                if (key != null)
                {
                    midiKeypad.SetButtonColor(key.FDFeature.Group, key.FDFeature.Feature, MIDI_BUTTON_STATES.WAITING);
                }
            }
        }

        private void SyncMacroClock(long ms)
        {
            macroClock.SyncTime(ms);   
        }

        /// <summary>
        /// Picks the label prompt from the resource strings: one text in auto playback mode and
        /// another in every other mode.
        /// </summary>
        private void SetMacroTabControls()
        {
            if (this.playbackMode == PLAYBACK_MODE.PLAYBACK_AUTO)
            {
                labelMacro.Text = RM.GetString("STR_SelMacroForFire");
            }
            else
            {
                labelMacro.Text = RM.GetString("STR_SelAutoFireMode");
            }
        }

        #endregion  // control ui

        #region Control


        /// <summary>
        /// A new selection rebuilds the script view for that macro and sets the buttons from its
        /// state. When the selection becomes empty, only the label is updated, so the script view
        /// and buttons still show the last macro.
        /// </summary>
        private void MacrosSelectedIndexChanged(object sender, EventArgs e)
        {
            SetMacroTabControls();                                      // update the start title
            int selIndex = SelectedMacro();
            if (selIndex >= 0)                                    //if a row is selected, get the index
            {
                ViewMacroScriptFile();

                EnableMacroButtons();

            }
        }

        /*******************************************
        * enables buttons on the macro page 
        * CALLED BY: a selection being made or an event that changes the selected macro
        ******************************************/
        private void EnableMacroButtons()
        {

            // some buttons are disabled based on the FireController state, but we also depend on whether the FCs are connected
            bool fcActive = false;
            // fcActive becomes true as soon as one controller has its COM port open; null entries
            // are skipped.
            foreach (IFieldController fc in FCNames.Values)
            {
                if (fc != null && fc.isComPortOpen())
                {
                    fcActive = true;    // at least one FC is connected
                    break;
                }
            }

            // Play, pause and stop stay disabled unless the system is armed and at least one
            // controller port is open.
            if (isARMED() && fcActive != false)   //stop buttons enabled if the system is armed
            {
                // if macro selected, check if running
                bool _isMacroPaused = isMacroPaused;
                bool _isMacroPlaying = isMacroPlaying;

                // With a macro selected, that macro's own state decides the buttons, and the
                // global isMacroPlaying/isMacroPaused flags apply only when nothing is selected.
                // Example: macro A plays while stopped macro B is selected, so only Play is
                // enabled.
                if (SelectedMacro() >= 0)
                {
                    _isMacroPlaying = _isMacroPaused = false;
                    ScriptFile.SDMacro macro = listMacros.Items[SelectedMacro()].Tag as ScriptFile.SDMacro;
                    if (macro.macroCurState == MacroStates.Play)     // if selected macro is played, set the controls
                    {
                        _isMacroPlaying = true;
                    }
                    else if (macro.macroCurState == MacroStates.Pause) // selected one is paused, set the controls
                    {
                        _isMacroPaused = true;
                    }
                }

                if (_isMacroPlaying)     // if a macro is playing, then we can't play another one, but we can pause all running and stop them
                {
                    EnableGradientButton(btnPlayMacro, false, "", ButtonColors.Gold);
                    EnableGradientButton(btnPauseMacro, true, "", ButtonColors.Gold);
                    EnableGradientButton(btnStopMacro, true, "", ButtonColors.Gold);
                }
                else if (_isMacroPaused)
                {
                    EnableGradientButton(btnPlayMacro, true, "", ButtonColors.Gold);
                    EnableGradientButton(btnPauseMacro, false, "", ButtonColors.Gold);
                    EnableGradientButton(btnStopMacro, true, "", ButtonColors.Gold);
                }
                else
                {
                    // Stopped or never played: only Play is enabled.
                    EnableGradientButton(btnPlayMacro, true, "", ButtonColors.Gold);
                    EnableGradientButton(btnPauseMacro, false, "", ButtonColors.Gold);
                    EnableGradientButton(btnStopMacro, false, "", ButtonColors.Gold);
                }
            }
            else
            {
                EnableGradientButton(btnPlayMacro, false, "", ButtonColors.Gold);
                EnableGradientButton(btnPauseMacro, false, "", ButtonColors.Gold);
                EnableGradientButton(btnStopMacro, false, "", ButtonColors.Gold);
            }

            // the midi mapping button is enabled only when the MIDI keypad input is open
            if (midiKeypad != null && midiKeypad.IsInputOpen())
            {
                EnableGradientButton(btnMapMidiMacro, true, "", ButtonColors.Gold);
            }
            else
            {
                EnableGradientButton(btnMapMidiMacro, false, "", ButtonColors.Gold);
            }
        }

        /// <summary>
        /// Handles a keypad press in the macro group. Presses are ignored while the mapping dialog
        /// is open, so mapping a key does not also play a macro. Only NoteOn acts, on any channel,
        /// and the key maps to a macro row by its feature number.
        /// </summary>
        private void midiKeypad_MacroMidiKeyEvent(object sender, ChannelMessageEventArgs e)
        {
            if (!mappingMacroMidi)
            {
                ChannelCommand command = e.Message.Command;
                int channel = e.Message.MidiChannel;
                int note = e.Message.Data1;

            if (command == ChannelCommand.NoteOn)  // 144 = ON, REGARDLESS of MIDI CHANNEL
            {
                midi_Key key = midiKeypad.GetMidiKeyMap(channel, note);
                // Feature numbers start at 1, while list rows start at 0, so feature 1 selects row
                // 0. A key with no macro in this script does nothing.
                if (key == null || key.FDFeature.Feature < 1 || key.FDFeature.Feature > listMacros.Items.Count) return;
                // Selecting the row points SelectedMacro at the macro the key names, which
                // PlayMacro and StopMacro then act on.
                listMacros.Items[key.FDFeature.Feature - 1].Selected = true;
                if (SelectedMacro() >= 0)
                {
                    ScriptFile.SDMacro macro = listMacros.Items[SelectedMacro()].Tag as ScriptFile.SDMacro;
                    // Keys toggle: a playing macro is stopped, and a stopped or paused one goes to
                    // PlayMacro. PlayMacro still applies its armed, interlock and selection checks
                    // and resumes a paused macro.
                    if (macro.macroCurState == MacroStates.Play)     // if macro is playing
                    {
                        this.StopMacro();
                    }
                    else 
                    {
                        this.PlayMacro();
                    }

                }
            }
            }
        }
        #endregion

        /// <summary>
        /// Returns 0 whatever the macro state.
        /// </summary>
        public long GetMacroStartTime()
        {
            return 0;
        }
        #region Refresh and Restore
        /// <summary>
        /// Marks one cue fired on the macro holding the play slot. The current firing row becomes
        /// macroLastPlayedCue, which PlayMacro resumes from after a pause, and macroLiveCues drops
        /// by one. Nothing happens when macroPlayIndex is below 0.
        /// </summary>
        private void UpdateMacroFiredCue(int cue)
        {
            if (macroPlayIndex >= 0)
            {
                ScriptFile.SDMacro macro = listMacros.Items[macroPlayIndex].Tag as ScriptFile.SDMacro;
                macro.macroLastPlayedCue = macroCurrFiringIndex;
                macro.macroLiveCues--;
                UpdateMacroRow(macroPlayIndex, macro);
            }
        }
        /// <summary>
        /// Refreshes the Duration column of the macro at macroPlayIndex. A playing or paused macro
        /// gets the countdown from macroClock.CountDownToNext. Any other state shows the full
        /// length and clears macroPlayIndex to -1, which is how a stop frees the play slot for
        /// later calls.
        /// </summary>
        private void UpdateMacroPlayCountdown()
        {
            if (macroPlayIndex >= 0)    // then update the play macro listview row with the ms countdown to the next cue firing or end
            {
                ListViewItem item = listMacros.Items[macroPlayIndex];
                long msTime = 0;
                ScriptFile.SDMacro macro = item.Tag as ScriptFile.SDMacro;
                if (macro.macroCurState == MacroStates.Play || macro.macroCurState == MacroStates.Pause)
                {
                    msTime = macroClock.CountDownToNext();  // this function updates the clock as well
                }
                else
                {
                    msTime = macro.macroEndTime - macro.macroStartTime;
                    macroPlayIndex = -1;                // if not (play or pause) reset the play index to catch the stop
                }
                if (msTime < 0)
                {
                    msTime = 0;
                }

                string strTime = ScriptFile.GetClockFromMS(msTime);

                item.SubItems[MacroColumns.Duration].Text = strTime;
            }
        }

        /// <summary>
        /// Recolors every row of listViewMacro from the script. Item.Name holds the script row
        /// index set by ViewMacroScriptFile and is used as a position in RawScript. While
        /// refreshInProgress is set, the method returns at once, so an overlapping refresh is
        /// dropped, not queued.
        /// </summary>
        private void RefreshMacroListView()
        {
            if (refreshInProgress)
                return;

            refreshInProgress = true;

            List<ScriptFile.SDScriptRow> localCopy;
            int rowIndex = 0;
            try
            {
                // The loop reads a ToList snapshot of RawScript, so items added to or removed from
                // that collection afterwards do not affect it.
                localCopy = scriptFile.RawScript.ToList();
                listViewMacro.BeginUpdate();

                ScriptFile.SDScriptRow row = null;
                foreach (ListViewItem item in listViewMacro.Items)
                {
                    rowIndex = -1;
                    if (int.TryParse(item.Name, out rowIndex))
                    {
                        row = localCopy[rowIndex];
                        SetRowColor(row, item);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("RefreshListView: EXCEPTION THROWN on row {0} : {1}", rowIndex, ex.Message);
                Log.Error("RefreshListView: EXCEPTION=", ex);
            }
            finally
            {
                // refreshInProgress is cleared in finally; an exception would otherwise block
                // every later View or Refresh call.
                listViewMacro.EndUpdate();
                refreshInProgress = false;
            }
        }

        /// <summary>
        /// Rebuilds listViewMacro with the script rows of the selected macro. Columns are recreated
        /// from ScriptFile.ColumnData on each call, then only rows whose MACRO matches the selected
        /// macro number are added, with FIRE TIME shown relative to the macro start. Each item's
        /// Name is the row's INDEX, the key every Refresh method reads back.
        /// </summary>
        private void ViewMacroScriptFile()
        {
            if (refreshInProgress)
                return;

            refreshInProgress = true;
            List<ScriptFile.SDScriptRow> localCopy;
            List<String> localPresetLockouts;
            int rowIndex = 0;

            try
            {
                localCopy = scriptFile.RawScript.ToList();
                localPresetLockouts = scriptFile.PresetLockouts;

                Log.InfoFormat("ViewMacroScriptFile: FireController returned script with {0} lines.", localCopy.Count);

                // create the lines
                Log.Info("ViewMacroScriptFile: Begin ListView Update");
                listViewMacro.BeginUpdate();
                Log.Info("ViewMacroScriptFile: Begin constructing new ListView...");
                Log.InfoFormat("ViewMacroScriptFile: Fire Controller RawScript.length = {0}", localCopy.Count);

                // clear the columns and items from the old lines
                listViewMacro.Columns.Clear();
                listViewMacro.Items.Clear();

                Log.Info("ViewMacroScriptFile: Constructing Header Columns");

                // construct a new listview
                foreach (ScriptFile.SDScriptColumn col in ScriptFile.ColumnData)
                {
                    if (col.isVisible)
                    {
                        // When preset lockouts exist, visible columns LOCK1 to LOCK8 take their
                        // header and key from the lockout list by position: LOCKn uses element
                        // n-1. A list shorter than the highest visible LOCK column throws, the
                        // exception is logged, and the view stays partly built.
                        if (localPresetLockouts.Count > 0)
                        {
                            if (col.ColumnName == "LOCK1")
                            {
                                // A width of -2 makes WinForms size the column to its header text.
                                listViewMacro.Columns.Add(localPresetLockouts[0], localPresetLockouts[0], -2);
                            }
                            else if (col.ColumnName == "LOCK2")
                            {
                                listViewMacro.Columns.Add(localPresetLockouts[1], localPresetLockouts[1], -2);
                            }
                            else if (col.ColumnName == "LOCK3")
                            {
                                listViewMacro.Columns.Add(localPresetLockouts[2], localPresetLockouts[2], -2);
                            }
                            else if (col.ColumnName == "LOCK4")
                            {
                                listViewMacro.Columns.Add(localPresetLockouts[3], localPresetLockouts[3], -2);
                            }
                            else if (col.ColumnName == "LOCK5")
                            {
                                listViewMacro.Columns.Add(localPresetLockouts[4], localPresetLockouts[4], -2);
                            }
                            else if (col.ColumnName == "LOCK6")
                            {
                                listViewMacro.Columns.Add(localPresetLockouts[5], localPresetLockouts[5], -2);
                            }
                            else if (col.ColumnName == "LOCK7")
                            {
                                listViewMacro.Columns.Add(localPresetLockouts[6], localPresetLockouts[6], -2);
                            }
                            else if (col.ColumnName == "LOCK8")
                            {
                                listViewMacro.Columns.Add(localPresetLockouts[7], localPresetLockouts[7], -2);
                            }
                            else
                            {
                                listViewMacro.Columns.Add(col.ColumnName, col.ColumnName, -2);
                            }
                        }
                        else
                        {
                            listViewMacro.Columns.Add(col.ColumnName, col.ColumnName, -2);
                        }
                    }
                }

                Log.Info("ViewMacroScriptFile: Reading script rows.");
                int macroId;
                // With nothing selected, the method returns after the columns are built, so the
                // view has headers and no rows; finally still ends the update and clears the flag.
                if (SelectedMacro() < 0)
                {
                    return;
                }
                ScriptFile.SDMacro macro = listMacros.Items[SelectedMacro()].Tag as ScriptFile.SDMacro; 
                foreach (ScriptFile.SDScriptRow row in localCopy)
                {
                    // only display relevant rows
                    if (int.TryParse(row["MACRO"], out macroId) && macroId == macro.macroNumber)
                    {
                        // rowIndex is kept only for the error log.
                        rowIndex = row.Index;
                        ListViewItem Lvitem = null;
                        // Only visible cells are added, in row order, so sub-item positions line
                        // up with the visible columns built above.
                        foreach (ScriptFile.SDScriptCell cell in row.Cells)
                        {
                            // only show visible columns
                            if (cell.IsVisible)
                            {
                                if (Lvitem == null)     // first column is the re construct
                                {
                                    Lvitem = new ListViewItem(cell.Data);
                                }
                                else
                                {                       // subsequent columns are subitems
                                    Lvitem.SubItems.Add(cell.Data);
                                }
                            }
                        }

                        // convert to offset
                        string msTime = Lvitem.SubItems[listViewMacro.Columns["FIRE TIME"].Index].Text;
                        // FIRE TIME is found by its column key, which is the name passed to
                        // Columns.Add, and made relative to the macro start. A fire time of 90000
                        // ms in a macro starting at 60000 ms shows the text for 30000 ms.
                        long lMsTime = ScriptFile.GetMSfromHHMMSSMS(msTime);
                        lMsTime = lMsTime - macro.macroStartTime;
                        string convMsTime = ScriptFile.GetHHMMSSmsfromMS(lMsTime);
                        Lvitem.SubItems[listViewMacro.Columns["FIRE TIME"].Index].Text = convMsTime;
                        // RefreshMacroListView and the fired, locked and disabled refreshes parse
                        // this Name back into a script row index.
                        Lvitem.Name = row["INDEX"];     // save the index in the row
                        Lvitem = listViewMacro.Items.Add(Lvitem);    // add the row to the listview
                        SetRowColor(row, Lvitem);
                    }
                }
                listViewMacro.AutoResizeColumns(ColumnHeaderAutoResizeStyle.HeaderSize);
                listViewMacro.FullRowSelect = true;
                Log.Info("ViewMacroScriptFile: Construction complete.");
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("ViewMacroScriptFile: EXCEPTION THROWN on row {0} : {1}", rowIndex, ex.Message);
                Log.Error("ViewMacroScriptFile: EXCEPTION=", ex);
            }
            finally
            {
                listViewMacro.EndUpdate();
                refreshInProgress = false;
            }
        }

        /// <summary>
        /// Marks the given script rows as fired and tints their items LightBlue, but leaves
        /// LightPink (locked) items pink. An empty list returns before the refresh flag is touched.
        /// While a macro is playing, the view also scrolls toward the item for lastFiredMacroIndex.
        /// </summary>
        private void RefreshMacroFiredRows(List<int> localCopyFired)
        {
            if (localCopyFired.Count == 0)
                return;

            if (refreshInProgress)
                return;

            refreshInProgress = true;

            List<ScriptFile.SDScriptRow> localCopyScript;
            int rowIndex = -1;
            int listViewItemIndex = -1;
            try
            {
                // lock the list view and get a local copy of the fired rows and the script
                listViewMacro.BeginUpdate();
                localCopyScript = scriptFile.RawScript.ToList();

                // loop over the local fired rows and update the listview colors
                ScriptFile.SDScriptRow row = null;
                ListViewItem item = null;
                foreach (ListViewItem itemScan in listViewMacro.Items)
                {
                    rowIndex = -1;
                    if (int.TryParse(itemScan.Name, out rowIndex))   // index is the script row index
                    {
                        if (rowIndex == lastFiredMacroIndex)
                        {
                            listViewItemIndex = itemScan.Index;
                        }
                        // The bounds check stops a Name that no longer matches the script from
                        // indexing past RawScript.
                        if (localCopyFired.Contains(rowIndex) && rowIndex >= 0 && rowIndex < localCopyScript.Count)
                        {
                            row = localCopyScript[rowIndex];
                            item = itemScan;
                            row.isFired = true;
                            if (item.BackColor != Color.LightPink && item.BackColor != Color.LightBlue)
                            {
                                item.BackColor = Color.LightBlue;
                            }
                        }
                    }
                }
                if (isMacroPlaying)
                {
                    int index = listViewItemIndex > -1 && listViewItemIndex < listViewMacro.Items.Count - 5 ? listViewItemIndex + 5 : listViewItemIndex;     // skip ahead five rows so we can always see the next up cue
                    // Example: with 20 items and the last fired row at item 3, item 8 is scrolled
                    // into view; at item 16, which is not below 15, item 16 itself is used. If the
                    // last fired row is not in this view, listViewItemIndex stays -1 and nothing
                    // scrolls.
                    if (index > -1)
                    {
                        item = listViewMacro.Items[index];
                        // The item is selected only around EnsureVisible and then deselected, so
                        // no selection remains.
                        item.Selected = true;
                        item.EnsureVisible();
                        item.Selected = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("RefreshFiredRows: EXCEPTION THROWN on macro rowIndex {0} : {1}", rowIndex, ex.Message);
                Log.Error("RefreshFiredRows: EXCEPTION=", ex);
            }
            finally
            {
                listViewMacro.EndUpdate();
                refreshInProgress = false;
            }
        }

        /// <summary>
        /// Applies lock changes to listViewMacro. lockChanges is copied under its own lock, so the
        /// colors change outside it, and entries are read, not removed. Locked rows turn LightPink,
        /// and a row that is unlocked but still pink gets its normal color back from SetRowColor.
        /// </summary>
        private void RefreshMacroLockedRows()
        {
            if (refreshInProgress)
                return;

            refreshInProgress = true;

            List<ScriptFile.SDScriptRow> localCopyScript;
            Dictionary<int, bool> localCopyLocks;
            int rowIndex = -1;
            try
            {
                localCopyScript = scriptFile.RawScript.ToList();
                lock (lockChanges)
                {
                    localCopyLocks = new Dictionary<int, bool>(lockChanges);
                }

                listViewMacro.BeginUpdate();

                // update the listview colors of rows whose lock state changed
                ScriptFile.SDScriptRow row = null;
                foreach (ListViewItem item in listViewMacro.Items)
                {
                    rowIndex = -1;
                    // Only items whose script index has an entry in the snapshot are changed.
                    if (int.TryParse(item.Name, out rowIndex) && localCopyLocks.ContainsKey(rowIndex) && rowIndex >= 0 && rowIndex < localCopyScript.Count)
                    {
                        row = localCopyScript[rowIndex];
                        bool isLocked = localCopyLocks[rowIndex];
                        row.isLocked = isLocked;
                        if (row.isLocked && item.BackColor != Color.LightPink)
                        {
                            item.BackColor = Color.LightPink;
                        }
                        else if (!row.isLocked && item.BackColor == Color.LightPink)
                        {
                            SetRowColor(row, item);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("RefreshLockedRows: EXCEPTION THROWN on row {0} : {1}", rowIndex, ex.Message);
                Log.Error("RefreshLockedRows: EXCEPTION=", ex);
            }
            finally
            {
                listViewMacro.EndUpdate();
                refreshInProgress = false;
            }
        }

        /// <summary>
        /// Recomputes isDisabled for each shown row from its controller and recolors the row with
        /// SetRowColor. An empty CONTROL is looked up under "&lt;blank&gt;", the key FireCue also
        /// uses.
        /// </summary>
        private void RefreshMacroDisabledRows()
        {
            if (refreshInProgress)
                return;

            refreshInProgress = true;

            List<ScriptFile.SDScriptRow> localCopy;
            int rowIndex = 0;
            try
            {
                localCopy = scriptFile.RawScript.ToList();
                listViewMacro.BeginUpdate();

                ScriptFile.SDScriptRow row = null;
                foreach (ListViewItem item in listViewMacro.Items)
                {
                    rowIndex = -1;
                    if (int.TryParse(item.Name, out rowIndex))
                    {
                        // An index outside RawScript throws here; the catch logs it, and the
                        // remaining items keep their old colors.
                        row = localCopy[rowIndex];
                        string controller = row["CONTROL"];
                        if (string.IsNullOrEmpty(controller))
                        {
                            controller = "<blank>";
                        }

                        // a row is disabled when its controller is missing, has no script loaded or is not armed
                        if (!FCNames.ContainsKey(controller) || FCNames[controller] == null || !FCNames[controller].isScriptFileLoaded() || !FCNames[controller].isARMED())
                        {
                            row.isDisabled = true;
                        }
                        else
                        {
                            row.isDisabled = false;
                        }
                        SetRowColor(row, item);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("RefreshDisabledRows: EXCEPTION THROWN on row {0} : {1}", rowIndex, ex.Message);
                Log.Error("RefreshDisabledRows: EXCEPTION=", ex);
            }
            finally
            {
                listViewMacro.EndUpdate();
                refreshInProgress = false;
            }
        }
        #endregion

        #region Map Midi
        /// <summary>
        /// Opens the MIDI mapping dialog for the selected macro with its 1-based feature number
        /// (row index plus 1), the numbering the key handler reverses; with no selection it passes
        /// 0. mappingMacroMidi stays set for the whole modal dialog and is cleared in finally, so
        /// presses made while mapping never start or stop macros.
        /// </summary>
        public void MacroMapMidi()
        {
            try
            {
                mappingMacroMidi = true;
                MapMidi frmMidi = new MapMidi(this, midiKeypad, MIDI_BUTTON_GROUPS.Macro, SelectedMacro() + 1);
                frmMidi.ShowDialog();
            }
            finally
            {
                mappingMacroMidi = false;
            }
        }
        #endregion

        #region InitSettingsTab

        /*******************************************
        * Restores the settings from the ini file 
        ******************************************/
        private void InitSettingsTab()
        {

            // init the first time wizard
            chkFirstTime.Checked = _isFirstTimeWiz;

            // read timeout
            textReadTimeout.Text = utils.IniGetValue(IniKeys.ReadTimeout);

            // fire PIN
            textFirePIN.Text = utils.IniGetValue(IniKeys.FirePIN);

            // playback mode
            Enum.TryParse<PLAYBACK_MODE>(utils.IniGetValue(IniKeys.PlaybackMode), out playbackMode);
            // When the ini text does not parse, Enum.TryParse sets playbackMode to the enum's
            // default value; any mode other than auto or SD sync checks the manual button.
            if (playbackMode == PLAYBACK_MODE.PLAYBACK_AUTO)
            {
                radioPlaybackAuto.Checked = true;
            }
            else if (playbackMode == PLAYBACK_MODE.PLAYBACK_SDSYNC)
            {
                radioPlaybackSync.Checked = true;
            }
            else
            {
                radioPlaybackManual.Checked = true;
            }
            uiSetFireMode(playbackMode);

            textScriptPath.ReadOnly = true; // read only to avoid us saving a corrupted file path


            // script file

            checkAutoLoadScript.Checked = (utils.IniGetValue(IniKeys.AutoLoadScript) == "True" ? true : false);

            // pause on loose sync
            checkPauseIfLooseSync.Checked = (utils.IniGetValue(IniKeys.PauseOnLooseSync) == "True" ? true : false);

            // play sound
            chkPlaySounds.Checked = (utils.IniGetValue(IniKeys.PlaySounds) == "True" ? true : false);

            // start sd heartbeat
            string heartbeat = utils.IniGetValue(IniKeys.HeartbeatMS);
            // An empty heartbeat setting is replaced by 2000 and written back, so the ini holds a
            // value from then on; a non-empty invalid value stays in the ini and the box.
            if (string.IsNullOrEmpty(heartbeat))
            {
                heartbeat = "2000";
                utils.IniUpdate(IniKeys.HeartbeatMS, heartbeat);
            }
            textHeartbeatMS.Text = heartbeat;
            int heartbeat_ms = 2000;

            // A heartbeat value that does not parse, or is not above 0, runs at 2000 ms, since
            // assigning an Interval of 0 or less to the timer throws.
            if (!int.TryParse(heartbeat, out heartbeat_ms) || heartbeat_ms <= 0) heartbeat_ms = 2000;
            // A WinForms timer raises Tick on the UI thread, so SDHeartbeatElapsed runs alongside
            // other UI events. Each call of this method creates and starts another timer and adds
            // another Changed handler.
            sdHeartbeat = new System.Windows.Forms.Timer();
            sdHeartbeat.Tick += new System.EventHandler(SDHeartbeatElapsed);
            sdHeartbeat.Interval = heartbeat_ms;
            sdHeartbeat.Start();

            scriptFile.Changed += new ScriptFile.ChangedEventHandler(scriptFile_Changed);

            // A command-line path takes precedence over the ini value and is stored in the ini. If
            // either branch throws, the path is cleared in the field, the text box and the ini.
            try
            {
                // if we have a command line script, load it
                if (!string.IsNullOrEmpty(tbiFilePath))
                {
                    Log.Info("Loading command line script file: "+tbiFilePath);
                    utils.IniUpdate(IniKeys.ScriptFileName, tbiFilePath);
                    textScriptPath.Text = tbiFilePath;
                    SetScriptFilePath(tbiFilePath);
                }
                else    // update the script file text with the ini file value
                {
                    textScriptPath.Text = utils.IniGetValue(IniKeys.ScriptFileName);
                    Log.Info("Loading config script file: " + textScriptPath.Text);
                    SetScriptFilePath(utils.IniGetValue(IniKeys.ScriptFileName));
                }
            }
            catch (Exception)
            {
                tbiFilePath = null;
                textScriptPath.Text = "";
                utils.IniUpdate(IniKeys.ScriptFileName, "");
            }

            // Both script views are built after the path has been handled, including after the
            // catch.
            ViewScriptFile();
            ViewMacroScriptFile();

            dmxDevices = new DMXDevices(utils);
            dmxDevices.LoadFromDisk();
        }

        /*******************************************
        * Called when the application is closing so we can 
        * clean up any open connections 
        ******************************************/
        public void CloseSettingsTab()
        {
            Log.Info("Closing Settings Tab");
            // The keypad is the only connection closed here.
            if (midiKeypad != null)
            {
                midiKeypad.Close();
            }
        }

        /*******************************************
        * Called to initialize the MIDI keypad
        ******************************************/
        public void InitMidiKeypad(bool fromIniFile)
        {
            // midi keypad
            string iniValue = utils.IniGetValue(IniKeys.MidiKeypadInputID);
            // An empty ini value keeps the current _midiKeypadInputID; a non-numeric one makes
            // TryParse write 0, which selects device 0.
            if (!string.IsNullOrWhiteSpace(iniValue)) 
            {
                int.TryParse(iniValue, out _midiKeypadInputID);
            }

            iniValue = utils.IniGetValue(IniKeys.MidiKeypadOutputID);
            if (!string.IsNullOrWhiteSpace(iniValue))
            {
                int.TryParse(iniValue, out _midiKeypadOutputID);
            }

            try // to open and initialize MIDI device
            {
                // An existing keypad is closed before another is opened. When the input ID is
                // below 0, no new object is made and midiKeypad still refers to the closed one.
                if (midiKeypad != null)
                {
                    midiKeypad.Close();
                }

                if (_midiKeypadInputID >= 0)
                {
                    string deviceName = InputDevice.GetDeviceCapabilities(_midiKeypadInputID).name;

                    // The input device's reported name picks the class: "APC MINI" gets APCMini,
                    // and every other device gets MidiKeyboard.
                    if (deviceName == "APC MINI")
                    {
                        midiKeypad = new APCMini(_midiKeypadInputID, _midiKeypadOutputID, utils);
                    }
                    else
                    {
                        midiKeypad = new MidiKeyboard(_midiKeypadInputID, _midiKeypadOutputID, utils);
                    }
                }

            }
            catch (Exception ex)
            {
                // On failure both IDs are written as -1, so the next call reads -1 from the ini
                // and skips opening; the fields in memory keep their values.
                utils.IniUpdate(IniKeys.MidiKeypadInputID, "-1");
                utils.IniUpdate(IniKeys.MidiKeypadOutputID, "-1");
                Log.Error("InitMidiKeypad exception: ", ex);
            }

            // Mapping and event wiring happen only when input opened. The map is cleared first so
            // loading does not add onto old entries. fromIniFile picks the layout path stored in
            // the ini over the parameterless LoadFromDisk.
            if (midiKeypad != null && midiKeypad.IsInputOpen())
            {
                // clear the key map before loading it again
                midiKeypad.ClearMidiMap();

                if (fromIniFile)
                {
                    iniValue = utils.IniGetValue(IniKeys.KeymapLayoutPath);
                    midiKeypad.LoadFromDisk(iniValue);
                }
                else
                {
                    midiKeypad.LoadFromDisk();
                }
                // Opens the macro, lock and system groups and subscribes the handlers; macro keys
                // reach midiKeypad_MacroMidiKeyEvent.
                midiKeypad.MidiOpenGroup(MIDI_BUTTON_GROUPS.Macro);
                midiKeypad.MidiOpenGroup(MIDI_BUTTON_GROUPS.Lock);
                midiKeypad.MidiOpenGroup(MIDI_BUTTON_GROUPS.System);
                midiKeypad.ChannelMessageReceivedEvent += new EventHandler<ChannelMessageEventArgs>(midiKeypad_ChannelMessageReceived);
                midiKeypad.MacroMidiKeyEvent += new EventHandler<ChannelMessageEventArgs>(midiKeypad_MacroMidiKeyEvent);
                midiKeypad.LockMidiKeyEvent += new EventHandler<ChannelMessageEventArgs>(midiKeypad_LockMidiKeyEvent);
                midiKeypad.SystemMidiKeyEvent += new EventHandler<ChannelMessageEventArgs>(midiKeypad_SystemMidiKeyEvent);

            }
        }

        /*******************************************
        * Called to initialize the DMX Devices on the settings Tab
        ******************************************/
        public void InitDMXDevices()
        {
        }

        
        /*******************************************
        * Enables settings specific to device not armed   
        ******************************************/
        private void EnableSettingsTab()
        {
            // These settings can be edited only while the system is disarmed; arming locks them.
            bool enabled = !isARMED();
            textReadTimeout.Enabled = enabled;
            radioPlaybackAuto.Enabled = enabled;
            radioPlaybackManual.Enabled = enabled;
            radioPlaybackSync.Enabled = enabled;
            checkAutoLoadScript.Enabled = enabled;
            checkPauseIfLooseSync.Enabled = enabled;

            textHeartbeatMS.Enabled = enabled;
            btnFileOpen.Enabled = enabled;
        }
        
        #endregion

        #region UI Events

        #region Settings Tab Event Handlers

        private void textReadTimeout_TextChanged(object sender, EventArgs e)
        {
            // TextChanged also fires when code sets Text; while formLoaded is false, the edit is
            // neither saved nor applied.
            if (formLoaded == false)
                return;

            // The new value goes to the ini first, then ComPortSettingsChanged applies it.
            utils.IniUpdate(IniKeys.ReadTimeout, textReadTimeout.Text);
            ComPortSettingsChanged();
        }
        #endregion
        #endregion
    }
}
