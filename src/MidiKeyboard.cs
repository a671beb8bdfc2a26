using log4net;
using Multimedia.Midi;
using System.Windows.Forms;

namespace BraleLio
{
    public class MidiKeyboard : MidiBase, IMidiKeypad
    {
        /// <summary>
        /// Generic keyboard without light control: button colour calls always return false and the
        /// group open and close calls do nothing.
        /// </summary>
        public MidiKeyboard(int keypadInID, int keypadOutID, FDUtilities ut)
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
            return false;
        }
        public void MidiCloseGroup(MIDI_BUTTON_GROUPS group) { }
        public void MidiOpenGroup(MIDI_BUTTON_GROUPS group) { }
    }
}
