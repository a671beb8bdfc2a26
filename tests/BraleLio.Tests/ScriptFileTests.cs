/*
 * Loads tab-separated scripts from the test data folder through ScriptFile and checks what it
 * builds: raw rows, cue lists per controller ordered by time, macros and lockout tables. It also
 * checks the fixed-width file written for a controller, fire-time parsing under another culture,
 * and reloading when the file changes. Load sets the directory and file name before
 * LoadScriptFile, which must return true, and watch also turns on watching the file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BraleLio;
using Xunit;

namespace BraleLio.Tests
{
    public class ScriptFileTests
    {
        static readonly string DataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");

        static ScriptFile Load(string dir, string name, bool watch = false)
        {
            ScriptFile sf = new ScriptFile();
            sf.scriptFilePath = dir;
            sf.scriptFilename = name;
            Assert.True(sf.LoadScriptFile(watch));
            return sf;
        }

        [Fact]
        public void LoadsRowsControllerScriptsMacrosAndLockouts()
        {
            ScriptFile sf = Load(DataDir, "show.tbi");

            Assert.Equal(7, sf.RawScript.Count);
            // Raw rows keep each fire time as the text from the file.
            Assert.Equal("00:00:01.500", sf.RawScript[3]["FIRE TIME"]);
            Assert.Equal(new[] { "FD1", "FD2" }, sf.ControllerNames);
            var fd1 = sf.FDScripts["FD1"];
            // FD1's six cues come out in rising time order, with two cues at 3000 ms. TimeComparer
            // ranks those two as equal.
            Assert.Equal(new long[] { 1000, 1500, 3000, 3000, 5000, 6000 }, fd1.Select(l => l.MS));
            Assert.Equal(0, new ScriptFile.TimeComparer().Compare(fd1[2], fd1[3]));
            // PresetLocks is a bit mask, and 0x01 is the first of the eight preset lock names
            // checked at the end.
            Assert.Equal(0x01, fd1[0].PresetLocks);
            Assert.Equal(4000, sf.FDScripts["FD2"].Single().MS);

            ScriptFile.SDMacro macro = sf.Macros.Single();
            Assert.Equal("Finale macro", macro.macroName);
            Assert.Equal(2, macro.macroCueCount);
            // The macro's times are those of its first and last cues, 5000 and 6000 ms, which are
            // also FD1's last two cues.
            Assert.Equal(5000, macro.macroStartTime);
            Assert.Equal(6000, macro.macroEndTime);
            // macroStartIndex points into RawScript at the macro's first row, cue 6.
            Assert.Equal("1", sf.RawScript[macro.macroStartIndex]["MACRO"]);
            Assert.Equal("6", sf.RawScript[macro.macroStartIndex]["CUE"]);

            Assert.Equal(new[] { "L", "R", "C" }, sf.POSLockouts.OrderBy(p => p.Value).Select(p => p.Key));
            Assert.Equal(new[] { "1", "2", "3" }, sf.MODLockouts.OrderBy(p => p.Value).Select(p => p.Key));
            Assert.Equal(new[] { "Left", "Right", "Center", "Barge", "Lock5", "Lock6", "Lock7", "Lock8" }, sf.PresetLockouts);
        }

        [Fact]
        public void WritesEachCueAsOneFixedWidthLine()
        {
            ScriptFile sf = Load(DataDir, "show.tbi");
            // WriteScript writes C00.fdl into the current directory, so the test reads it there
            // and deletes it at once.
            new ScriptFile.BraleLioTabFile().WriteScript(sf.FDScripts["FD2"]);
            string[] lines = File.ReadAllLines("C00.fdl");
            File.Delete("C00.fdl");

            // The second line is 240 characters long, with 0000 at offsets 8 to 11 and the
            // controller name padded into offsets 12 to 27.
            Assert.Equal(240, lines[1].Length);
            Assert.Equal("0000", lines[1].Substring(8, 4));
            Assert.Equal("FD2", lines[1].Substring(12, 16).Trim());
        }

        [Fact]
        public void RowWithoutTimeIsListedButNotSentToItsController()
        {
            ScriptFile sf = Load(DataDir, "mistake.tbi");

            // mistake.tbi has two rows. Both are listed, but only the 2500 ms row reaches FD1's
            // cue list.
            Assert.Equal(2, sf.RawScript.Count);
            Assert.Equal(2500, sf.FDScripts["FD1"].Single().MS);
        }

        [Fact]
        public void FireTimeParsesTheSameInAnyLanguage()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // German culture uses a comma as the decimal separator, so this checks that the .500
            // is read without regard to culture: 1 min + 1 s + 500 ms = 61500.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de");
            try
            {
                Assert.Equal(61500, ScriptFile.GetMSfromHHMMSSMS("00:01:01.500"));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ReloadsWhenTheFileChangesOnDisk()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "show.tbi");
            File.Copy(Path.Combine(DataDir, "mistake.tbi"), file);
            // With watch on, a change on disk reloads the script and raises Changed.
            ScriptFile sf = Load(dir, "show.tbi", true);
            int changes = 0;
            sf.Changed += delegate { Interlocked.Increment(ref changes); };
            string row = File.ReadAllLines(file)[1];

            // The first change is handled by the watcher that the reload then replaces.
            File.AppendAllText(file, row + "\r\n");
            Assert.True(SpinWait.SpinUntil(() => changes > 0, 10000));
            Assert.Equal(3, sf.RawScript.Count);

            File.AppendAllText(file, row + "\r\n");
            Assert.True(SpinWait.SpinUntil(() => sf.RawScript.Count == 4, 10000));
            Directory.Delete(dir, true);
        }
    }
}
