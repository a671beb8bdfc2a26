/*
 * Drives the lights of a MIDI pad controller, building on the device and keymap handling inherited
 * from MidiBase. A button's light is set by sending a NoteOn to the output device, with the key as
 * note and a MIDI_COLORS value as velocity. The group-level methods find keys in the shared keymap
 * by group and feature, and they turn a MIDI_BUTTON_STATES value into a color. They then send that
 * color through the key-level overload. Nothing is sent while the output device is not open.
 */
using log4net;
using Multimedia.Midi;
using System.Windows.Forms;

namespace BraleLio
{
    public class APCMini : MidiBase, IMidiKeypad
    {

        /// <summary>
        /// Both device IDs go straight to MidiBase, which opens the devices. Either side stays
        /// closed if its ID is negative or opening it fails.
        /// </summary>
        public APCMini(int keypadInID, int keypadOutID, FDUtilities ut)
            : base(keypadInID, keypadOutID, ut)
        { }
        /// <summary>
        /// Sets the color of a midi key
        /// </summary>
        /// <param name="channel">Midi Channel</param>
        /// <param name="key">Note / Key</param>
        /// <param name="newColor">color to set button</param>
        /// <returns>boolean</returns>
        public bool SetButtonColor(int channel, int key, MIDI_COLORS newColor)
        {
            // A closed output makes the call a no-op returning false, and any exception from Send
            // is swallowed and also yields false.
            if (IsOutputOpen())
                try
                {
                    this.outKeypadDevice.Send(
                        new ChannelMessage(ChannelCommand.NoteOn, 0, key, (int)newColor));
                    return true;
                }
                catch { 
                }

            return false;
        }
        /// <summary>
        /// Sets the color of a midi key, given group and feature identification
        /// </summary>
        /// <param name="group">MIDI_BUTTON_GROUPS: Lock or Macro</param>
        /// <param name="feature">index of selected group</param>
        /// <param name="state">new state for button</param>
        /// <returns>boolean</returns>
        public bool SetButtonColor(MIDI_BUTTON_GROUPS group, int feature, MIDI_BUTTON_STATES state)
        {
            if (IsOutputOpen())
            {
                foreach (int midi_channel in Keymap.Map.Keys)
                    foreach (int midi_key in Keymap.Map[midi_channel].Keys)
                    {
                        if (Keymap.Map[midi_channel][midi_key].Group == group &&
                            Keymap.Map[midi_channel][midi_key].Feature == feature)
                        {
                            // Lock shows WAITING as RED and ON as RED_BLINKING, Macro shows them
                            // as GREEN and GREEN_BLINKING, and both groups use YELLOW for
                            // DISABLED. A group other than these two leaves the key OFF. For
                            // example, a Macro feature set to ON sends GREEN_BLINKING.
                            MIDI_COLORS color = MIDI_COLORS.OFF;

                            switch (Keymap.Map[midi_channel][midi_key].Group)
                            {
                                case MIDI_BUTTON_GROUPS.Lock:
                                    switch (state)
                                    {
                                        case MIDI_BUTTON_STATES.OFF: color = MIDI_COLORS.OFF; break;
                                        case MIDI_BUTTON_STATES.WAITING: color = MIDI_COLORS.RED; break;
                                        case MIDI_BUTTON_STATES.ON: color = MIDI_COLORS.RED_BLINKING; break;
                                        case MIDI_BUTTON_STATES.DISABLED: color = MIDI_COLORS.YELLOW; break;
                                    }
                                    break;
                                case MIDI_BUTTON_GROUPS.Macro:
                                    switch (state)
                                    {
                                        case MIDI_BUTTON_STATES.OFF: color = MIDI_COLORS.OFF; break;
                                        case MIDI_BUTTON_STATES.WAITING: color = MIDI_COLORS.GREEN; break;
                                        case MIDI_BUTTON_STATES.ON: color = MIDI_COLORS.GREEN_BLINKING; break;
                                        case MIDI_BUTTON_STATES.DISABLED: color = MIDI_COLORS.YELLOW; break;
                                    }
                                    break;
                            }

                            // Only the first key found with this group and feature is changed, and
                            // true reports that a match was found.
                            SetButtonColor(midi_channel, midi_key, color);

                            return true;
                        }
                    }
                return false;
            }

            return false;
        }
        /// <summary>
        /// Each key in the group is set to WAITING through the feature overload, which looks the
        /// key up again by feature. When two keys share a feature, only the first one found is lit.
        /// </summary>
        public void MidiOpenGroup(MIDI_BUTTON_GROUPS group)
        {
            foreach (int midi_channel in Keymap.Map.Keys)
                foreach (int midi_key in Keymap.Map[midi_channel].Keys)
                {
                    if (Keymap.Map[midi_channel][midi_key].Group == group)
                        SetButtonColor(
                            group,
                            Keymap.Map[midi_channel][midi_key].Feature,
                            MIDI_BUTTON_STATES.WAITING);
                }
        }
        /// <summary>
        /// Turns off each key of the group directly by channel and key, so every mapped key in the
        /// group is reached even when features repeat.
        /// </summary>
        public void MidiCloseGroup(MIDI_BUTTON_GROUPS group)
        {
            foreach (int midi_channel in Keymap.Map.Keys)
                foreach (int midi_key in Keymap.Map[midi_channel].Keys)
                {
                    if (Keymap.Map[midi_channel][midi_key].Group == group)
                        SetButtonColor(
                            midi_channel,
                            midi_key,
                            MIDI_COLORS.OFF);
                }
        }

    }
}
