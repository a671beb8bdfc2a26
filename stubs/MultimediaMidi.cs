// Stand-in for the C# MIDI toolkit (namespace Multimedia.Midi) and the MIDI devices it drives.
// One virtual input and one virtual output, both named "APC MINI", with only the members the
// program calls. InputDevice.PressKey plays the device's side: it presses a key, which arrives as
// a NoteOn on every open input that is recording, posted on the SynchronizationContext captured
// when that InputDevice was made. OutputDevice.Sent keeps every message sent to the device.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Multimedia.Midi
{
    public enum ChannelCommand
    {
        NoteOn = 0x90,
    }

    public class ChannelMessage
    {
        public ChannelMessage(ChannelCommand command, int midiChannel, int data1, int data2)
        {
            Command = command;
            MidiChannel = midiChannel;
            Data1 = data1;
            Data2 = data2;
        }

        public ChannelCommand Command { get; private set; }
        public int MidiChannel { get; private set; }
        public int Data1 { get; private set; }
        public int Data2 { get; private set; }
    }

    public class ChannelMessageEventArgs : EventArgs
    {
        public ChannelMessageEventArgs(ChannelMessage message)
        {
            Message = message;
        }

        public ChannelMessage Message { get; private set; }
    }

    public struct MidiCaps
    {
        public string name;
    }

    public class InputDevice
    {
        const string DeviceName = "APC MINI";
        static readonly List<InputDevice> open = new List<InputDevice>();
        readonly SynchronizationContext context;
        bool recording;

        public event EventHandler<ChannelMessageEventArgs> ChannelMessageReceived;

        public static int DeviceCount { get { return 1; } }

        public static MidiCaps GetDeviceCapabilities(int deviceID)
        {
            if (deviceID < 0 || deviceID >= DeviceCount)
                throw new ArgumentOutOfRangeException("deviceID", deviceID, "No such MIDI input device.");
            return new MidiCaps { name = DeviceName };
        }

        public InputDevice(int deviceID)
        {
            GetDeviceCapabilities(deviceID);
            context = SynchronizationContext.Current;
            lock (open)
                open.Add(this);
        }

        public void StartRecording() { recording = true; }
        public void StopRecording() { recording = false; }
        public void Reset() { recording = false; }

        public void Close()
        {
            recording = false;
            lock (open)
                open.Remove(this);
        }

        /// <summary>
        /// The device's side: a key pressed on the keypad. Each open input that is recording
        /// receives a NoteOn for it on the thread of its SynchronizationContext (at once when it
        /// has none).
        /// </summary>
        public static void PressKey(int midiChannel, int key, int velocity = 127)
        {
            ChannelMessageEventArgs e = new ChannelMessageEventArgs(
                new ChannelMessage(ChannelCommand.NoteOn, midiChannel, key, velocity));
            List<InputDevice> devices;
            lock (open)
                devices = new List<InputDevice>(open);
            foreach (InputDevice dev in devices)
            {
                if (!dev.recording)
                    continue;
                InputDevice d = dev;
                if (d.context == null)
                    d.Raise(e);
                else
                    d.context.Post(state => d.Raise(e), null);
            }
        }

        void Raise(ChannelMessageEventArgs e)
        {
            EventHandler<ChannelMessageEventArgs> handler = ChannelMessageReceived;
            if (handler != null)
                handler(this, e);
        }
    }

    public class OutputDevice
    {
        const string DeviceName = "APC MINI";

        /// <summary>Every message sent to the virtual output, oldest first.</summary>
        public static readonly List<ChannelMessage> Sent = new List<ChannelMessage>();

        public static int DeviceCount { get { return 1; } }

        public static MidiCaps GetDeviceCapabilities(int deviceID)
        {
            if (deviceID < 0 || deviceID >= DeviceCount)
                throw new ArgumentOutOfRangeException("deviceID", deviceID, "No such MIDI output device.");
            return new MidiCaps { name = DeviceName };
        }

        public OutputDevice(int deviceID)
        {
            GetDeviceCapabilities(deviceID);
        }

        public void Send(ChannelMessage message)
        {
            lock (Sent)
                Sent.Add(message);
        }

        // The virtual output holds no sounding notes, so there is nothing to silence or release.
        public void Reset() { }
        public void Close() { }
    }

    /// <summary>
    /// Keeps track of the notes sounding on the input; AllSoundOff forgets them.
    /// </summary>
    public class ChannelStopper
    {
        readonly HashSet<int> sounding = new HashSet<int>();

        public void Process(ChannelMessage message)
        {
            if (message.Command != ChannelCommand.NoteOn)
                return;
            int note = message.MidiChannel * 128 + message.Data1;
            if (message.Data2 > 0)
                sounding.Add(note);
            else
                sounding.Remove(note);
        }

        public void AllSoundOff()
        {
            sounding.Clear();
        }
    }
}
