namespace BraleLio
{
    /// <summary>
    /// What a keypad key does: a feature (lock 1-8, macro 1-128 or a system key) of a group.
    /// </summary>
    public class midi_FDFeature
    {
        public MIDI_BUTTON_GROUPS Group { get; set; }
        public int Feature { get; set; }

        public midi_FDFeature() { }

        public midi_FDFeature(MIDI_BUTTON_GROUPS group, int feature)
        {
            Group = group;
            Feature = feature;
        }
    }

    /// <summary>
    /// One keypad key (MIDI channel and note) with the feature it is mapped to.
    /// </summary>
    public class midi_Key
    {
        public int MidiChannel { get; private set; }
        public int MidiKey { get; private set; }
        public midi_FDFeature FDFeature { get; set; }

        public midi_Key(int channel, int key, MIDI_BUTTON_GROUPS group, int feature)
        {
            MidiChannel = channel;
            MidiKey = key;
            FDFeature = new midi_FDFeature(group, feature);
        }
    }

    /// <summary>
    /// The keypad layout saved as a .mlay file: MIDI channel, then note, to feature.
    /// </summary>
    public class midi_Keymap
    {
        public SerializableDictionary<int, SerializableDictionary<int, midi_FDFeature>> Map =
            new SerializableDictionary<int, SerializableDictionary<int, midi_FDFeature>>();
    }

    public static class MIDI_CONSTANTS
    {
        /// <summary>
        /// The System group's features, as MidiSetup numbers them.
        /// </summary>
        public enum system_key
        {
            ENABLE = 0,
            PLAY = 1,
            PAUSE = 2,
            STOP = 3,
            CTRL = 4,
            HOLD = 5,
        }
    }
}
