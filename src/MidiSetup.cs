/*
 * Dialog for choosing the MIDI keypad devices and for mapping keypad buttons to the system group's
 * features, where pressing a key assigns it to whichever feature's radio button is checked. Each
 * device list puts "None" at index 0, so a stored device ID is the combo index minus one and -1
 * means no device. Key presses are held in temp_map and blink yellow on the keypad. Save writes
 * them into the keypad map and to disk, while Close returns their lights to their saved state. The
 * note handler is attached to the parent's keypad in the constructor, moved to the new keypad by
 * Connect Midi, and detached when the form closes.
 */
using System;
using System.Windows.Forms;
using Multimedia.Midi;

namespace BraleLio
{
    public partial class MidiSetup : Form
    {
        /// <summary>
        /// Device names stay null until Connect Midi or Save fills them, unless no devices exist,
        /// in which case the name properties report "None".
        /// </summary>
        private string inputDeviceName;
        private string outputDeviceName;
        private string audioDeviceName;
        /// <summary>
        /// -1 selects the "None" entry when the form is shown; a caller can preset these through
        /// the ID properties before showing the form.
        /// </summary>
        private int inputDeviceID = -1;
        private int outputDeviceID = -1;
        private int audioDeviceID = -1;
        /// <summary>
        /// The parent supplies the keypad object, the ini writer and the keypad re-initialisation
        /// used by Connect Midi.
        /// </summary>
        private Form1 myParent;

        /// <summary>
        /// Can be null when the parent has no keypad, so the mapping and light calls outside the
        /// note handler are guarded.
        /// </summary>
        public IMidiKeypad Midi;
        /// <summary>
        /// Channel, key and feature code of the most recent NoteOn; Feature keeps its previous
        /// value if no radio button is checked.
        /// </summary>
        int MidiChannel = -1;
        int MidiKey = -1;
        int Feature;
        /// <summary>
        /// Mappings pending until Save, with at most one entry per channel/key pair because the
        /// note handler reassigns a repeated pair instead of adding it again.
        /// </summary>
        System.Collections.Generic.List<midi_Key> temp_map = new System.Collections.Generic.List<midi_Key>();
        
        public MidiSetup(Form1 parent)
        {
            myParent = parent;
            StartPosition = FormStartPosition.CenterParent;


            // The handler is attached to whatever keypad the parent holds now; a later reconnect
            // replaces it in btnConnectMidi_Click.
            Midi = myParent.midiKeypad;
            if(Midi != null)
            {
                Midi.ChannelMessageReceivedEvent += new EventHandler<Multimedia.Midi.ChannelMessageEventArgs>(midi_ChannelMessageReceivedEvent);
            }

            InitializeComponent();
            
            // Index 0 is "None", so device i lands at index i + 1; for example input device 0 is
            // item 1.
            inputComboBox.Items.Add("None");
            if (InputDevice.DeviceCount > 0)
            {
                for (int i = 0; i < InputDevice.DeviceCount; i++)
                {
                    inputComboBox.Items.Add(InputDevice.GetDeviceCapabilities(i).name);
                }
            }
            
            outputComboBox.Items.Add("None");
            if (OutputDevice.DeviceCount > 0)
            {
                for (int i = 0; i < OutputDevice.DeviceCount; i++)
                {
                    outputComboBox.Items.Add(OutputDevice.GetDeviceCapabilities(i).name);
                }
            }
            // Filled from the output devices, like outputComboBox; the list and its label are
            // hidden by the designer settings.
            audioComboBox.Items.Add("None");
            if (OutputDevice.DeviceCount > 0)
            {
                for (int i = 0; i < OutputDevice.DeviceCount; i++)
                {
                    audioComboBox.Items.Add(OutputDevice.GetDeviceCapabilities(i).name);
                }
            }

            // Arm is preselected so a key press has a target feature from the start.
            radioMapArm.Checked = true;
            if(Midi != null)
            {
                LoadSavedMap();
            }
        }
        
