using System;
using System.Windows.Forms;
using Multimedia.Midi;

namespace BraleLio
{
    /// <summary>
    /// Maps one lock or macro feature to a keypad key: the next NoteOn from the keypad picks the
    /// key, and OK moves the feature onto it and saves the layout. Cancel changes nothing.
    /// </summary>
    public partial class MapMidi : Form
    {
        private IMidiKeypad Midi;
        private MIDI_BUTTON_GROUPS Group;
        private int Feature;
        int MidiChannel = -1;
        int MidiKey = -1;

        public MapMidi(Form1 parent, IMidiKeypad midi, MIDI_BUTTON_GROUPS group, int feature)
        {
            Midi = midi;
            Group = group;
            Feature = feature;

            InitializeComponent();

            lblFeature.Text = String.Format("Press the keypad key for {0} {1}", group, feature);
            Midi.ChannelMessageReceivedEvent += new EventHandler<ChannelMessageEventArgs>(midi_ChannelMessageReceivedEvent);
        }

        void midi_ChannelMessageReceivedEvent(object sender, ChannelMessageEventArgs e)
        {
            if (e.Message.Command == ChannelCommand.NoteOn)
            {
                MidiChannel = e.Message.MidiChannel;
                MidiKey = e.Message.Data1;
                lblKey.Text = String.Format("Channel {0}   Key {1}", MidiChannel, MidiKey);
                btnOK.Enabled = true;
            }
        }

        /// <summary>
        /// The feature leaves its old key (whose light goes off) before it is mapped to the new
        /// one, so it sits on one key only.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            midi_Key old = Midi.RemoveMidiFeature(Group, Feature);
            if (old != null)
            {
                Midi.SetButtonColor(old.MidiChannel, old.MidiKey, MIDI_COLORS.OFF);
            }
            Midi.MapMidiKey(MidiChannel, MidiKey, Group, Feature);
            Midi.SetButtonColor(Group, Feature, MIDI_BUTTON_STATES.WAITING);
            Midi.SaveToDisk();
            DialogResult = DialogResult.OK;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Midi.ChannelMessageReceivedEvent -= new EventHandler<ChannelMessageEventArgs>(midi_ChannelMessageReceivedEvent);
            base.OnFormClosed(e);
        }
    }
}
