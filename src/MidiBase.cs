/*
 * Wraps one MIDI input device and one MIDI output device, together with a keymap that ties channel
 * and key pairs to a button group and a feature index. The constructor opens each device when its
 * ID is not negative, and each incoming channel message then goes through two handlers. One
 * handler looks the channel and Data1 up in the keymap and raises the Lock, Macro or System event
 * of the mapped group. The other raises ChannelMessageReceivedEvent for the message. The keymap
 * can be saved to and loaded from .mlay XML files, chosen through file dialogs whose starting
 * folder comes from the INI settings.
 */
using log4net;
using Multimedia.Midi;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace BraleLio
{
    public class MidiBase
    {
        /// <summary>
        /// A value of -1 marks a device that is not open, and IsInputOpen and IsOutputOpen test it
        /// together with the device field.
        /// </summary>
        protected int keypadInputID = -1;
        protected int keypadOutputID = -1;

        protected string keypadInputName;
        protected string keypadOutputName;

        protected InputDevice inKeypadDevice;
        protected OutputDevice outKeypadDevice;
        protected ChannelStopper stopper;
        protected FDUtilities utils;

        /// <summary>
        /// A two-level map from MIDI channel to key (note or Data1) to midi_FDFeature. The input
        /// handler, the mapping methods and APCMini's light code all read it, and LoadFromDisk
        /// replaces the whole object.
        /// </summary>
        protected midi_Keymap Keymap = new midi_Keymap();
        /// <summary>
        /// Holds the default or chosen layout path, which the dialog overloads set before the
        /// dialog opens.
        /// </summary>
        private string midiLayoutPath;

        public MidiBase(int keypadIn, int keypadOut, FDUtilities ut)
        {
            utils = ut;

            // Open MIDI Input Device
            try
            {
                if (inKeypadDevice != null)
                    CloseInKeypad();

                if (stopper != null)
                    CloseStopper();

                // A negative ID leaves the input closed, so IsInputOpen stays false.
                if (keypadIn >= 0)
                {
                    inKeypadDevice = new InputDevice(keypadIn);
                    keypadInputID = keypadIn;
                    keypadInputName = InputDevice.GetDeviceCapabilities(keypadIn).name;

                    // Each incoming message is passed to the stopper before routing, and
                    // CloseStopper calls its AllSoundOff when the devices are closed.
                    stopper = new ChannelStopper();

                    inKeypadDevice.ChannelMessageReceived += 
                        delegate(object device, ChannelMessageEventArgs e)
                        {
                            // Any exception while routing is caught here, written to the console
                            // with the message's data bytes, and not rethrown.
                            try
                            {
                                stopper.Process(e.Message);
                                Console.Write("Got MIDI Values: D1={0} D2={1}\n", e.Message.Data1, e.Message.Data2);

                                // Routing needs both the channel and the key (Data1) to be mapped.
                                // An unmapped message goes no further in this handler but still
                                // reaches ChannelMessageReceivedEvent through the second handler.
                                // For example, a message on channel 0 with Data1 56 mapped to
                                // Macro 4 raises MacroMidiKeyEvent.
                                if (Keymap.Map.ContainsKey(e.Message.MidiChannel))
                                    if (Keymap.Map[e.Message.MidiChannel].ContainsKey(e.Message.Data1))
                                    {
                                        midi_FDFeature
                                            feature = Keymap.Map[e.Message.MidiChannel][e.Message.Data1];

                                        switch (feature.Group)
                                        {
                                            case MIDI_BUTTON_GROUPS.Lock:
                                                RaiseLockMidiKeyEvent(e);
                                                break;
                                            case MIDI_BUTTON_GROUPS.Macro:
                                                RaiseMacroMidiKeyEvent(e);
                                                break;
                                            case MIDI_BUTTON_GROUPS.System:
                                                RaiseSystemMidiKeyEvent(e);
                                                break;
                                            default:
                                                // NONE SUPPORTED AT THIS TIME
                                                break;
                                        }
                                    }
                            }
                            catch (Exception ex)
                            {
                                Console.Write("EXCEPTION! MIDI Values: D1={0} D2={1}\nException: {2}", e.Message.Data1, e.Message.Data2, ex);
                            }
                        };
                    inKeypadDevice.ChannelMessageReceived += new EventHandler<ChannelMessageEventArgs>(ChannelMessageReceived);
                    // Recording starts once both handlers are attached, so no message goes unrouted.
                    inKeypadDevice.StartRecording();
                }
            }
            catch (Exception ex)
            {
                // The input state is reset to its closed values so that IsInputOpen reports false,
                // and the output is still attempted below.
                utils.Log.Error("EXCEPTION! MidiBase Constructor InKeypadDevice", ex);
                inKeypadDevice = null;
                keypadInputID = -1;
                keypadInputName = null;
            }

            // Open MIDI Output Device
            try
            {
                if (outKeypadDevice != null)
                    CloseOutKeypad();

                // A negative ID leaves the output closed, and APCMini's SetButtonColor then sends
                // nothing.
                if (keypadOut >= 0)
                {
                    outKeypadDevice = new OutputDevice(keypadOut);
                    keypadOutputID = keypadOut;
                    keypadOutputName = OutputDevice.GetDeviceCapabilities(keypadOut).name;
                }
            }
            catch (Exception ex)
            {
                utils.Log.Error("EXCEPTION! MidiBase Constructor OutKeypadDevice", ex);
                outKeypadDevice = null;
                keypadOutputID = -1;
                keypadOutputName = null;
            }
        }

        /// <summary>
        /// The steps run in order inside one try, so an exception in one step skips the remaining
        /// steps and is only logged. The keymap is cleared after the devices are closed.
        /// </summary>
        public void Close()
        {
            // Close MIDI Devices
            try
            {
                CloseStopper();
                CloseInKeypad();
                CloseOutKeypad();
                ClearKeymap();
            }
            catch (Exception e)
            {
                utils.Log.Error("EXCEPTION! MidiBase Close", e);
            }
        }

        public void CloseStopper()
        {
            if (stopper != null)
            {
                stopper.AllSoundOff();
                stopper = null;
            }
        }

        /// <summary>
        /// Recording is stopped before the device is reset and closed, matching StartRecording in
        /// the constructor. Nulling the field makes later calls do nothing.
        /// </summary>
        public void CloseInKeypad()
        {
            if (inKeypadDevice != null)
            {
                inKeypadDevice.StopRecording();
                inKeypadDevice.Reset();
                inKeypadDevice.Close();
                inKeypadDevice = null;
            }
        }

        /// <summary>
        /// Setting the field to null makes repeated calls harmless and makes IsOutputOpen false.
        /// </summary>
        public void CloseOutKeypad()
        {
            if (outKeypadDevice != null)
            {
                outKeypadDevice.Reset();
                outKeypadDevice.Close();
                outKeypadDevice = null;
            }
        }
        #region Midi Keymap

        /// <summary>
        /// Empties the mappings but keeps the keymap object, as ClearMidiMap also does.
        /// </summary>
        public void ClearKeymap()
        {
            if (Keymap != null)
                Keymap.Map.Clear();
        }

        public event EventHandler<ChannelMessageEventArgs> ChannelMessageReceivedEvent;
        void ChannelMessageReceived(object sender, ChannelMessageEventArgs e)
        {
            RaiseChannelEvent(e);
        }
        /// <summary>
        /// With no subscribers the event is null and the message is not forwarded; the Lock, Macro
        /// and System raisers below follow the same pattern.
        /// </summary>
        protected void RaiseChannelEvent(ChannelMessageEventArgs e)
        {
            if (ChannelMessageReceivedEvent == null)
                return;
            ChannelMessageReceivedEvent(this, e);
        }

        public event EventHandler<ChannelMessageEventArgs> LockMidiKeyEvent;
        void LockMidiKeyReceived(object sender, ChannelMessageEventArgs e)
        {
            RaiseLockMidiKeyEvent(e);
        }
        protected void RaiseLockMidiKeyEvent(ChannelMessageEventArgs e)
        {
            if (LockMidiKeyEvent == null)
                return;
            LockMidiKeyEvent(this, e);
        }

        public event EventHandler<ChannelMessageEventArgs> MacroMidiKeyEvent;
        void MacroMidiKeyReceived(object sender, ChannelMessageEventArgs e)
        {
            RaiseMacroMidiKeyEvent(e);
        }
        protected void RaiseMacroMidiKeyEvent(ChannelMessageEventArgs e)
        {
            if (MacroMidiKeyEvent == null)
                return;
            MacroMidiKeyEvent(this, e);
        }
        public event EventHandler<ChannelMessageEventArgs> SystemMidiKeyEvent;
        void SystemMidiKeyReceived(object sender, ChannelMessageEventArgs e)
        {
            RaiseSystemMidiKeyEvent(e);
        }
        protected void RaiseSystemMidiKeyEvent(ChannelMessageEventArgs e)
        {
            if (SystemMidiKeyEvent == null)
                return;
            SystemMidiKeyEvent(this, e);
        }

        #endregion

        public void ClearMidiMap()
        {
            if (Keymap != null)
                Keymap.Map.Clear();
        }
        /// <summary>
        /// The channel and the key must each be 0..127, a Lock index 1..8 and a Macro index 1..128,
        /// while any other group accepts any index. For example, MapMidiKey(0, 56, Lock, 9) returns
        /// false and changes nothing. Mapping a key that is already mapped replaces its feature.
        /// </summary>
        public bool MapMidiKey(int channel, int midi_key, MIDI_BUTTON_GROUPS group, int index)
        {
            if (channel < 0 || channel > 127)
                return false;
            if (midi_key < 0 || midi_key > 127)
                return false;
            if (group == MIDI_BUTTON_GROUPS.Lock)
                if (index < 1 || index > 8)
                    return false;
            if (group == MIDI_BUTTON_GROUPS.Macro)
                if (index < 1 || index > 128)
                    return false;

            // Creates the channel's inner dictionary on first use.
            if (!Keymap.Map.ContainsKey(channel))
                Keymap.Map.Add(
                    channel,
                    new SerializableDictionary<int, midi_FDFeature>());

            if (!Keymap.Map[channel].ContainsKey(midi_key))
                Keymap.Map[channel].Add(
                    midi_key,
                    new midi_FDFeature(group, index));
            else
                Keymap.Map[channel][midi_key] = new midi_FDFeature(group, index);
            return true;
        }
        /// <summary>
        /// Returns a midi_Key copied from the entry before removal, or null when the channel or key
        /// is not mapped. The channel's dictionary stays in place even when it becomes empty.
        /// </summary>
        public midi_Key RemoveMidiKey(int channel, int midi_key)
        {
            if (Keymap.Map.ContainsKey(channel))
                if (Keymap.Map[channel].ContainsKey(midi_key))
                {
                    midi_Key midi_key_remove =
                        new midi_Key(channel, midi_key,
                            Keymap.Map[channel][midi_key].Group, Keymap.Map[channel][midi_key].Feature);
                    Keymap.Map[channel].Remove(midi_key);
                    return midi_key_remove;
                }
            return null;
        }
        /// <summary>
        /// Removes only the first entry found with this group and feature, or returns null if none
        /// matches.
        /// </summary>
        public midi_Key RemoveMidiFeature(MIDI_BUTTON_GROUPS group, int feature)
        {
            foreach (int midi_channel in Keymap.Map.Keys)
                foreach (KeyValuePair<int, midi_FDFeature> entry in Keymap.Map[midi_channel])
                {
                    midi_FDFeature fdFeat = entry.Value;
                    if (fdFeat.Group == group && fdFeat.Feature == feature)
                    {
                        midi_Key midi_key_remove =
                            new midi_Key(midi_channel, entry.Key,
                                group, feature);
                        // Returning right after the removal means the enumeration of the changed
                        // dictionary does not continue.
                        RemoveMidiKey(midi_channel, entry.Key);
                        return midi_key_remove;
                    }
                }

            return null;
        }
        /// <summary>
        /// Builds a new midi_Key from the mapping, or returns null when the channel or key is
        /// absent. The keymap itself is not changed.
        /// </summary>
        public midi_Key GetMidiKeyMap(int midi_channel, int midi_key)
        {
            if (Keymap.Map.ContainsKey(midi_channel))
                if (Keymap.Map[midi_channel].ContainsKey(midi_key))
                    return new midi_Key(midi_channel, midi_key,
                        Keymap.Map[midi_channel][midi_key].Group, Keymap.Map[midi_channel][midi_key].Feature);
                else
                    return null;
            else
                return null;
        }
        /// <summary>
        /// Finds a key by scanning every channel and key, and the first match in dictionary
        /// enumeration order wins.
        /// </summary>
        public midi_Key GetMidiKeyMap(MIDI_BUTTON_GROUPS group, int feature)
        {
            foreach (int midi_channel in Keymap.Map.Keys)
                foreach (int midi_key in Keymap.Map[midi_channel].Keys)
                {
                    if (Keymap.Map[midi_channel][midi_key].Group == group &&
                        Keymap.Map[midi_channel][midi_key].Feature == feature)
                        return new midi_Key(midi_channel, midi_key, group, feature);
                }

            return null;
        }

        /// <summary>
        /// Starts the dialog in the folder of the layout path stored in the INI file, or in
        /// AppDataPath when none is stored, with the input device name as the default file name.
        /// For example, a stored path of C:\Layouts\old.mlay and an input name of Pad give the
        /// default C:\Layouts\Pad.mlay.
        /// </summary>
        public bool SaveToDisk()
        {
            String path;
            String prevLayoutPath = utils.IniGetValue(FDUtilities.IniKeys.KeymapLayoutPath);
            if (String.IsNullOrWhiteSpace(prevLayoutPath))
                path = utils.AppDataPath;
            else
                path = Path.GetDirectoryName(prevLayoutPath);
            midiLayoutPath = path + "\\" + this.keypadInputName + ".mlay";

            SaveFileDialog
                sfd = new SaveFileDialog();
            sfd.SetInitialDirectory(".mlay", path);
            sfd.RestoreDirectory = true;
            sfd.FileName = this.keypadInputName + ".mlay";
            sfd.Filter = "Midi Layout (*.mlay)|*.mlay|All files (*.*)|*.*";
            sfd.CheckPathExists = true;
            sfd.OverwritePrompt = true;
            if (sfd.ShowDialog() == DialogResult.OK)
            {
                // The chosen path is stored in the INI file before writing, so the next dialog
                // opens in that folder even if the save then fails.
                midiLayoutPath = sfd.FileName;
                utils.IniUpdate(FDUtilities.IniKeys.KeymapLayoutPath, midiLayoutPath);

                return SaveToDisk(midiLayoutPath);
            }
            return false;
        }
        /// <summary>
        /// Saves a midi keymap to the specified path
        /// path needs to be .mlay and not just a base file name
        /// </summary>
        /// <param name="path">file name with path</param>
        /// <returns>boolean</returns>
        public bool SaveToDisk(String path)
        {
            // Serializes the whole keymap as XML to the given path. On an exception the error is
            // logged, shown in a message box, and false is returned.
            try
            {
                // Save FD Keymap
                FDUtilities.WriteToXmlFile<midi_Keymap>(path, this.Keymap, false);
                utils.Log.InfoFormat("Save midi keyboard map for {0} to {1}", GetInputName(), this.midiLayoutPath);
            }
            catch (Exception ex)
            {
                utils.Log.Error("MidiKeypad SaveToDisk threw exception!", ex);
                MessageBox.Show("There was a problem saving your midi layout.\nException: " + ex.ToString());
                return false;
            }
            return true;
        }
        /// <summary>
        /// Uses the same starting folder and default name as SaveToDisk and does not update the INI
        /// file. It returns true whenever the dialog is confirmed, because load errors are reported
        /// by the path overload.
        /// </summary>
        public bool LoadFromDisk()
        {
            String path;
            String prevLayoutPath = utils.IniGetValue(FDUtilities.IniKeys.KeymapLayoutPath);
            if (String.IsNullOrWhiteSpace(prevLayoutPath))
                path = utils.AppDataPath;
            else
                path = Path.GetDirectoryName(prevLayoutPath);
            midiLayoutPath = path + "\\" + this.keypadInputName + ".mlay";

            OpenFileDialog
                ofd = new OpenFileDialog();
            ofd.SetInitialDirectory(".mlay", path);
            ofd.RestoreDirectory = true;
            ofd.FileName = this.keypadInputName + ".mlay";

            ofd.Filter = "Midi Layout (*.mlay)|*.mlay|All files (*.*)|*.*";
            ofd.CheckPathExists = true;
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                LoadFromDisk(ofd.FileName);
                return true;
            }
            return false;
        }
        public midi_Keymap LoadFromDisk(String path)
        {
            // A missing file leaves the keymap unchanged and returns the current one. A read error
            // also leaves it unchanged, but it returns null after logging the error and showing a
            // message box.
            try
            {
                // Load FD Keymap
                if (System.IO.File.Exists(path))
                    this.Keymap = FDUtilities.ReadFromXmlFile<midi_Keymap>(path);
            }
            catch (Exception ex)
            {
                utils.Log.Error("MidiKeypad LoadFromDisk threw exception!", ex);
                MessageBox.Show("There was a problem loading your midi layout.\nException: " + ex.ToString());
                return null;
            }

            return Keymap;
        }
        /// <summary>
        /// The input counts as open only when both the ID and the device are set, and a failed open
        /// resets both.
        /// </summary>
        public bool IsInputOpen()
        {
            return this.keypadInputID != -1 && this.inKeypadDevice != null;
        }
        public bool IsOutputOpen()
        {
            return this.keypadOutputID != -1 && this.outKeypadDevice != null;
        }
        public string GetInputName()
        {
            return this.keypadInputName;
        }
        public string GetOutputName()
        {
            return this.keypadOutputName;
        }


    }
}