        /// <summary>
        /// Shows the keypad's current system-group mapping in each row's channel and key boxes, and
        /// blanks a row whose feature has no mapping. The Arm row reads the CTRL feature and the
        /// Hold Fire row reads HOLD.
        /// </summary>
        private void LoadSavedMap()
        {
            midi_Key key = Midi.GetMidiKeyMap(MIDI_BUTTON_GROUPS.System, (int)MIDI_CONSTANTS.system_key.ENABLE);
            if(key!= null)
            {
                textEnableChannel.Text = key.MidiChannel.ToString();
                textEnableKey.Text = key.MidiKey.ToString();
            }
            else
            {
                textEnableChannel.Text = "";
                textEnableKey.Text = "";
            }

            key = Midi.GetMidiKeyMap(MIDI_BUTTON_GROUPS.System, (int)MIDI_CONSTANTS.system_key.PLAY);
            if (key != null)
            {
                textPlayChannel.Text = key.MidiChannel.ToString();
                textPlayKey.Text = key.MidiKey.ToString();
            }
            else
            {
                textPlayChannel.Text = "";
                textPlayKey.Text = "";
            }

            key = Midi.GetMidiKeyMap(MIDI_BUTTON_GROUPS.System, (int)MIDI_CONSTANTS.system_key.PAUSE);
            if (key != null)
            {
                textPauseChannel.Text = key.MidiChannel.ToString();
                textPauseKey.Text = key.MidiKey.ToString();
            }
            else
            {
                textPauseChannel.Text = "";
                textPauseKey.Text = "";
            }

            key = Midi.GetMidiKeyMap(MIDI_BUTTON_GROUPS.System, (int)MIDI_CONSTANTS.system_key.STOP);
            if (key != null)
            {
                textStopChannel.Text = key.MidiChannel.ToString();
                textStopKey.Text = key.MidiKey.ToString();
            }
            else
            {
                textStopChannel.Text = "";
                textStopKey.Text = "";
            }
            
            key = Midi.GetMidiKeyMap(MIDI_BUTTON_GROUPS.System, (int)MIDI_CONSTANTS.system_key.CTRL);
            if (key != null)
            {
                textArmChannel.Text = key.MidiChannel.ToString();
                textArmKey.Text = key.MidiKey.ToString();
            }
            else
            {
                textArmChannel.Text = "";
                textArmKey.Text = "";
            }

            key = Midi.GetMidiKeyMap(MIDI_BUTTON_GROUPS.System, (int)MIDI_CONSTANTS.system_key.HOLD);
            if (key != null)
            {
                textHoldFireChannel.Text = key.MidiChannel.ToString();
                textHoldFireKey.Text = key.MidiKey.ToString();
            }
            else
            {
                textHoldFireChannel.Text = "";
                textHoldFireKey.Text = "";
            }
        }

        /// <summary>
        /// A new delegate for the same instance method compares equal to the attached one, so this
        /// removes the handler added earlier.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (Midi != null)
                Midi.ChannelMessageReceivedEvent -= new EventHandler<Multimedia.Midi.ChannelMessageEventArgs>(midi_ChannelMessageReceivedEvent);
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Turns each stored ID into a combo index. For example, -1 selects 0 ("None") and ID 2
        /// selects item 3, while an ID past the end of the list also falls back to "None".
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            //Set selected items
            if ((inputDeviceID+1) < inputComboBox.Items.Count)
            {
                inputComboBox.SelectedIndex = inputDeviceID+1;
            }
            else
            {
                inputComboBox.SelectedIndex = 0;
            }

            if ((outputDeviceID+1) < outputComboBox.Items.Count)
            {
                outputComboBox.SelectedIndex = outputDeviceID+1;
            }
            else
            {
                outputComboBox.SelectedIndex = 0;
            }

            if ((audioDeviceID+1) < audioComboBox.Items.Count)
            {
                audioComboBox.SelectedIndex = audioDeviceID+1;
            }
            else
            {
                audioComboBox.SelectedIndex = 0;
            }
            
            base.OnShown(e);
        }

        /// <summary>
        /// Stores the selected devices in the ini file and rebuilds the keypad, so the new devices
        /// take effect without Save. A side is skipped when the system reports no devices of that
        /// kind.
        /// </summary>
        private void btnConnectMidi_Click(object sender, EventArgs e)
        {
            if (InputDevice.DeviceCount > 0)
            {
                inputDeviceID = inputComboBox.SelectedIndex-1;
                // The ID is written even when it is -1, which records the "None" choice.
                myParent.utils.IniUpdate(FDUtilities.IniKeys.MidiKeypadInputID, inputDeviceID.ToString());
                if (inputDeviceID >= 0)
                {
                    inputDeviceName = InputDevice.GetDeviceCapabilities(inputDeviceID).name;
                }
                else
                {
                    inputDeviceName = "None";
                }
            }


            if (OutputDevice.DeviceCount > 0)
            {
                outputDeviceID = outputComboBox.SelectedIndex-1;
                myParent.utils.IniUpdate(FDUtilities.IniKeys.MidiKeypadOutputID, outputDeviceID.ToString());
                if (outputDeviceID >= 0)
                {
                    outputDeviceName = OutputDevice.GetDeviceCapabilities(outputDeviceID).name;
                }
                else
                {
                    outputDeviceName = "None";
                }
            }

            // The parent may hand back a different keypad object, so the old one is left, Midi is
            // read again and the saved map is reloaded from it.
            if (Midi != null)
                Midi.ChannelMessageReceivedEvent -= new EventHandler<Multimedia.Midi.ChannelMessageEventArgs>(midi_ChannelMessageReceivedEvent);
            // After this call the parent's keypad may be null, which the check below handles.
            myParent.InitMidiKeypad(false);
            Midi = myParent.midiKeypad;
            if(Midi != null)
            {
                // Pending entries in temp_map are kept across the reconnect; only the displayed
                // map is refreshed from the new keypad.
                LoadSavedMap();
                Midi.ChannelMessageReceivedEvent += new EventHandler<Multimedia.Midi.ChannelMessageEventArgs>(midi_ChannelMessageReceivedEvent);
            }
                    
        }
        
