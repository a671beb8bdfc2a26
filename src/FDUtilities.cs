/*
 * Keeps program settings in memory as an IniKeys-to-string map that mirrors a Key=Value text file
 * under the user's application data folder, and adds static helpers for XML files, DMX script
 * cells, colour and degree conversion and three-value comparisons. The constructor fixes the
 * folder and file path. LoadIniFile fills the map, IniGetValue reads it, and IniUpdate writes one
 * value and rewrites the whole file. All three work under a lock on the map, so calls from several
 * threads do not interleave.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Media;
using System.Windows.Forms;
using System.Xml.Serialization;
using log4net;

namespace BraleLio
{
    /// <summary>
    /// The program's settings (an ini file of Key=Value lines in AppDataPath) and small helpers.
    /// </summary>
    public class FDUtilities
    {
        /// <summary>
        /// Names must match the ini file keys exactly, since LoadIniFile parses the text before '='
        /// into this enum.
        /// </summary>
        public enum IniKeys
        {
            Language,
            FirstTimeWiz,
            FirstTimeSettings,
            FirstTimeSystem,
            FirstTimeFireControl,
            FirstTimeShow,
            FirstTimeMacros,
            FirstTimeLockouts,
            HeartbeatMS,
            PauseOnLooseSync,
            PlaybackMode,
            AutoLoadScript,
            FirePIN,
            PlaySounds,
            ScriptFileName,
            ListRefreshRate,
            ReadTimeout,
            MidiAudioOutputID,
            MidiKeypadInputID,
            MidiKeypadOutputID,
            KeymapLayoutPath,
            PortName,
            BaudRate,
            DataBits,
            StopBits,
            Parity,
            Handshake
        }

        /// <summary>
        /// Default serial settings of a controller type, as the System tab's combo boxes show them.
        /// </summary>
        public class FieldControllerInfo
        {
            public readonly string Tag, BaudRate, DataBits, StopBits, Handshake, Parity;

            public FieldControllerInfo(string tag, string baudRate, string dataBits, string stopBits, string handshake, string parity)
            {
                Tag = tag; BaudRate = baudRate; DataBits = dataBits; StopBits = stopBits; Handshake = handshake; Parity = parity;
            }
        }

        /// <summary>
        /// Only PyroDigital carries serial defaults; the DMX USB types have empty strings for every
        /// setting.
        /// </summary>
        public readonly Dictionary<FCTypes, FieldControllerInfo> FieldControllerDesc = new Dictionary<FCTypes, FieldControllerInfo>()
        {
            { FCTypes.PyroDigital, new FieldControllerInfo("PyroDigital", "2400", "8", "1", "None", "None") },
            { FCTypes.OpenDMX, new FieldControllerInfo("OpenDMX USB", "", "", "", "", "") },
            { FCTypes.DMXUSBPro, new FieldControllerInfo("DMXUSB Pro", "", "", "", "", "") }
        };

        private readonly Dictionary<IniKeys, string> ini = new Dictionary<IniKeys, string>();
        private readonly string iniPath;

        public ILog Log { get; private set; }
        public string AppDataPath { get; private set; }

        public FDUtilities(ILog log)
        {
            Log = log;
            AppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BraleLio");
            Directory.CreateDirectory(AppDataPath);
            iniPath = Path.Combine(AppDataPath, "BraleLio.ini");
        }

        public void LoadIniFile()
        {
            lock (ini)
            {
                // The map is emptied first, so a missing file leaves every key unset and
                // IniGetValue returns "" for each.
                ini.Clear();
                if (!File.Exists(iniPath)) return;
                foreach (string line in File.ReadAllLines(iniPath))
                {
                    IniKeys key;
                    int eq = line.IndexOf('=');
                    // Splits at the first '=', so "PortName=COM3" stores COM3 and a value may
                    // itself contain '='. Lines with nothing before '=' or with an unknown,
                    // case-mismatched key are skipped, and a repeated key keeps its last value.
                    if (eq > 0 && Enum.TryParse(line.Substring(0, eq), out key))
                        ini[key] = line.Substring(eq + 1);
                }
            }
        }

        public string IniGetValue(IniKeys key)
        {
            string value;
            lock (ini)
            {
                return ini.TryGetValue(key, out value) ? value : "";
            }
        }

        public void IniUpdate(IniKeys key, string value)
        {
            lock (ini)
            {
                ini[key] = value;
                // The file is rebuilt from the map, so it holds exactly the keys loaded or set so
                // far, one Key=Value line each.
                List<string> lines = new List<string>();
                foreach (KeyValuePair<IniKeys, string> pair in ini)
                    lines.Add(pair.Key + "=" + pair.Value);
                File.WriteAllLines(iniPath, lines);
            }
        }

        public void Beep()
        {
            SystemSounds.Beep.Play();
        }

        public void Exclamation()
        {
            SystemSounds.Exclamation.Play();
        }

        public static void WriteToXmlFile<T>(string filePath, T objectToWrite, bool append)
        {
            // With append true the writer adds the XML after the file's current content instead of
            // replacing it.
            using (StreamWriter writer = new StreamWriter(filePath, append))
            {
                new XmlSerializer(typeof(T)).Serialize(writer, objectToWrite);
            }
        }

        public static T ReadFromXmlFile<T>(string filePath)
        {
            using (StreamReader reader = new StreamReader(filePath))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        /// <summary>
        /// A script cell as a DMX value: -1 (do not send) when it is empty, not a number or negative.
        /// </summary>
        public static short GetValidChannelData(string data)
        {
            short value;
            // Example: "255" gives 255, while "", "x" and "-3" give -1; only negative values are
            // rejected, so "300" gives 300.
            if (short.TryParse(data, out value) && value >= 0) return value;
            return -1;
        }

        /// <summary>
        /// Splits "RRGGBB" (a leading # allowed) into its three values; each is -1 when the text is no such colour.
        /// </summary>
        public static void GetRGBfromHex(string hex, out short red, out short green, out short blue)
        {
            int rgb;
            red = green = blue = -1;
            if (hex == null) return;
            hex = hex.Trim().TrimStart('#');
            // Example: "#FF8000" becomes FF8000, giving red 255, green 128 and blue 0; any length
            // other than six hex digits leaves all three at -1.
            if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb)) return;
            red = (short)(rgb >> 16);
            green = (short)((rgb >> 8) & 0xFF);
            blue = (short)(rgb & 0xFF);
        }

        /// <summary>
        /// 0..360 degrees onto 0..255.
        /// </summary>
        public static short DegToByte(short degrees)
        {
            // The multiply runs in int before dividing, so 90 gives 22950 / 360 = 63 and 360 gives
            // 255.
            return (short)(degrees * 255 / 360);
        }

        /// <summary>
        /// True when the three values lie within tolerance of each other.
        /// </summary>
        public static bool SIMILAR3(short a, short b, short c, int tolerance)
        {
            // Example: 10, 14, 12 with tolerance 5 span 14 - 10 = 4, so they count as similar.
            return Math.Max(a, Math.Max(b, c)) - Math.Min(a, Math.Min(b, c)) <= tolerance;
        }

        /// <summary>
        /// 1, 2 or 3 for the value that exceeds both others by more than tolerance; 0 when none does.
        /// </summary>
        public static int MAX3(short a, short b, short c, int tolerance)
        {
            // Example: 200, 100, 90 with tolerance 50 returns 1, as 200 leads both others by more
            // than 50.
            if (a - b > tolerance && a - c > tolerance) return 1;
            if (b - a > tolerance && b - c > tolerance) return 2;
            if (c - a > tolerance && c - b > tolerance) return 3;
            return 0;
        }

        /// <summary>
        /// 1, 2 or 3 for the value below both others by more than tolerance; 0 when none is.
        /// </summary>
        public static int MIN3(short a, short b, short c, int tolerance)
        {
            // Negating turns the smallest into the largest: 10, 100, 120 become -10, -100, -120,
            // and with tolerance 50 MAX3 picks the first, since 10 is below both others by more
            // than 50.
            return MAX3((short)-a, (short)-b, (short)-c, tolerance);
        }
    }

    public static class FDExtensions
    {
        public static void SetInitialDirectory(this FileDialog dialog, string ext, string dir)
        {
            dialog.DefaultExt = ext;
            dialog.InitialDirectory = dir;
        }

        /// <summary>
        /// Keeps the list free of duplicates with a linear Contains scan on each add.
        /// </summary>
        public static void AddUnique(this List<int> list, int value)
        {
            if (!list.Contains(value)) list.Add(value);
        }
    }
}
