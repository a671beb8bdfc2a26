/*
 * Tests the MIDI keypad's key maps: saving a layout to an .mlay file and reading it back, and
 * keeping the map when a layout fails to load. They also test that keys pressed on the virtual
 * keypad drive Form1 and its MIDI dialogs. OpenForm writes a one-macro script, saves a chosen key
 * map as the layout, and sets the ini so that Form1_Load opens device 0 and loads that layout.
 * Each test presses keys through InputDevice.PressKey, pumps the UI thread, and checks Form1's
 * private state by reflection. It also checks the last ChannelMessage in OutputDevice.Sent, which
 * is the light sent back to the keypad. Modal dialogs are driven by WinForms timers, whose ticks
 * still run inside the dialog's own message loop.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BraleLio;
using log4net;
using Multimedia.Midi;
using Xunit;
using static BraleLio.Tests.TestSupport;

namespace BraleLio.Tests
{
    // Shares the virtual keypad with the UI tests.
    [Collection("UI")]
    public class MidiKeymapTests
    {
        /// <summary>
        /// Passed to every FDUtilities and Form1 made in these tests.
        /// </summary>
        static readonly ILog log = LogManager.GetLogger(typeof(MidiKeymapTests));

        [Fact]
        public void KeymapSavedToMlayLoadsBackEqual()
        {
            FDUtilities utils = new FDUtilities(log);
            // A Guid name keeps runs apart; the finally block deletes the file even when an
            // assertion fails.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mlay");
            APCMini pad = new APCMini(0, 0, utils);
            // A second keyboard reads the file, so the test checks what reached disk, not the map
            // held by pad.
            MidiKeyboard other = new MidiKeyboard(0, -1, utils);
            try
            {
                pad.MapMidiKey(0, 8, MIDI_BUTTON_GROUPS.Macro, 1);
                pad.MapMidiKey(0, 0, MIDI_BUTTON_GROUPS.Lock, 3);
                // Uses channel 1, so the file must keep channels apart as well as keys.
                pad.MapMidiKey(1, 98, MIDI_BUTTON_GROUPS.System, (int)MIDI_CONSTANTS.system_key.CTRL);
                Assert.True(pad.SaveToDisk(path));

                midi_Keymap loaded = other.LoadFromDisk(path);

                // Each entry flattens to "channel/key=Group:Feature" and is sorted so the check
                // does not depend on dictionary order; the CTRL system key shows up as feature 4.
                Assert.Equal(
                    new[] { "0/0=Lock:3", "0/8=Macro:1", "1/98=System:4" },
                    loaded.Map.SelectMany(ch => ch.Value.Select(k =>
                        ch.Key + "/" + k.Key + "=" + k.Value.Group + ":" + k.Value.Feature)).OrderBy(s => s));
                // Looks up by group and feature, the reverse of the channel/key map, and must find
                // key 8 from the loaded file.
                midi_Key key = other.GetMidiKeyMap(MIDI_BUTTON_GROUPS.Macro, 1);
                Assert.Equal(8, key.MidiKey);
            }
            finally
            {
                // Closing both devices before deleting keeps the file from being held open.
                pad.Close();
                other.Close();
                File.Delete(path);
            }
        }

        /// <summary>
        /// A layout picked in the open dialog that does not parse leaves the keypad's map as it was.
        /// </summary>
        [Fact]
        public void LayoutThatFailsToLoadKeepsTheKeymap()
        {
            FDUtilities utils = new FDUtilities(log);
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            // The content cannot parse, so loading it must fail.
            File.WriteAllText(Path.Combine(dir, "APC MINI.mlay"), "not a layout");
            // The ini layout path makes the open dialog suggest this file.
            utils.IniUpdate(FDUtilities.IniKeys.KeymapLayoutPath, Path.Combine(dir, "APC MINI.mlay"));
            APCMini pad = new APCMini(0, 0, utils);
            // Open takes the suggested file, and OK closes the error box that follows.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
            // Each tick presses the accept button of the topmost visible form. The first tick
            // confirms the open dialog and a later one dismisses the error box.
            timer.Tick += delegate { Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible)?.AcceptButton?.PerformClick(); };
            try
            {
                pad.MapMidiKey(0, 8, MIDI_BUTTON_GROUPS.Macro, 1);
                timer.Start();
                // LoadFromDisk blocks in the dialogs until the timer answers them; the test
                // requires it to report true even though the file did not parse.
                Assert.True(pad.LoadFromDisk());
                // The mapping made before the failed load must still resolve to key 8.
                Assert.Equal(8, pad.GetMidiKeyMap(MIDI_BUTTON_GROUPS.Macro, 1).MidiKey);
            }
            finally
            {
                // Disposing stops the timer before the pad closes, so no tick reaches a closed
                // device.
                timer.Dispose();
                pad.Close();
                Directory.Delete(dir, true);
            }
        }
    }

    /// <summary>
    /// Keys pressed on the keypad stand-in reach Form1's handlers and its MIDI dialogs.
    /// </summary>
    [Collection("UI")]
    public class MidiKeypadTests
    {
        static readonly ILog log = LogManager.GetLogger(typeof(MidiKeypadTests));
        /// <summary>
        /// Must match the CONTROL column of both script rows and the name typed into comboFCNames
        /// in OpenController.
        /// </summary>
        const string Controller = "DMX1";

        // One macro (number 1) and preset lock 1 on one OpenDMX controller.
        static readonly string[] Script =
        {
            string.Join("\t", "CUE", "MACRO", "GROUP", "TABLE", "MODE", "TIME", "MS", "NEXT", "EVENT DESCRIPTION", "PFT", "ADDR", "CONTROL", "MODULE", "PIN", "CGHZ", "POS", "ANGLE", "PAN", "TILT", "QTY", "CAL", "TYPE", "DUR", "REF", "MFG", "EFFECT DESCRIPTION", "LOCK1", "LOCK2", "LOCK3", "LOCK4", "LOCK5", "LOCK6", "LOCK7", "LOCK8", "CUSTOM1"),
            string.Join("\t", "1", "1", "", "", "", "", "1000", "", "Opening", "0", "", Controller, "1", "1", "", "A", "", "", "", "1", "", "SimpleDMX", "", "", "", "", "X", "", "", "", "", "", "", "", ""),
            string.Join("\t", "2", "1", "", "", "", "", "2000", "", "Opening", "0", "", Controller, "2", "1", "", "A", "", "", "", "1", "", "SimpleDMX", "", "", "", "", "", "", "", "", "", "", "", "", ""),
        };

        /// <summary>
        /// Saves a key map as the program's layout, points the ini at the virtual keypad, and opens
        /// Form1 with the script, so Form1_Load opens the keypad and loads the map.
        /// </summary>
        static Form1 OpenForm(Action<MidiBase> map)
        {
            // Work that is posted or invoked from other threads then runs on this thread during
            // Pump.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            FDUtilities utils = new FDUtilities(log);
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            // The script rows are tab-separated, one header and two cues that both belong to macro
            // 1.
            string tbi = Path.Combine(dir, "midi.tbi");
            File.WriteAllLines(tbi, Script);
            string mlay = Path.Combine(dir, "APC MINI.mlay");
            // The caller's map is applied to a pad of its own. The pad is saved and closed before
            // Form1 opens the keypad from the ini.
            APCMini pad = new APCMini(0, 0, utils);
            map(pad);
            pad.SaveToDisk(mlay);
            pad.Close();

            // These ini values let Form1 start without a first-time wizard or a PIN. They point
            // both keypad IDs at device 0.
            utils.IniUpdate(FDUtilities.IniKeys.Language, "English");
            utils.IniUpdate(FDUtilities.IniKeys.FirstTimeWiz, "False");
            utils.IniUpdate(FDUtilities.IniKeys.FirePIN, "");
            utils.IniUpdate(FDUtilities.IniKeys.MidiKeypadInputID, "0");
            utils.IniUpdate(FDUtilities.IniKeys.MidiKeypadOutputID, "0");
            utils.IniUpdate(FDUtilities.IniKeys.KeymapLayoutPath, mlay);

            // Setting tbiFilePath before Show makes Form1_Load load this script.
            Form1 form = new Form1(log);
            form.tbiFilePath = tbi;
            form.Show();
            // The condition is always false, so this simply runs the UI messages for 200 ms while
            // loading finishes.
            Pump(() => false, 200);
            // Drops the lights sent while loading, so LastLight only sees the test's own steps.
            lock (OutputDevice.Sent)
                OutputDevice.Sent.Clear();
            return form;
        }

        /// <summary>
        /// Opens the script's controller on the first DMX port of the System tab, as the Open
        /// button does, and selects it on the Fire Control tab.
        /// </summary>
        static void OpenController(Form1 form)
        {
            // Fills the port list that SystemOpenPort opens the controller from.
            Call(form, "ComPortsScanAndLoad");
            ((ComboBox)Control(form, "comboFCNames")).Text = Controller;
            // The null sender and empty EventArgs match an event handler's signature.
            Call(form, "SystemOpenPort", null, EventArgs.Empty);
            // Selects the controller for the Fire Control tab by setting the private field
            // directly.
            typeof(Form1).GetField("_selectedCtrlFC", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, Controller);
        }

        static void Press(int channel, int key)
        {
            // The message is handled on the UI thread, so the 200 ms pump lets the handler run and
            // send its light.
            InputDevice.PressKey(channel, key);
            Pump(() => false, 200);
        }

        static ChannelMessage LastLight()
        {
            // Last throws if nothing was sent since OpenForm cleared the list.
            lock (OutputDevice.Sent)
                return OutputDevice.Sent.Last();
        }

        [Fact]
        public void LockKeyTogglesItsLock()
        {
            // Maps lock 1 onto channel 0, key 0.
            using (Form1 form = OpenForm(pad => pad.MapMidiKey(0, 0, MIDI_BUTTON_GROUPS.Lock, 1)))
            {
                Press(0, 0);
                // The first press turns customLock1 on and lights key 0 blinking red.
                Assert.True((bool)typeof(Form1).GetField("customLock1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
                Assert.Equal(0, LastLight().Data1);
                Assert.Equal((int)MIDI_COLORS.RED_BLINKING, LastLight().Data2);

                // A second press toggles it off; the light drops to steady red.
                Press(0, 0);
                Assert.False((bool)typeof(Form1).GetField("customLock1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
                Assert.Equal((int)MIDI_COLORS.RED, LastLight().Data2);
                form.Close();
            }
        }

        [Fact]
        public void CtrlKeyArmsTheController()
        {
            using (Form1 form = OpenForm(pad => pad.MapMidiKey(0, 98, MIDI_BUTTON_GROUPS.System, (int)MIDI_CONSTANTS.system_key.CTRL)))
            {
                OpenController(form);
                // Opening the controller alone leaves it unarmed; only the CTRL key should arm it.
                Assert.False(form.isARMED());

                Press(0, 98);

                Assert.True(form.isARMED());
                form.Close();
            }
        }

        [Fact]
        public void MacroKeySelectsAndPlaysItsMacro()
        {
            using (Form1 form = OpenForm(pad => pad.MapMidiKey(0, 8, MIDI_BUTTON_GROUPS.Macro, 1)))
            {
                // Mono's ListView keeps no selection before its handle exists: show the Macros tab.
                ((TabControl)Control(form, "gradientTab1")).SelectedIndex = 4;
                // Gives the Macros tab's list a handle before the key selects in it.
                Pump(() => false, 200);
                OpenController(form);
                // Enables firing, refreshes the show buttons, and sets the interlock; without
                // these the macro key would not play.
                Call(form, "FireCtrlEnableFireClick", null, EventArgs.Empty);
                Call(form, "UpdateShowButtons");
                Call(form, "ShowSetInterlock", true);

                Press(0, 8);

                ListView macros = (ListView)Control(form, "listMacros");
                // Key 8 maps to macro 1, which is the list's first item (index 0).
                Assert.Equal(0, macros.SelectedIndices[0]);
                Assert.Equal(MacroStates.Play, ((ScriptFile.SDMacro)macros.Items[0].Tag).macroCurState);
                // The playing macro's key, 8, blinks green.
                Assert.Equal(8, LastLight().Data1);
                Assert.Equal((int)MIDI_COLORS.GREEN_BLINKING, LastLight().Data2);
                form.Close();
            }
        }

        [Fact]
        public void MacroKeyPastTheScriptsMacrosDoesNothing()
        {
            // The script has one macro, so macro 2 has no list item.
            using (Form1 form = OpenForm(pad => pad.MapMidiKey(0, 9, MIDI_BUTTON_GROUPS.Macro, 2)))
            {
                // Calls the handler directly with NoteOn on channel 0, key 9, velocity 127, as the
                // key press would deliver.
                Call(form, "midiKeypad_MacroMidiKeyEvent", null, new ChannelMessageEventArgs(new ChannelMessage(ChannelCommand.NoteOn, 0, 9, 127)));
                // The only macro, item 0, must not start playing.
                Assert.NotEqual(MacroStates.Play, ((ScriptFile.SDMacro)((ListView)Control(form, "listMacros")).Items[0].Tag).macroCurState);
                form.Close();
            }
        }

        /// <summary>
        /// The Settings tab's MIDI setup button opens MidiSetup on the virtual keypad; a key
        /// pressed there is shown for the Arm feature (picked at start) and blinks yellow.
        /// </summary>
        [Fact]
        public void MidiSetupDialogShowsThePressedKeyForArm()
        {
            // No keys are mapped, so the dialog starts from an empty layout.
            using (Form1 form = OpenForm(pad => { }))
            {
                string inputs = null, armKey = null;
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
                // The first tick reads the input list and presses key 98; the next tick reads the
                // arm key field and closes the dialog.
                timer.Tick += delegate
                {
                    MidiSetup dialog = Application.OpenForms.Cast<Form>().LastOrDefault() as MidiSetup;
                    if (dialog == null)
                        return;
                    if (inputs == null)
                    {
                        inputs = string.Join(",", ((ComboBox)dialog.Controls.Find("inputComboBox", true).Single()).Items.Cast<object>());
                        InputDevice.PressKey(0, 98);
                    }
                    else
                    {
                        armKey = dialog.Controls.Find("textArmKey", true).Single().Text;
                        dialog.Close();
                    }
                };
                // PerformClick shows MidiSetup modally and returns only after the timer closes it.
                timer.Start();
                ((Button)Control(form, "btnMidiSetup")).PerformClick();
                timer.Stop();

                // "None" comes before the keypad in the input list.
                Assert.Equal("None,APC MINI", inputs);
                Assert.Equal("98", armKey);
                Assert.Equal(98, LastLight().Data1);
                Assert.Equal((int)MIDI_COLORS.YELLOW_BLINKING, LastLight().Data2);

                // The closed dialog no longer answers key presses.
                InputDevice.PressKey(0, 97);
                Pump(() => false, 200);
                Assert.NotEqual(97, LastLight().Data1);
                form.Close();
            }
        }

        /// <summary>
        /// The audio device picked in MidiSetup ("None"; the window starts on device 0) is kept on
        /// Save. The designer hides the audio list, so the test picks in it directly; the layout's
        /// save dialog is closed unsaved.
        /// </summary>
        [Fact]
        public void MidiSetupSaveKeepsThePickedAudioDevice()
        {
            using (Form1 form = OpenForm(pad => { }))
            {
                // 0 until Save is clicked in MidiSetup, 1 while the save dialog that follows is
                // awaited, and 2 once it is closed.
                int step = 0;
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
                timer.Tick += delegate
                {
                    Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault();
                    if (step == 0 && dialog is MidiSetup)
                    {
                        ((ComboBox)Control(dialog, "audioComboBox")).SelectedIndex = 0;
                        Button save = (Button)Control(dialog, "btnSave");
                        // BeginInvoke clicks Save after this tick returns; a direct click would
                        // block this tick in the save dialog. Posting it keeps the ticks running
                        // inside that dialog's loop.
                        dialog.BeginInvoke((MethodInvoker)save.PerformClick);
                        step++;
                    }
                    else if (step == 1 && dialog != null && dialog != form && !(dialog is MidiSetup))
                    {
                        dialog.Close();
                        step++;
                    }
                };
                timer.Start();
                ((Button)Control(form, "btnMidiSetup")).PerformClick();
                timer.Stop();

                // Both steps ran, so the save dialog appeared and was closed.
                Assert.Equal(2, step);
                FDUtilities utils = new FDUtilities(log);
                // A new FDUtilities reads the ini from disk, so the check sees what Save wrote.
                utils.LoadIniFile();
                // Index 0 ("None") is stored as -1.
                Assert.Equal("-1", utils.IniGetValue(FDUtilities.IniKeys.MidiAudioOutputID));
                form.Close();
            }
        }

        /// <summary>
        /// The lock tab's Map MIDI button opens MapMidi for the last lock clicked (lock 1 at
        /// start); a key pressed and OK moves lock 1 onto it. The layout's save dialog is closed
        /// unsaved, so the new key is checked in the keypad's map.
        /// </summary>
        [Fact]
        public void MapMidiDialogMapsTheLockToThePressedKey()
        {
            using (Form1 form = OpenForm(pad => pad.MapMidiKey(0, 0, MIDI_BUTTON_GROUPS.Lock, 1)))
            {
                int step = 0;
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
                timer.Tick += delegate
                {
                    Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault();
                    // The first tick presses key 5 while MapMidi is showing; the next tick clicks
                    // OK.
                    if (step == 0 && dialog is MapMidi)
                    {
                        InputDevice.PressKey(0, 5);
                        step++;
                    }
                    else if (step == 1 && dialog is MapMidi)
                    {
                        // Clicked after this tick returns, so the ticks go on in the save dialog's loop.
                        Button ok = (Button)dialog.Controls.Find("btnOK", true).Single();
                        dialog.BeginInvoke((MethodInvoker)ok.PerformClick);
                        step++;
                    }
                    else if (step == 2 && dialog != null && dialog != form && !(dialog is MapMidi))
                    {
                        dialog.Close();      // the layout's save dialog
                        step++;
                    }
                };
                ((TabControl)Control(form, "gradientTab1")).SelectedIndex = 5;   // Lockouts
                // Shows the Lockouts tab so its Map MIDI button can be clicked.
                Pump(() => false, 200);
                timer.Start();
                ((Button)Control(form, "btnMapMidiLock")).PerformClick();
                timer.Stop();

                // All three steps ran: the key press, OK, and the save dialog.
                Assert.Equal(3, step);
                // The old key 0 no longer maps to anything.
                Assert.Null(form.midiKeypad.GetMidiKeyMap(0, 0));
                midi_Key key = form.midiKeypad.GetMidiKeyMap(MIDI_BUTTON_GROUPS.Lock, 1);
                // Lock 1 now answers on key 5.
                Assert.Equal(5, key.MidiKey);
                // Lock 1 is off, so its new key is lit steady red.
                Assert.Equal((int)MIDI_COLORS.RED, LastLight().Data2);
                form.Close();
            }
        }
    }
}