        /// <summary>
        /// Only NoteOn messages are used, and Data1 of a NoteOn is the note number that identifies
        /// the pressed key. The row for the checked feature shows the pressed channel and key, and
        /// the pair is recorded as pending for that feature. It is not applied to the keypad until
        /// Save.
        /// </summary>
        void midi_ChannelMessageReceivedEvent(object sender, Multimedia.Midi.ChannelMessageEventArgs e)
        {
            if (e.Message.Command == ChannelCommand.NoteOn)
            {
                MidiChannel = e.Message.MidiChannel;
                MidiKey = e.Message.Data1;

                if (radioMapEnable.Checked)
                {
                    textEnableChannel.Text = MidiChannel.ToString();
                    textEnableKey.Text = MidiKey.ToString();
                    Feature = (int)MIDI_CONSTANTS.system_key.ENABLE;
                }
                else if (radioMapPlay.Checked)
                {
                    textPlayChannel.Text = MidiChannel.ToString();
                    textPlayKey.Text = MidiKey.ToString();
                    Feature = (int)MIDI_CONSTANTS.system_key.PLAY;
                }
                else if (radioMapPause.Checked)
                {
                    textPauseChannel.Text = MidiChannel.ToString();
                    textPauseKey.Text = MidiKey.ToString();
                    Feature = (int)MIDI_CONSTANTS.system_key.PAUSE;
                }
                else if (radioMapStop.Checked)
                {
                    textStopChannel.Text = MidiChannel.ToString();
                    textStopKey.Text = MidiKey.ToString();
                    Feature = (int)MIDI_CONSTANTS.system_key.STOP;
                }
                else if (radioMapArm.Checked)
                {
                    textArmChannel.Text = MidiChannel.ToString();
                    textArmKey.Text = MidiKey.ToString();
                    Feature = (int)MIDI_CONSTANTS.system_key.CTRL;
                }
                else if (radioMapHoldFire.Checked)
                {
                    textHoldFireChannel.Text = MidiChannel.ToString();
                    textHoldFireKey.Text = MidiKey.ToString();
                    Feature = (int)MIDI_CONSTANTS.system_key.HOLD;
                }


                // For example, if key 36 on channel 0 is pending for Arm and is pressed again
                // while Play is checked, the same entry is switched to PLAY rather than added a
                // second time.
                foreach (midi_Key m in temp_map)
                {
                    //Search for previously marked keys
                    //If found, don't allow same button to be mapped twice
                    //Unmap the old button and move to the new button
                    if (m.MidiChannel == MidiChannel && m.MidiKey == MidiKey)
                    {
                        m.FDFeature = new midi_FDFeature(MIDI_BUTTON_GROUPS.System, Feature);
                        Midi.SetButtonColor(m.MidiChannel, m.MidiKey, MIDI_COLORS.YELLOW_BLINKING);
                        // Returning here skips the Add below, which keeps one entry per
                        // channel/key pair.
                        return;
                    }
                }
                temp_map.Add(new midi_Key(MidiChannel, MidiKey, MIDI_BUTTON_GROUPS.System, Feature));
                Midi.SetButtonColor(MidiChannel, MidiKey, MIDI_COLORS.YELLOW_BLINKING);
            }
        }

        /// <summary>
        /// Applies the pending entries in list order and saves the map to disk. It then captures
        /// the device selections so the caller can read them through the properties. The form
        /// closes because DialogResult is set here and also on the button itself.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            midi_Key old;
            if (Midi != null)
            {
                foreach (midi_Key k in temp_map)
                {
                    // Whatever key currently holds this feature is unmapped and its light is
                    // switched off before the new key takes the feature. So if two entries target
                    // the same feature, the later one in the list is the one left mapped.
                    old = Midi.RemoveMidiFeature(k.FDFeature.Group, k.FDFeature.Feature); //Unmap old button
                    if (old != null)
                    {
                        Midi.SetButtonColor(old.MidiChannel, old.MidiKey, MIDI_COLORS.OFF);
                    }

                    Midi.MapMidiKey(k.MidiChannel, k.MidiKey, k.FDFeature.Group, k.FDFeature.Feature); //Map new button
                    // This overload takes the feature rather than a channel/key pair and sets the
                    // feature's button to its waiting state.
                    Midi.SetButtonColor(k.FDFeature.Group, k.FDFeature.Feature, MIDI_BUTTON_STATES.WAITING); //Light new button
                }
                Midi.SaveToDisk();
            }


