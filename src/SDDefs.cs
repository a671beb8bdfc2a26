/*
 * Shared definitions for the firing-control program: enums for states, device types, DMX channel
 * values and MIDI pad layout, a native message struct, and two interfaces. IFieldController is the
 * contract each firing controller implements; its DoWork and RunWorkerCompleted signatures match
 * BackgroundWorker handlers, so its work can run on a worker thread. IMidiKeypad is the contract
 * for a MIDI pad whose keys map to feature groups and whose button colors can be set. Many enums
 * here rely on implicit numbering, so inserting a member shifts every later value.
 */
using System;

using System.Collections.Generic;


namespace BraleLio
{
    /// <summary>
    /// CONTROL (0) and Control (0xFF) are separate members with different values despite differing
    /// only in case.
    /// </summary>
    public enum CRGB : int
    {
        CONTROL = 0,


        RED = 1,
        GREEN = 2,
        BLUE = 3,

        Control = 0xFF,
    }
    /// <summary>
    /// Same field layout as the Win32 COPYDATASTRUCT used with WM_COPYDATA; cbData is the byte
    /// count at lpData. Field order must stay as is, because C# structs marshal sequentially by
    /// default.
    /// </summary>
    public struct COPYDATASTRUCT
    {
        public IntPtr dwData;
        public int cbData;
        public IntPtr lpData;
    }

    public enum ShowStates
    {

        Waiting,
        Play,
        Pause,
        Stop,
        Cancel
    }

    public enum ButtonColors
    {
        Gold,
        Gray,
        Red,
        Yellow,
        Green
    }

    /// <summary>
    /// Members are grouped so that a doesSupport... query sits beside the calls for that feature.
    /// </summary>
    public interface IFieldController
    {
        void DoWork(object sender, System.ComponentModel.DoWorkEventArgs e);

        void RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e);

        void CloseWorkThread();

        FCTypes GetFCType();

        void SetName(string name);
        string GetName();

        bool isHexAddressed();
        int MinPin();
        int MaxPin();
        int MinModule();
        int MaxModule();

        bool isComPortOpen();
        bool OpenComPort();
        void CloseComPort();
        string GetComPort();
        UIComportStatus GetComPortStatus();
        ComPortStatus TestConnection();

        bool doesSupportScanModules();
        void ScanModules();
        void ScanModules(System.Collections.Generic.List<int> modules);
        ScanCompare ScanModulesComplete();
        void ScriptCompare();
        ScanCompare ScriptCompareComplete();

        void SetArmed(bool armed);
        bool isARMED();

        bool doesSupportHardwareScriptExecution();
        void DownloadScriptToController(List<ScriptFile.BraleLioLine> theScript);
        bool isScriptFileLoaded();

        void PlayScript();
        void PauseScript();
        void StopScript();
        bool FireCueAndAdvance();
        bool FireMacroCue(int index);
        void RefireCue();
        void SetFirePin(ushort mod, ushort pin);
        int[] GetFiredIndexes();
        long GetClockMS();
        void SetClockSync( long milliseconds );
        void ClearFired();

        bool doesSupportHoldFire();
        void SetHoldFire(bool hold);
        bool isHoldingFire();

        bool doesSupportMacros();
        void PlayMacro(long start, long end);
        void PlayMacro(int id);

        bool doesSupportSoftwareLocks();
        void ClearLockouts();
        void SetLockout(int index, bool enable); //index of the cue to lockout

        bool doesSupportPosLocks();
        bool doesSupportModuleLocks();
        void SetPosLock(string pos, bool enable);
        void SetModuleLock(string mod, bool enable);

        bool doesSupportCustomLocks();
        void SetPresetLock(byte mask);

        bool doesSupportModulePowerUp();
        void PowerUp();
        bool isPoweredUp();