            // The audio selection is read inside the output check because its list is filled from
            // the output devices.
            if (InputDevice.DeviceCount > 0)
            {
                inputDeviceID = inputComboBox.SelectedIndex-1;
                inputDeviceName = inputDeviceID >= 0 ? InputDevice.GetDeviceCapabilities(inputDeviceID).name : "None";
            }
            if (OutputDevice.DeviceCount > 0)
            {
                outputDeviceID = outputComboBox.SelectedIndex-1;
                outputDeviceName = outputDeviceID >= 0 ? OutputDevice.GetDeviceCapabilities(outputDeviceID).name : "None";
                audioDeviceID = audioComboBox.SelectedIndex-1;
                audioDeviceName = audioDeviceID >= 0 ? OutputDevice.GetDeviceCapabilities(audioDeviceID).name : "None";
            }

            DialogResult = DialogResult.OK;
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            // Pending buttons stop blinking: a mapped one shows its feature's waiting light again,
            // any other goes off.
            if (Midi != null)
            {
                foreach (midi_Key k in temp_map)
                {
                    // Looks the key up by channel and key to find what the saved map assigns to
                    // it, which after a Save may differ from the pending entry.
                    midi_Key saved = Midi.GetMidiKeyMap(k.MidiChannel, k.MidiKey);
                    if (saved != null)
                        Midi.SetButtonColor(saved.FDFeature.Group, saved.FDFeature.Feature, MIDI_BUTTON_STATES.WAITING);
                    else
                        Midi.SetButtonColor(k.MidiChannel, k.MidiKey, MIDI_COLORS.OFF);
                }
            }
            DialogResult = DialogResult.Cancel;
        }

        #region Properties
        /// <summary>
        /// Gets or sets the input device ID.
        /// </summary>
        public int InputDeviceID
        {
            // Reports -1 whenever the system has no input devices, whatever was stored before.
            get
            {
                if (InputDevice.DeviceCount == 0)
                {
                    return -1;
                }
                return inputDeviceID;
            }
            // When no input devices exist the value is ignored and -1 is stored, so OnShown
            // selects "None".
            set
            {
                if (InputDevice.DeviceCount == 0)
                {
                    inputDeviceID = -1;
                }
                else
                {
                    inputDeviceID = value;
                }
            }
        }

        /// <summary>
        /// With no input devices this is "None"; otherwise it is whatever Connect Midi or Save last
        /// set, and null before either runs.
        /// </summary>
        public string InputDeviceName
        {
            get 
            {
                if (InputDevice.DeviceCount == 0)
                {
                    return "None";
                }
                return inputDeviceName;
            }
        }

        /// <summary>
        /// Gets or sets the output device ID.
        /// </summary>
        public int OutputDeviceID
        {
            // Reports -1 whenever the system has no output devices.
            get
            {
                if (OutputDevice.DeviceCount == 0)
                {
                    return -1;
                }
                return outputDeviceID;
            }
            // Ignores the value and stores -1 when there are no output devices.
            set
            {
                if (OutputDevice.DeviceCount == 0)
                {
                    outputDeviceID = -1;
                }
                else
                {
                    outputDeviceID = value;
                }
            }
        }

        /// <summary>
        /// Returns null until Connect Midi or Save sets the name, unless there are no output
        /// devices.
        /// </summary>
        public string OutputDeviceName
        {
            get 
            {
                if (OutputDevice.DeviceCount == 0)
                {
                    return "None";
                }
                return outputDeviceName; 
            }
        }

        /// <summary>
        /// Gets or sets the audio device ID.
        /// </summary>
        public int AudioDeviceID
        {
            // Depends on the output device count because the audio list is built from the output
            // devices.
            get
            {
                if (OutputDevice.DeviceCount == 0)
                {
                    return -1;
                }
                return audioDeviceID;
            }
            // Ignores the value and stores -1 when there are no output devices.
            set
            {
                if (OutputDevice.DeviceCount == 0)
                {
                    audioDeviceID = -1;
                }
                else
                {
                    audioDeviceID = value;
                }
            }
        }

        /// <summary>
        /// Set only by Save, since Connect Midi does not read the audio selection.
        /// </summary>
        public string AudioDeviceName
        {
            get
            {
                if (OutputDevice.DeviceCount == 0)
                {
                    return "None";
                }
                return audioDeviceName;
            }
        }
        #endregion
    }
}