        bool SetJoinEnable(bool enable);
    }

    /// <summary>
    /// Keys can be looked up two ways: by MIDI channel and key, or by button group and feature
    /// number. MapMidiKey ties the two together.
    /// </summary>
    public interface IMidiKeypad
    {
        void Close();
        event EventHandler<Multimedia.Midi.ChannelMessageEventArgs> ChannelMessageReceivedEvent;
        event EventHandler<Multimedia.Midi.ChannelMessageEventArgs> LockMidiKeyEvent;
        event EventHandler<Multimedia.Midi.ChannelMessageEventArgs> MacroMidiKeyEvent;
        event EventHandler<Multimedia.Midi.ChannelMessageEventArgs> SystemMidiKeyEvent;
        bool IsInputOpen();
        bool IsOutputOpen();
        string GetInputName();
        string GetOutputName();
        bool SetButtonColor(int midi_channel, int midi_key, MIDI_COLORS newColor);
        /// <summary>
        /// This overload picks a button by group and feature and sets it from a state, while the
        /// one above sets a color directly on a channel and key.
        /// </summary>
        bool SetButtonColor(MIDI_BUTTON_GROUPS group, int feature, MIDI_BUTTON_STATES state);

        void ClearMidiMap();
        bool MapMidiKey(int midi_channel, int midi_key, MIDI_BUTTON_GROUPS group, int feature);
        midi_Key RemoveMidiKey(int midi_channel, int midi_key );
        midi_Key RemoveMidiFeature(MIDI_BUTTON_GROUPS group, int feature );
        midi_Key GetMidiKeyMap(int midi_channel, int midi_key);
        midi_Key GetMidiKeyMap(MIDI_BUTTON_GROUPS group, int feature);
        void MidiOpenGroup(MIDI_BUTTON_GROUPS group);
        void MidiCloseGroup(MIDI_BUTTON_GROUPS group);
        bool SaveToDisk();
        bool SaveToDisk(string path);
        bool LoadFromDisk();
        /// <summary>
        /// Unlike the no-argument overload, which returns bool, this overload returns a
        /// midi_Keymap.
        /// </summary>
        midi_Keymap LoadFromDisk(string path);
    }

    /// <summary>
    /// Only Init is given a value; the rest count up from it, so Idle is 1 and Interrogation is 6.
    /// </summary>
    public enum FTEKSystemStates
    {
        Init = 0,
        Idle,
        Armed,
        Play,
        Pause,
        Stop,
        Interrogation
    }

    /// <summary>
    /// A PyroDigital module has 16 pins, 0 to MAX_PIN.
    /// </summary>
    public static class Pyro
    {
        /// <summary>
        /// This bound is inclusive, so a loop over a module's pins runs while pin &lt;= MAX_PIN.
        /// </summary>
        public const int MAX_PIN = 15;
    }

    public enum DummyStates
    {

        Waiting,
        ScanModules,
        ScriptCompare,
        Play,
        Pause,
        Stop,
        Cancel
    }

    public enum BGWStates
    {
        Waiting,
        ScanModules,
        ScriptCompare,
        Play,
        Pause,
        Stop,
        Cancel
    }

    /// <summary>
    /// The extra Playing member means the values differ from the other state enums: here Pause is 5
    /// and Cancel is 7, while in PDStates they are 4 and 6. Casting between these enums by value is
    /// therefore unsafe.
    /// </summary>
    public enum FTEKStates
    {
        Waiting,
        ScanModules,
        ScriptCompare,
        Play,
        Playing,
        Pause,
        Stop,
        Cancel
    }

    public enum PDStates
    {
        Waiting,
        ScanModules,
        ScriptCompare,
        Play,
        Pause,
        Stop,
        Cancel
    }
    /// <summary>
    /// FirePin is inserted before Cancel, so Cancel is 7 here, and PlayMacro and PlayingMacro are 8
    /// and 9.
    /// </summary>
    public enum PLStates
    {
        Waiting,
        ScanModules,
        ScriptCompare,
        Play,
        Pause,
        Stop,
        FirePin,
        Cancel,
        PlayMacro,
        PlayingMacro
    }
    public enum OpenDMXStates
    {
        Waiting,
        ScanModules,
        ScriptCompare,
        Play,
        Pause,
        Stop,
        Cancel
    }

    /// <summary>
    /// Values come from declaration order, running from FT_OK = 0 to FT_OTHER_ERROR = 17, so the
    /// order must not change.
    /// </summary>
    public enum FT_STATUS
    {
        FT_OK,
        FT_INVALID_HANDLE,
        FT_DEVICE_NOT_FOUND,
        FT_DEVICE_NOT_OPENED,
        FT_IO_ERROR,
        FT_INSUFFICIENT_RESOURCES,
        FT_INVALID_PARAMETER,
        FT_INVALID_BAUD_RATE,
        FT_DEVICE_NOT_OPENED_FOR_ERASE,
        FT_DEVICE_NOT_OPENED_FOR_WRITE,
        FT_FAILED_TO_WRITE_DEVICE,
        FT_EEPROM_READ_FAILED,
        FT_EEPROM_WRITE_FAILED,
        FT_EEPROM_ERASE_FAILED,
        FT_EEPROM_NOT_PRESENT,
        FT_EEPROM_NOT_PROGRAMMED,
        FT_INVALID_ARGS,
        FT_OTHER_ERROR
    }

    public enum ComPortStatus
    {
        COM_OK,
        COM_INVALID,
        COM_NOTCONNECTED
    }

    /// <summary>
    /// None is -1 so it stays outside the real types, which start at PyroDigital = 0 and end at
    /// DMXUSBPro = 4.
    /// </summary>
    public enum FCTypes
    {
        None = -1,
        PyroDigital,
        FireTEK,
        PyroLEDA,
        OpenDMX,
        DMXUSBPro
    };

    /// <summary>
    /// Three groups of values share this enum. PAN and COLOR_WHITE are both 0, so an enum value
    /// alone cannot tell them apart, and a switch cannot hold both as case labels.
    /// </summary>
    public enum PTWRGBYCM : int
    {
        PAN = 0,
        TILT = 2,
        SPEED = 4,
        DIMMER = 5,
        STROBE = 6,
        COLORWHEEL = 7,

        COLOR_WHITE = 0,
        COLOR_RED = 10,
        COLOR_GREEN = 20,
        COLOR_BLUE = 30,
        COLOR_YELLOW = 40,
        COLOR_CYAN = 60,
        COLOR_MAGENTA = 70,

        HardwarePan = 540,
        MaxPanDegrees = 360,
        MaxPan = 170,
        MaxTiltDegrees = 180,
        InitTiltOffset = 20
    }

    public enum OpenDMXDevices
    {
        SimpleDMX = 0,
        CRGBLight,
        PanTiltWRGBCYMLight,
        GFlameSafetyOn,
        GFlameSafetyOff,
        GFlameTrigger,
        SalamanderSafetyOn,
        SalamanderSafetyOff,
        SalamanderTrigger,
        X2WaveSafetyOn,
        X2WaveSafetyOff,
        X2WaveTrigger,
        X2WaveSeq,
        FlameJetSafetyOn,
        FlameJetSafetyOff,
        FlameJetTrigger,
        /// <summary>
        /// Must stay last: its value, 16, equals the number of devices before it.
        /// </summary>
        DeviceCount
    };

    public enum OpenDMXGFlame : int
    {
        SafetyOn = 176,
        DeviceOn = 255,
        SafetyDelay = 1000,
        MaxDur = 25000
    };

    public enum OpenDMXSalamander : int
    {
        SafetyOn = 255,
        /// <summary>
        /// SafetyOn and DeviceOn are both 255, so either name converts back to the same value.
        /// </summary>
        DeviceOn = 255,
        SafetyDelay = 10000,
        MaxDur = 25000
    };

    public enum OpenDMXFlameJet : int
    {
        SafetyOn = 255,
        DeviceOn = 255,
        SafetyDelay = 1000,
        MaxDur = 10000
    };

    /// <summary>
    /// ANGLE through SAFETY count 0 to 5, and the constants that follow share the enum, so their
    /// names collide in value only where the numbers match.
    /// </summary>
    public enum OpenDMX2Wave : int
    {
        ANGLE = 0,
        SPEED = 1,
        IGNITION = 2,
        DURATION = 3,

        PROGRAM = 4,
        SAFETY = 5,

        SafetyOn = 128,
        DeviceOn = 255,
        SafetyDelay = 1000,
        SeqDelay = 50,
        MaxDur = 2500
    };

    public enum MacroStates
    {
        Waiting,
        Play,
        Pause,
        Stop,
        Cancel
    }

    public enum UIComportStatus
    {
        Open,
        Closed,
        Error
    }
    public enum DMXSDColumns
    {
        NONE = 0,
        MODULE = 1,
        PIN = 2,
        DUR = 3,
        PAN = 4,
        TILT = 5,
        EffectDescRED = 6,
        EffectDescGREEN = 7,
        EffectDescBLUE = 8,
        CUSTOM2 = 9,
        CUSTOM3 = 10,
        CUSTOM4 = 11,
        CUSTOM5 = 12,
        CUSTOM6 = 13,
        CUSTOM7 = 14,
        CUSTOM8 = 15,
        /// <summary>
        /// Equals the 16 members before it, so it can serve as a column count if it stays last.
        /// </summary>
        NumOfEnums = 16
    };

    public enum APCMINI_BUTTONRANGE
    {
        FIRST_BUTTON = 0x00,
        LAST_BUTTON = 0x3F,
        FIRST_BTM_ROUND = 0x40,
        LAST_BTM_ROUND = 0x47,

        BTM_ROUND_UP = 0x40,
        /// <summary>
        /// The implicit members continue from 0x40, so BTM_ROUND_DEVICE comes out at 0x47, matching
        /// LAST_BTM_ROUND.
        /// </summary>
        BTM_ROUND_DOWN,
        BTM_ROUND_LEFT,
        BTM_ROUND_RIGHT,
        BTM_ROUND_VOLUME,
        BTM_ROUND_PAN,
        BTM_ROUND_SEND,
        BTM_ROUND_DEVICE,

        FIRST_RIGHT_ROUND = 0x52,
        LAST_RIGHT_ROUND = 0x59,
        RIGHT_ROUND_CLIP_STOP = 0x52,
        /// <summary>
        /// These continue from 0x52, so RIGHT_ROUND_STOP_ALL_CLIPS is 0x59, matching
        /// LAST_RIGHT_ROUND.
        /// </summary>
        RIGHT_ROUND_SOLO,
        RIGHT_ROUND_REC_ARM,
        RIGHT_ROUND_MUTE,
        RIGHT_ROUND_SELECT,
        RIGHT_ROUND_FIRST_BLANK,
        RIGHT_ROUND_SECOND_BLANK,
        RIGHT_ROUND_STOP_ALL_CLIPS,

        RIGHT_SQUARE_SHIFT = 0x62,

        /// <summary>
        /// The slider values 0x30 to 0x38 fall numerically inside FIRST_BUTTON..LAST_BUTTON, so the
        /// message type, not the number, must separate them.
        /// </summary>
        FIRST_SLIDER = 0x30,
        LAST_SLIDER = 0x37,
        MASTER_SLIDER = 0x38
    }

    public enum APCMINI_BUTTON_CONFIG
    {
        /// <summary>
        /// Custom locks take 0x00 to 0x07 (eight keys) and macros 0x08 to 0x3F (56 keys); together
        /// they cover the whole 0x00 to 0x3F button range.
        /// </summary>
        FIRST_CUSTOM_LOCK = 0,
        LAST_CUSTOM_LOCK = 0x07,
        FIRST_MACRO = 0x08,
        LAST_MACRO = 0x3F,
        /// <summary>
        /// HALT reuses 0x59 (RIGHT_ROUND_STOP_ALL_CLIPS) and ENABLE reuses 0x62
        /// (RIGHT_SQUARE_SHIFT).
        /// </summary>
        HALT = 0x59,
        ENABLE = 0x62,
    }

    public enum MIDI_BUTTON_GROUPS
    {
        /// <summary>
        /// Only System has a value; Macro and Lock are 1 and 2.
        /// </summary>
        System = 0x0,
        Macro,
        Lock,
    }

    public enum MIDI_BUTTON_STATES
    {
        OFF = 0x0,
        WAITING,
        ON,
        DISABLED
    }

    public enum MIDI_COLORS
    {
        OFF = 0x00,
        GREEN = 0x01,
        /// <summary>
        /// Each blinking value is one more than its steady color, for example RED 3 and
        /// RED_BLINKING 4.
        /// </summary>
        GREEN_BLINKING = 0x02,
        RED = 0x03,
        RED_BLINKING = 0x04,
        YELLOW = 0x05,
        YELLOW_BLINKING = 0x06,
    }
}
