/*
 * Reads a tab-separated show script whose first line names the columns, turns each later row into
 * cells ordered by the static ColumnData table, and then regroups those rows into per-controller
 * lists of BraleLioLine sorted by fire time, along with position and module lockout maps, macros,
 * controller names and preset lock labels. LoadScriptFile is the entry point: it checks the path,
 * retries LoadFile, runs ParseFileToFD, and can restart a file watcher whose change events call
 * LoadScriptFile again and then raise Changed. Each load builds new collections and swaps them
 * into the fields under a lock, so readers of the properties see either the old set or the new
 * one. Static helpers convert between milliseconds and frame-based (30 per second) or millisecond
 * clock strings, and BraleLioTabFile writes lines into fixed-width columns of a text file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using FileWatcher;

namespace BraleLio
{
    /// <summary>
    /// Holds one loaded script and everything derived from it; an instance is reused across
    /// reloads, each reload replacing the collections rather than editing them.
    /// </summary>
    public class ScriptFile
    {
        /// <summary>
        /// Created by InitWatcher and replaced on every LoadScriptFile(true), including the reloads
        /// that the watcher's own change events start.
        /// </summary>
        private Watcher fileWatcher;

        /// <summary>
        /// Starts with empty collections so the properties never return null before the first load.
        /// </summary>
        public ScriptFile()
        {
            _script = new List<SDScriptRow>();
            _dictPOSLockouts = new Dictionary<string, int>();
            _dictMODLockouts = new Dictionary<string, int>();
            _listPresetLockouts = new List<String>();
            _macros = new List<SDMacro>();
            _controllerNames = new List<string>();
            // _fdScripts already holds a new dictionary from its field initializer, so this leaves
            // it empty.
            _fdScripts.Clear();
            // Sorts the shared static ColumnData, so every construction re-sorts the same list
            // used by all instances.
            SetOrderOfColumns();
        }

        ~ScriptFile()
        {
        }

        #region Static Column Stuff

        /// <summary>
        /// SDScriptColumn defines a Show Designer Column Used in the script file.
        /// </summary>
        public class SDScriptColumn
        {
            private string _ColumnName;
            private int _Index;
            private bool _Visible;
            private bool _isNumber;
            private bool _isHex;

            /// <summary>
            /// Describes one known script column: its header name, its fixed index, whether it is
            /// shown, and whether its text is a number or a hex number.
            /// </summary>
            public SDScriptColumn(string ColumnName, int Index, bool Visible, bool isNumber, bool isHex)
            {
                _ColumnName = ColumnName;
                _Index = Index;
                _Visible = Visible;
                _isNumber = isNumber;
                _isHex = isHex;
            }

            public string ColumnName
            {
                get { return _ColumnName; }
            }

            public int Index
            {
                get { return _Index; }
            }

            public bool isVisible
            {
                get { return _Visible; }
            }

            public bool isNumber
            {
                get { return _isNumber; }
            }

            public bool isHex
            {
                get { return _isHex; }
            }
        }

        /// <summary>
        /// Sort objects by index order
        /// </summary>
        public class ColumnCompare : IComparer<SDScriptColumn>
        {
            /// <summary>
            /// Null sorts before any column; otherwise columns order by ascending Index.
            /// </summary>
            public int Compare(SDScriptColumn x, SDScriptColumn y)
            {
                if (x == null && y == null) return (0);
                else if (x == null) return (-1);
                else if (y == null) return 1;
                else
                {
                    if (x.Index == y.Index) return (-1);
                    else if (x.Index > y.Index) return (1);
                    else return (-1);
                }
            }
        }

        /// <summary>
        /// Shared table of every known column; the Index values run from 0 to 46 in declared order,
        /// and LoadFile, the row indexer and ParseFileToFD all look columns up here by name or
        /// index.
        /// </summary>
        public static List<SDScriptColumn> ColumnData = new List<SDScriptColumn>() {
                new SDScriptColumn("INDEX", 0, false, true, false),
                new SDScriptColumn("FIRED", 1, false, true, false),
                new SDScriptColumn("LOCKED", 2, false, true, false),
                new SDScriptColumn("FIRE TIME", 3, true, false, false),
                new SDScriptColumn("CUE", 4, true, true, false),
                new SDScriptColumn("MACRO", 5, true, true, false),
                new SDScriptColumn("GROUP", 6, false, false, false),
                new SDScriptColumn("TABLE", 7, false, false, false),
                new SDScriptColumn("MODE", 8, false, false, false),
                new SDScriptColumn("TIME", 9, false, false, false),
                new SDScriptColumn("MS", 10, false, true, false),
                new SDScriptColumn("NEXT", 11, true, false, false),
                new SDScriptColumn("EVENT DESCRIPTION", 12, true, false, false),
                new SDScriptColumn("PFT", 13, true, true, false),
                new SDScriptColumn("ADDR", 14, true, true, true),
                new SDScriptColumn("CONTROL", 15, true, false, false),
                new SDScriptColumn("MODULE", 16, true, true, false),
                new SDScriptColumn("PIN", 17, true, true, false),
                new SDScriptColumn("CGHZ", 18, false, true, false),
                new SDScriptColumn("POS", 19, true, false, false),
                new SDScriptColumn("ANGLE", 20, false, false, false),
                new SDScriptColumn("PAN", 21, false, false, false),
                new SDScriptColumn("TILT", 22, false, false, false),
                new SDScriptColumn("QTY", 23, true, false, false),
                new SDScriptColumn("CAL", 24, true, false, false),
                new SDScriptColumn("TYPE", 25, true, false, false),
                new SDScriptColumn("DUR", 26, true, false, false),
                new SDScriptColumn("REF", 27, false, false, false),
                new SDScriptColumn("MFG", 28, false, false, false),
                new SDScriptColumn("EFFECT DESCRIPTION", 29, true, false, false),
                new SDScriptColumn("LOCK1", 30, true, false, false),
                new SDScriptColumn("LOCK2", 31, true, false, false),
                new SDScriptColumn("LOCK3", 32, true, false, false),
                new SDScriptColumn("LOCK4", 33, true, false, false),
                new SDScriptColumn("LOCK5", 34, true, false, false),
                new SDScriptColumn("LOCK6", 35, true, false, false),
                new SDScriptColumn("LOCK7", 36, true, false, false),
                new SDScriptColumn("LOCK8", 37, true, false, false),
                new SDScriptColumn("CUSTOM1", 38, true, false, false),
                new SDScriptColumn("CUSTOM2", 39, true, false, false),
                new SDScriptColumn("CUSTOM3", 40, false, false, false),
                new SDScriptColumn("CUSTOM4", 41, false, false, false),
                new SDScriptColumn("CUSTOM5", 42, false, false, false),
                new SDScriptColumn("CUSTOM6", 43, false, false, false),
                new SDScriptColumn("CUSTOM7", 44, false, false, false),
                new SDScriptColumn("CUSTOM8", 45, false, false, false),
                new SDScriptColumn("CHECKCODE01", 46, false, false, false)
            };

        /// <summary>
        /// Get the index of a Column Name
        /// </summary>
        /// <param name="colname"></param>
        /// <returns></returns>
        public static int GetColumnIndex(string colname)
        {
            // The lookup is case-insensitive only because every name in ColumnData is already
            // uppercase; "cue" and "CUE" both give 4. It returns the Index field, not the list
            // position.
            string colUpper = colname.ToUpper();
            for (int i = 0; i < ColumnData.Count; ++i)
            {
                SDScriptColumn colData = ColumnData[i];
                if (colData.ColumnName == colUpper)
                {
                    return colData.Index;
                }
            }
            return -1; // not found
        }

        public static string GetColumnName(int Index)
        {
            // -1 is what GetColumnIndex gives for an unknown name, so it maps straight back to
            // null.
            if (Index == -1) return null; // invalid index
            for (int i = 0; i < ColumnData.Count; ++i)
            {
                SDScriptColumn colData = ColumnData[i];
                if (colData.Index == Index)
                {
                    return colData.ColumnName;
                }
            }
            return null; // not found!
        }

        /// <summary>
        /// Check if col is a number
        /// </summary>
        /// <param name="colname"></param>
        /// <returns></returns>
        public static bool ColumnIsNumber(string colname)
        {
            // An unknown name gives false, the same as a known text column.
            string colUpper = colname.ToUpper();
            for (int i = 0; i < ColumnData.Count; ++i)
            {
                SDScriptColumn colData = ColumnData[i];
                if (colData.ColumnName == colUpper)
                {
                    return colData.isNumber;
                }
            }
            return false; // not found
        }

        /// <summary>
        /// Check if col is hex
        /// </summary>
        /// <param name="colname"></param>
        /// <returns></returns>
        public static bool ColumnIsHex(string colname)
        {
            // Only ADDR is marked hex in ColumnData, so only "ADDR" (in any case) returns true.
            string colUpper = colname.ToUpper();
            for (int i = 0; i < ColumnData.Count; ++i)
            {
                SDScriptColumn colData = ColumnData[i];
                if (colData.ColumnName == colUpper)
                {
                    return colData.isHex;
                }
            }
            return false; // not found
        }

        /// <summary>
        /// Unknown indexes count as hidden.
        /// </summary>
        public static bool GetColumnIsVisible(int colindex)
        {
            for (int i = 0; i < ColumnData.Count; ++i)
            {
                SDScriptColumn colData = ColumnData[i];
                if (colData.Index == colindex)
                {
                    return colData.isVisible;
                }
            }
            return false;
        }

        public static void SetOrderOfColumns()
        {
            ColumnCompare comparer = new ColumnCompare();
            // The table is declared in ascending Index order, so this keeps the order as it is.
            ColumnData.Sort(comparer);
        }

        /// <summary>
        /// Convert from hh:mm:ss:ff (or mm:ss:ff) format to MS
        /// </summary>
        /// <param name="frameTime"></param>
        /// <returns></returns>
        public static long GetMSfromHHMMSSFF(string frameTime)
        {
            // Starts at long.MaxValue, but every path below overwrites it before returning.
            long hr, mn, se, fr;
            long ms = long.MaxValue;
            int i = 0;
            hr = mn = se = fr = 0;
            // With four fields the first is hours; with three, hours stay 0 and the fields are
            // minutes, seconds and frames. A field that fails to parse counts as 0.
            string[] units = frameTime.Split(':');
            if (units.Count() == 4)
                long.TryParse(units[i++], out hr);
            long.TryParse(units[i++], out mn);
            long.TryParse(units[i++], out se);
            long.TryParse(units[i++], out fr);

            // Worked example: "01:02:03:15" gives 3,600,000 + 120,000 + 3,000 + 500 = 3,723,500
            // ms; "02:03:15" gives 123,500 ms.
            ms = hr * 60 * 60 * 1000;
            ms += mn * 60 * 1000;
            ms += (se * 1000);
            // Frames are thirtieths of a second, truncated to whole ms: 15 frames is 500 ms, 1
            // frame is 33 ms.
            ms += (Int64)(((double)fr / 30.0) * 1000);
            return ms;
        }

        /// <summary>
        /// Reads "hh:mm:ss.sss" or "mm:ss.sss"; seconds may carry a decimal fraction, parsed with
        /// the invariant culture so the point is always '.'.
        /// </summary>
        public static long GetMSfromHHMMSSMS(string frameTime)
        {
            long hr, mn;
            hr = mn = 0;
            double se = 0d;
            long ms = long.MaxValue;
            int i = 0;
            string[] units = frameTime.Split(':');
            if (units.Count() == 3)
                long.TryParse(units[i++], out hr);
            long.TryParse(units[i++], out mn);
            double.TryParse(units[i++], NumberStyles.Float, CultureInfo.InvariantCulture, out se);

            // Worked example: "02:03.250" gives 0 + 120,000 + 3,250 = 123,250 ms; the fraction
            // past whole milliseconds is truncated by the cast.
            ms = (long)(hr * 60 * 60 * 1000 + mn * 60 * 1000 + se * 1000);
            return ms;
        }

        /// <summary>
        /// Convert from MS to hh:mm:ss:ff format
        /// </summary>
        /// <param name="ms"></param>
        /// <returns></returns>
        public static string GetHHMMSSFFfromMS(long ms)
        {
            // Peels off hours, minutes and seconds in turn, each time subtracting what was taken
            // so ms ends as the leftover under one second.
            int hr = (int)(ms / (1000 * 60 * 60));
            ms -= hr * (1000 * 60 * 60);
            int mi = (int)(ms / (1000 * 60));
            ms -= mi * (1000 * 60);
            int se = (int)(ms / 1000);
            ms -= se * 1000;
            // Leftover milliseconds become thirtieths of a second, rounded: a 500 ms leftover
            // gives (15,000.5 / 1000) = 15.0005, so frame 15.
            int fr = (int)(System.Math.Round((30 * ms + 0.500) / 1000));
            // A leftover of 984 ms or more rounds to frame 30, which is frame 0 of the next second.
            if (fr == 30) return GetHHMMSSFFfromMS(((hr * 60L + mi) * 60 + se + 1) * 1000);
            return string.Format("{0:00}:{1:00}:{2:00}:{3:00}", hr, mi, se, fr);
        }

        /// <summary>
        /// Convert from MS to hh:mm:ss.sss format
        /// </summary>
        /// <param name="ms"></param>
        /// <returns></returns>
        public static string GetHHMMSSmsfromMS(long ms)
        {
            // Worked example: 3,723,045 ms leaves 1 hour, then 123,045 ms gives 2 minutes, then
            // 3,045 ms gives 3 seconds and 45 ms, formatted as "01:02:03.045".
            int hr = (int)(ms / (1000 * 60 * 60));
            ms -= hr * (1000 * 60 * 60);
            int mi = (int)(ms / (1000 * 60));
            ms -= mi * (1000 * 60);
            int se = (int)(ms / 1000);
            ms -= se * 1000;
            return string.Format("{0:00}:{1:00}:{2:00}.{3:000}", hr, mi, se, ms);
        }

        /// <summary>
        /// Hours are not split off, so minutes keep counting past 59: 3,723,500 ms gives
        /// "62:03.500".
        /// </summary>
        public static string GetMMSSmsfromMS(long ms)
        {
            // Used by LoadFile to rewrite the NEXT column; 65,500 ms becomes "01:05.500".
            int mi = (int)(ms / (1000 * 60));
            ms -= mi * (1000 * 60);
            int se = (int)(ms / 1000);
            ms -= se * 1000;
            return string.Format("{0:00}:{1:00}.{2:000}", mi, se, ms);
        }

        /*
         * Used to convert elapsed milliseconds to a clock time (HH:MM:SS.s). 
         */
        public static string GetClockFromMS(long ms)
        {
            // This default is returned when TimeSpan.FromMilliseconds throws.
            string clkOut = "00:00:00.0";
            try
            {
                // TimeSpan.Hours is the hour within a day, so 25 hours of elapsed time shows as
                // 01.
                TimeSpan ts = TimeSpan.FromMilliseconds(ms);
                // Only tenths are kept, by integer division: 1,234 ms gives "00:00:01.2".
                clkOut = string.Format("{0:D2}:{1:D2}:{2:D2}.{3:D1}", 
                                                ts.Hours, 
                                                ts.Minutes, 
                                                ts.Seconds, 
                                                ts.Milliseconds / 100);
            }
            catch { } //return the default value of 00:00:00.0 if something went wrong
            return clkOut;
        }
        #endregion

        #region Script File Classes

        /// <summary>
        /// A Single cell in the script table
        /// </summary>
        public class SDScriptCell
        {
            /// <summary>
            /// Index is a ColumnData index, not the cell's position in the row's Cells list.
            /// </summary>
            private int _Index;
            private string _Data;

            public SDScriptCell(int Index, string Data)
            {
                _Index = Index;
                _Data = Data;
            }

            public int Index
            {
                get { return _Index; }
                set { _Index = value; }
            }

            public string Data
            {
                get { return _Data; }
                set { _Data = value; }
            }

            /// <summary>
            /// Visibility comes from the static column table each time, so it follows any change to
            /// ColumnData.
            /// </summary>
            public bool IsVisible
            {
                get
                {
                    return GetColumnIsVisible(_Index);
                }
            }

            /// <summary>
            /// Used for DataTable (DataRow) In CSPV
            /// </summary>
            /// <returns></returns>
            public override string ToString()
            {
                // Returns the raw text so a cell shows its value when bound into a table.
                return _Data;
            }
        }

        /// <summary>
        /// The list of cells for a row on the script sheet.
        /// </summary>
        public class SDScriptRow
        {
            /// <summary>
            /// Index is the row counter LoadFile assigns while reading, which equals the row's
            /// position in RawScript.
            /// </summary>
            public int Index;
            public List<SDScriptCell> Cells;
            public bool isLocked;
            public bool isFired;
            public bool isDisabled;  //used to mark preset script lines as disabled during prelightpanel session

            /// <summary>
            /// Both constructors start a row as disabled, not locked and not fired.
            /// </summary>
            public SDScriptRow()
            {
                Cells = new List<SDScriptCell>();
                isLocked = false;
                isFired = false;
                isDisabled = true;
            }

            public SDScriptRow(int index, List<SDScriptCell> cells, bool locked, bool fired)
            {
                Index = index;
                Cells = cells;
                isLocked = locked;
                isFired = fired;
                isDisabled = true;
            }

            /// <summary>
            /// Get a cell value using the cell name
            /// </summary>
            /// <param name="colname"></param>
            /// <returns></returns>
            public string this[string colname]
            {
                get
                {
                    // The column index is then used as a position in Cells, so this relies on the
                    // row holding cells for every column in index order from 0 up to the one asked
                    // for.
                    int ColumnIndex = ScriptFile.GetColumnIndex(colname);
                    if (ColumnIndex != -1)
                    {
                        return Cells[ColumnIndex].Data;
                    }
                    else
                    {
                        // Unknown column names read as null, which the callers in LoadFile treat
                        // as an empty cell.
                        return null;
                    }
                }
                set
                {
                    // Writing to an unknown column name is silently ignored.
                    int ColumnIndex = ScriptFile.GetColumnIndex(colname);
                    if (ColumnIndex != -1)
                    {
                        Cells[ColumnIndex].Data = value;
                    }
                }
            }
        }

        /// <summary>
        ///  A Structure for each cue in the script file, the C# version.
        /// </summary>
        public class BraleLioLine
        {
            public short INDEX;                         /* Current Event line */
            /// <summary>
            /// Packed by ParseFileToFD as the two hex module digits shifted up 8 bits plus the
            /// single hex pin digit.
            /// </summary>
            public short ADDR;                          /* Control address */
            public string TYPE;                         /* Type of effect */
            public string CONTROLLER;                   /* Name of controller */
            public ushort MODULE;                       /* Module to fire */
            public ushort PIN;                          /* Pin to fire */
            public short CUE;                           /* Number of Cue */
            /// <summary>
            /// Fire time: the MS column (or TIME converted to ms) minus the PFT pre-fire offset.
            /// </summary>
            public long MS;                             /* Time in ms elapsed from the beginning of show */
            public long DUR;                            /* Duration of the control line */
            public long QTY;                            /* Numbers of effects (light) */
            public string POS;                          /* Relative position on set */
            /// <summary>
            /// Bit n is set when the LOCK(n+1) column holds "X"; LOCK1 and LOCK3 marked gives 0x05.
            /// </summary>
            public byte PresetLocks;                    /* Bit-wise set for locking this row */
            public byte CGHZ;                           /* Pre-charge override hertz */
            public string REF;                          /* Effect Reference */
            public string DESCRIPTION;                  /* Effect Description */
            public string PAN;                          /* Horizontal effect (spotlights, other objects) */
            public string TILT;                         /* Vertical effects (spotlights, other objects) */
            public string CUSTOM1;                      /* Custom fields for EDMX4k64Kb and other boards that support DMX output directly. */
            public string CUSTOM2;                      /* Each control line type, like DMX, will define what this field holds */
            public string CUSTOM3;
            public string CUSTOM4;
            public string CUSTOM5;
            public string CUSTOM6;
            public string CUSTOM7;
            public string CUSTOM8;
            public bool LOCKED;                         /* Use to mark if user has locked this cue from firing */
            public bool FIRED;                          /* Use to mark if this cue has already fired */
            public int CHECKCODE;                       /* Check code number from the script file */
        }

        /// <summary>
        /// One fixed-width field of the tab file: it starts at character Start, fills Width
        /// characters, and is written in hex when isHex is set.
        /// </summary>
        public class SDCColumnSize
        {
            public string ColumnName;
            public int Start;
            public int Width;
            public bool isHex;

            public SDCColumnSize(string colname, int start, int width, bool hex)
            {
                ColumnName = colname;
                Start = start;
                Width = width;
                isHex = hex;
            }
        }

        public class BraleLioTabFile
        {
            /// <summary>
            /// One entry per written line, each FDTabLineLen characters long as long as every value
            /// fits its field.
            /// </summary>
            public List<string> _controllerTabData;

            /// <summary>
            /// Fields are laid end to end: each Start is the previous Start plus Width, ending at
            /// CHECKCODE which fills characters 230 to 239.
            /// </summary>
            SDCColumnSize[] ColumnSizes = new SDCColumnSize[] {
                new SDCColumnSize("INDEX",       0, 4, false),
                new SDCColumnSize("CUE",         4, 4, false),
                new SDCColumnSize("ADDR",        8, 4, true),
                new SDCColumnSize("CONTROLLER", 12, 16, false),
                new SDCColumnSize("MODULE",     28, 2, false),
                new SDCColumnSize("PIN",        30, 2, false),
                new SDCColumnSize("TYPE",       32, 20, false),
                new SDCColumnSize("MS",         52, 10, false),
                new SDCColumnSize("DUR",        62, 10, false),
                new SDCColumnSize("POS",        72, 10, false),
                new SDCColumnSize("LOCK",       82, 1, false),
                new SDCColumnSize("CGHZ",       83, 1, true),
                new SDCColumnSize("ANGLE",      84, 4, false),
                new SDCColumnSize("REF",        88, 4, false),
                new SDCColumnSize("CUSTOM1",    92, 16, false),
                new SDCColumnSize("CUSTOM2",   108, 16, false),
                new SDCColumnSize("DESCRIPTION",124, 64, false),
                new SDCColumnSize("PAN",       188, 16, false),
                new SDCColumnSize("TILT",      204, 16, false),
                new SDCColumnSize("PFT",       220, 10, false),
                new SDCColumnSize("CHECKCODE", 230, 10, false)
            };

            /// <summary>
            /// Equals the end of the last field, 230 + 10, so the line holds every field exactly.
            /// </summary>
            private int FDTabLineLen = 240;

            public BraleLioTabFile()
            {
                _controllerTabData = new List<string>();
            }

            /// <summary>
            /// Each input line becomes one blank line that is then filled field by field; WriteFile
            /// then writes them all out.
            /// </summary>
            public void WriteScript(List<BraleLioLine> list)
            {
                foreach (BraleLioLine line in list)
                {
                    // AddColumnData always writes into the last line, so the blank line has to be
                    // added before its fields.
                    AddLine();
                    AddColumnData("INDEX", line.INDEX);
                    AddColumnData("CUE", line.CUE);
                    AddColumnData("ADDR", line.ADDR);
                    AddColumnData("CONTROLLER", line.CONTROLLER);
                    AddColumnData("MODULE", line.MODULE);
                    AddColumnData("PIN", line.PIN);
                    AddColumnData("TYPE", line.TYPE);
                    AddColumnData("MS", line.MS);
                    AddColumnData("DUR", line.DUR);
                    AddColumnData("POS", line.POS);
                    // The bool is written as the number 1 or 0 in the one-character LOCK field.
                    AddColumnData("LOCK", line.LOCKED ? 1 : 0);
                    AddColumnData("CGHZ", line.CGHZ);
                    AddColumnData("REF", line.REF);
                    AddColumnData("CUSTOM1", line.CUSTOM1);
                    AddColumnData("CUSTOM2", line.CUSTOM2);
                    AddColumnData("CUSTOM3", line.CUSTOM3);
                    AddColumnData("CUSTOM4", line.CUSTOM4);
                    AddColumnData("CUSTOM5", line.CUSTOM5);
                    AddColumnData("CUSTOM6", line.CUSTOM6);
                    AddColumnData("CUSTOM7", line.CUSTOM7);
                    AddColumnData("CUSTOM8", line.CUSTOM8);
                    AddColumnData("DESCRIPTION", line.DESCRIPTION);
                    AddColumnData("PAN", line.PAN);
                    AddColumnData("TILT", line.TILT);
                    AddColumnData("QTY", line.QTY);
                    AddColumnData("CHECKCODE", line.CHECKCODE);
                }
                // The controller number is fixed, so this always writes the file "C00.fdl".
                WriteFile("00");
            }

            /// <summary>
            /// Linear search by exact, case-sensitive name; names not in ColumnSizes, such as
            /// CUSTOM3 to CUSTOM8 and QTY, give null and are skipped by the callers.
            /// </summary>
            private SDCColumnSize FindColData(string colname)
            {
                foreach (SDCColumnSize csize in ColumnSizes)
                {
                    if (csize.ColumnName == colname)
                    {
                        return csize;
                    }
                }
                return null;
            }

            private void AddLine()
            {
                // A line of all spaces, so fields never written stay blank.
                string line = new String(' ', FDTabLineLen);
                _controllerTabData.Add(line);
            }

            private void AddColumnData(string colName, string colData)
            {
                SDCColumnSize col = FindColData(colName);
                if (col == null) return;

                int dataIndex = _controllerTabData.Count - 1;
                // The value is right-aligned by padding with spaces to Width, null counting as
                // empty, and then replaces exactly Width characters at Start. A value longer than
                // Width is inserted whole, which lengthens the line and moves every later field
                // right.
                string line = _controllerTabData[dataIndex];

                //add padding to string data
                colData = (colData ?? "").PadLeft(col.Width, ' ');

                //copy data into the controller tab data
                line = line.Remove(col.Start, col.Width).Insert(col.Start, colData);
                _controllerTabData[dataIndex] = line;
            }

            /// <summary>
            /// Takes every numeric field; short, ushort, byte and int values from WriteScript all
            /// widen to long and land here.
            /// </summary>
            private void AddColumnData(string colName, long colData)
            {
                SDCColumnSize col = FindColData(colName);
                if (col == null) return;

                int dataIndex = _controllerTabData.Count - 1;
                string line = _controllerTabData[dataIndex];

                string s;
                // Worked example: ADDR 6659 with Width 4 gives "1A03"; CGHZ 12 with Width 1 gives
                // "C".
                if (col.isHex)
                {
                    // Hex fields are written as uppercase digits, padded with zeros to the field
                    // width.
                    s = string.Format("{0:X" + col.Width + "}", colData);
                }
                else
                {
                    // Decimal fields are right-aligned in spaces: MS 123500 in Width 10 gives "
                    // 123500".
                    s = colData.ToString();
                    s = s.PadLeft(col.Width, ' ');
                }

                //copy data into the controller tab data
                line = line.Remove(col.Start, col.Width);
                // Removing Width characters and inserting the formatted text keeps the line length
                // unchanged when the text fits.
                line = line.Insert(col.Start, s);

                _controllerTabData[dataIndex] = line;
            }

            /// <summary>
            /// Writes a header line, then every stored line in order; the writer is closed in
            /// finally even if a write throws.
            /// </summary>
            private void WriteFile(string controllerNumber)
            {
                string ver = "v" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                // A relative name, so the file lands in the process's current directory and
                // replaces any file of that name.
                StreamWriter file = new StreamWriter("C" + controllerNumber + ".fdl");
                try
                {
                    //write the version & column names on first line
                    foreach (SDCColumnSize col in ColumnSizes)
                    {
                        // The column list follows the version text with no separator, as
                        // "NAME:width " pairs such as "INDEX:4 CUE:4 ".
                        ver += col.ColumnName + ":" + col.Width.ToString() + " ";
                    }

                    file.WriteLine(ver);
                    foreach (string line in _controllerTabData)
                    {
                        file.WriteLine(line);
                    }
                }
                finally
                {
                    file.Close();
                }
            }
        }

        /* Macros are like small scripts that have a called and return point. */
        public class SDMacro
        {
            /// <summary>
            /// Index into the script rows of the first row carrying this macro's number; Stop
            /// rewinds macroLastPlayedCue to it.
            /// </summary>
            public int macroStartIndex;
            public MacroStates macroCurState;
            public int macroNumber;
            public string macroName;
            public long macroStartTime;
            public long macroEndTime;
            public int macroCueCount;
            /// <summary>
            /// Set to 0 by both constructors and not changed by any method here.
            /// </summary>
            public int macroHasBeenPlayed;
            public int macroLiveCues;
            public int macroLastPlayedCue;
            public long macroPlayTime;

            public SDMacro()
            {
                macroStartIndex = 0;
                macroCurState = MacroStates.Stop;
                macroNumber = 0;
                macroName = "";
                macroStartTime = 0;
                macroEndTime = 0;
                macroCueCount = 0;
                macroHasBeenPlayed = 0;
                macroLiveCues = 0;
                macroLastPlayedCue = 0;
                macroPlayTime = 0;
            }

            /// <summary>
            /// ParseFileToFD passes count 0 and end Int64.MaxValue, then raises the count and moves
            /// the end time for every row of the macro, including the first.
            /// </summary>
            public SDMacro(int startIndex, int num, string name, long start, long end, int count)
            {
                macroStartIndex = startIndex;
                macroCurState = MacroStates.Stop;
                macroNumber = num;
                macroName = name;
                macroStartTime = start; /* Overall time MS field for first macro event */
                macroEndTime = end; /* Overall time MS for last macro event (used for easier calculation on first event exec */
                // Live cues start equal to the cue count; Stop resets them to it.
                macroLiveCues = macroCueCount = count; /* Number of total cues minus event line. */
                macroHasBeenPlayed = 0;
                macroLastPlayedCue = 0;
                macroPlayTime = 0;
            }

            public void Play()
            {
                macroCurState = MacroStates.Play;
            }

            /// <summary>
            /// Records where play stopped, the row index and clock time, so it can be resumed from
            /// there.
            /// </summary>
            public void Pause(int curFiringIndex, long curClockTimeMS)
            {
                macroCurState = MacroStates.Pause;
                macroLastPlayedCue = curFiringIndex;
                macroPlayTime = curClockTimeMS;
            }

            /// <summary>
            /// Rewinds to the start values taken from the macro's first row.
            /// </summary>
            public void Stop()
            {
                macroCurState = MacroStates.Stop;
                macroLiveCues = macroCueCount;
                macroPlayTime = macroStartTime;
                macroLastPlayedCue = macroStartIndex;
            }

            /// <summary>
            /// Used for tables when elements are added to the table.
            /// </summary>
            /// <returns></returns>
            public override string ToString()
            {
                return macroName;
            }
        }

        /// <summary>
        /// Sort a list of BraleLioLine objects by time ascending
        /// </summary>
        public class TimeComparer : IComparer<BraleLioLine>
        {
            /// <summary>
            /// Null sorts first; otherwise lines order by ascending MS. List.Sort is not stable, so
            /// lines with equal MS may come out in any order.
            /// </summary>
            public int Compare(BraleLioLine x, BraleLioLine y)
            {
                if (x == null && y == null) return (0);
                else if (x == null) return (-1);
                else if (y == null) return 1;
                else
                {
                    if (x.MS == y.MS) return (0);
                    else if (x.MS > y.MS) return (1);
                    else return (-1);
                }
            }
        }
        #endregion

        /// <summary>
        /// Signature of the Changed event raised after the watched script has been reloaded.
        /// </summary>
        public delegate void ChangedEventHandler(object sender, EventArgs e);

        #region Traffic Control
        /* put these objects in locks to prevent multiple threads from
           accessing them at the same time and causing thread issues.
         */

        private object rawScriptLock = new object();
        /// <summary>
        /// RawScript is the raw parsed SCRIPT.FDS file
        /// </summary>
        public List<SDScriptRow> RawScript
        {
            // The lock guards only the read of the reference; the list returned is the live
            // object, but reloads swap in a new list instead of editing it, so a held reference
            // keeps the previous data.
            get
            {
                List<SDScriptRow> scriptPtr;
                lock (rawScriptLock)
                {
                    scriptPtr = _script;
                }
                return scriptPtr;
            }
        }

        /// <summary>
        /// Guards the set of collections ParseFileToFD publishes together: FD scripts, lockout maps
        /// and controller names.
        /// </summary>
        private object fdScriptLock = new object();
        /// <summary>
        /// FD Scripts are the lines for each controller.
        /// </summary>
        public Dictionary<string, List<BraleLioLine>> FDScripts
        {
            // Keyed by controller name as stored in BraleLioLine.CONTROLLER, each list sorted by
            // MS.
            get
            {
                Dictionary<string, List<BraleLioLine>> fdScriptPtr;
                lock (fdScriptLock)
                {
                    fdScriptPtr = _fdScripts;
                }
                return fdScriptPtr;
            }
        }

        /// <summary>
        /// POSLockouts are used for banished status board.
        /// </summary>
        public Dictionary<string, int> POSLockouts
        {
            // Maps each distinct POS value to its 1-based order of first appearance in the script.
            get
            {
                Dictionary<string, int> lockoutsPtr;
                lock (fdScriptLock)
                {
                    lockoutsPtr = _dictPOSLockouts;
                }
                return lockoutsPtr;
            }
        }

        /// <summary>
        /// Maps each distinct non-empty MODULE text to its 1-based order of first appearance.
        /// </summary>
        public Dictionary<string, int> MODLockouts
        {
            get
            {
                Dictionary<string, int> lockoutsPtr;
                lock (fdScriptLock)
                {
                    lockoutsPtr = _dictMODLockouts;
                }
                return lockoutsPtr;
            }
        }

        /// <summary>
        /// The eight lock labels from the line after END, with any trailing "!" removed; LoadFile
        /// stores this list while holding rawScriptLock, not fdScriptLock.
        /// </summary>
        public List<string> PresetLockouts
        {
            get
            {
                List<string> presetLockoutsPtr;
                lock (fdScriptLock)
                {
                    presetLockoutsPtr = _listPresetLockouts;
                }
                return presetLockoutsPtr;
            }
        }

        /// <summary>
        /// Guards the macro list reference that ParseFileToFD replaces on each load.
        /// </summary>
        private object macroLock = new object();
        public List<SDMacro> Macros
        {
            get
            {
                List<SDMacro> macroPtr;
                lock (macroLock)
                {
                    macroPtr = _macros;
                }
                return macroPtr;
            }
        }

        /// <summary>
        /// Controller names in order of first appearance in the script; each also has a key in
        /// FDScripts.
        /// </summary>
        public List<String> ControllerNames
        {
            get
            {
                List<string> controllerPtr;
                lock (fdScriptLock)
                {
                    controllerPtr = _controllerNames;
                }
                return controllerPtr;
            }
        }
        #endregion

        #region Script File

        #region Fields
        /// <summary>
        /// Maps a field's position in a file line to its ColumnData index, as built from the header
        /// by LoadFile.
        /// </summary>
        private Dictionary<int, int> _columns = new Dictionary<int, int>();
        /// <summary>
        /// Not assigned by any code shown; the labels LoadFile reads go to _listPresetLockouts.
        /// </summary>
        private List<String> _lockLabels = new List<string>();

        private Dictionary<string, int> _dictPOSLockouts;
        private Dictionary<string, int> _dictMODLockouts;
        private List<String> _listPresetLockouts;

        private List<SDMacro> _macros;
        /// <summary>
        /// Initialized here rather than in the constructor, which then clears it.
        /// </summary>
        private Dictionary<string, List<BraleLioLine>> _fdScripts = new Dictionary<string, List<BraleLioLine>>();

        /// <summary>
        /// Set by LoadFile; ParseFileToFD reads it directly without taking rawScriptLock.
        /// </summary>
        List<SDScriptRow> _script;
        List<String> _controllerNames;

        /// <summary>
        /// LoadScriptFile appends a trailing backslash when missing, and LoadFile reads the file
        /// from this path plus _scriptFilename.
        /// </summary>
        String _scriptFilePath;
        String _scriptFilename;
        #endregion

        #region Properties
        /// <summary>
        /// Directory and Path to script, doesn't include the filename.
        /// Must end with  "\"
        /// </summary>
        public String scriptFilePath
        {
            // A null or empty value makes LoadScriptFile return false before reading.
            get { return _scriptFilePath; }
            set { _scriptFilePath = value; }
        }

        /// <summary>
        /// Filename of the script.  Can include full path.  
        /// If path is specified it overrides _scriptFilePath
        /// </summary>
        public String scriptFilename
        {
            // Joined to scriptFilePath by simple string concatenation in LoadFile and InitWatcher,
            // and used as the watcher's file filter.
            get { return _scriptFilename; }
            set { _scriptFilename = value; }
        }
        #endregion

        /// <summary>
        /// Event to use watch dog directory to know when script changes
        /// </summary>
        public event ChangedEventHandler Changed;
        /// <summary>
        /// Raised after a watcher-triggered reload; handlers run on whatever thread the watcher
        /// raised its event on.
        /// </summary>
        protected virtual void OnChanged(EventArgs e)
        {
            if (Changed != null)
            {
                Changed(this, e);
            }
        }

        /// <summary>
        /// Main access point to set the script file
        /// </summary>
        /// <param name="initWatcher"></param>
        public bool LoadScriptFile(bool initWatcher)
        {
            // Stays true unless ParseFileToFD fails; a LoadFile failure returns false at once
            // instead.
            bool lastLoadStatus = true;

            // Both path and filename are required; nothing is loaded or watched without them.
            if (String.IsNullOrEmpty(_scriptFilePath))
            {
                return false;
            }

            // Changes the stored path itself, so later reads of scriptFilePath show the backslash
            // too.
            if (!_scriptFilePath.EndsWith(@"\")) _scriptFilePath += @"\";

            if (String.IsNullOrEmpty(_scriptFilename))
            {
                return false;
            }

            // LoadFile is tried up to 11 times, with a 10 ms sleep between failures, before giving
            // up. A reader may fail while another program is still writing the file.
            int retries = 0;
            while (!LoadFile())
            {
                if (++retries > 10) return false;
                System.Threading.Thread.Sleep(10);
            }

            /* Parse up the data stored in the show designer format into something more controllable */
            if (!ParseFileToFD())
            {
                // A parse failure still lets the watcher be set up below; only the returned status
                // reports it.
                lastLoadStatus = false;
            }

            // The old watcher is disposed first so two watchers never feed change events for the
            // same file.
            if (initWatcher)
            {
                if (fileWatcher != null)
                {
                    // This also runs when the reload comes from fileWatcher_EventChanged,
                    // disposing the watcher that raised the event.
                    fileWatcher.Dispose();
                    fileWatcher = null;
                }

                // InitWatcher leaves fileWatcher unchanged (null here) when the path does not
                // exist, so Start is only called on a new watcher.
                if(InitWatcher())
                {
                    fileWatcher.Start();
                }
            }
            
            return lastLoadStatus;
        }

        /// <summary>
        /// Load the script file, make appropriate SDScriptRow and SDScriptCells
        /// </summary>
        ///Comment this method takes the SHOW.FDS files and parses the columns and each following 
        ///row into a list of SDScriptRow objects. Each SDScriptRow has a List<SDScriptCell> object
        ///in it that contains the value for all (valid) columns.
        private bool LoadFile()
        {
            // Kept outside try so finally can close it even when opening or reading throws.
            StreamReader sr = null;
            string line;
            bool first_row = true;

            int rowIndex = 0;

            try
            {
                // Everything is built in locals and only published at the end, so a failed read
                // leaves the previous script in place.
                List<SDScriptRow> scriptData = new List<SDScriptRow>();
                Dictionary<int, int> columns = new Dictionary<int, int>();
                List<string> lockLabels = new List<string>();

                //Read the file line by line.
                sr = new StreamReader(_scriptFilePath + _scriptFilename);
                // Reads until end of file or until the END marker row, whichever comes first.
                while ((line = sr.ReadLine()) != null)
                {
                    // The first line is the header; every later line is a data row until END.
                    if (first_row)
                    {
                        //BUILD COLUMN INFORMATION
                        first_row = false;
                        // Header names are matched case-insensitively against ColumnData; a
                        // duplicate known name makes columns.Add throw, which fails the whole
                        // load.
                        string[] cols = line.Split('\t');
                        for (int i = 0; i < cols.Length; ++i)
                        {
                            int colIndex = GetColumnIndex(cols[i]);
                            // The key is the position in the file line and the value is the
                            // ColumnData index. A header that ColumnData doesn't know is left out.
                            if (colIndex != -1) columns.Add(i, colIndex);
                        }
                    }
                    else
                    {
                        //BUILD ROW INFORMATION
                        string[] cols = line.Split('\t');
                        //exit loop if we are looking at END, it means we got to the lock labels
                        if (cols[0] == "END")
                        {
                            // The line right after END holds the preset lock labels; rows after
                            // that are never read.
                            line = sr.ReadLine();
                            // With no line after END the list stays empty.
                            if (line == null) break;
                            cols = line.Split('\t');
                            // Only the first eight fields are taken, one for each of LOCK1 to
                            // LOCK8. A missing field keeps the lock's own name, Lock1 to Lock8.
                            for (int i = 0; i < 8; i++)
                            {
                                // Fields past the eighth are ignored.
                                string colHeader = i < cols.Length ? cols[i] : "Lock" + (i + 1);
                                // A trailing "!" is dropped from the label, so "Finale!" is stored
                                // as "Finale".
                                if (colHeader.EndsWith("!"))
                                {
                                    colHeader = colHeader.Substring(0, colHeader.Length - 1);
                                }				
                                lockLabels.Add(colHeader);
                            }
                            // Ends the read loop; the lock label line is the last thing taken from
                            // the file.
                            break;
                        }

                        //order the columns by their index
                        IOrderedEnumerable<KeyValuePair<int, int>> ColumnOrder = columns.OrderBy(pair => pair.Value);

                        // The OrderBy above puts the file's fields in ascending ColumnData index,
                        // which the row indexer depends on.
                        SDScriptRow row = new SDScriptRow();
                        row.Cells = new List<SDScriptCell>();
                        row.Index = rowIndex; //scriptRow.Index is just a reference to the index of the row from the file.
                        // The INDEX, FIRED, LOCKED and FIRE TIME cells (indexes 0 to 3) are made
                        // here, not read from the file, so file columns start after them.
                        row.Cells.Add(new SDScriptCell(GetColumnIndex("INDEX"), rowIndex.ToString())); //scriptRow.Cells[indexinto Cells].Data is actually populated from the file.
                        
                        // Every row starts unfired and unlocked; ParseFileToFD reads these cells
                        // as false.
                        row.Cells.Add(new SDScriptCell(GetColumnIndex("FIRED"), "0"));
                        row.Cells.Add(new SDScriptCell(GetColumnIndex("LOCKED"), "0"));
                        row.Cells.Add(new SDScriptCell(GetColumnIndex("FIRE TIME"), "00:00:00.000"));

                        foreach (var pair in ColumnOrder)
                        {
                            // Each header position is looked up in this row's fields; a row with
                            // fewer fields than the header throws here, which fails this LoadFile
                            // attempt.
                            row.Cells.Add(new SDScriptCell(pair.Value, cols[pair.Key]));
                        }

                        #region Validation
                        //Validate
                        string colMS = row["MS"];
                        // Both reads return null when the header had no such column.
                        string colPFT = row["PFT"];

                        /* Create fire time based on MS - PFT */
                        if (!String.IsNullOrEmpty(colMS))
                        {
                            Int32 msVal, pftVal;
                            pftVal = 0; msVal = 0;
                            // A value that fails to parse counts as 0.
                            if (!String.IsNullOrEmpty(colMS)) Int32.TryParse(colMS, out msVal);
                            if (!String.IsNullOrEmpty(colPFT)) Int32.TryParse(colPFT, out pftVal); else pftVal = 0;
                            // Worked example: MS 65000 and PFT 1500 give 63500, shown below as
                            // "00:01:03.500".
                            msVal = msVal - pftVal; // subtract the pre-fire time offset to make actual fire time

                            string fireTime = ScriptFile.GetHHMMSSmsfromMS(msVal);
                            row["FIRE TIME"] = fireTime;
                        }

                        /* Convert DUR to MS */
                        string colDUR = row["DUR"];
                        // DUR in the file is seconds times 100 plus frames (thirtieths), and is
                        // rewritten here as milliseconds.
                        if (!String.IsNullOrEmpty(colDUR))
                        {
                            Int32 durVal = 0;
                            Int32.TryParse(colDUR, out durVal);
                            // Worked example: DUR 250 is 2 seconds and 50 frames, giving 2,000 +
                            // 50,000 / 30 = 2,000 + 1,666 = 3,666 ms.
                            Int64 newval = (Int64)(durVal / 100) * 1000 + (Int64)((durVal % 100) * 1000 / 30);
                            row["DUR"] = newval.ToString();
                        }

                        /* convert next in hh:mm:ss:ff to mm:ss.mmm */
                        string colNext = row["NEXT"];
                        if (!String.IsNullOrEmpty(colNext))
                        {
                            // Worked example: "00:01:05:15" is 65,500 ms and becomes "01:05.500".
                            Int64 nextMS = ScriptFile.GetMSfromHHMMSSFF(colNext);
                            string nextStr = ScriptFile.GetMMSSmsfromMS(nextMS);
                            row["NEXT"] = nextStr;
                        }

                        /* convert device values from Show Designer to CAN-DMX21 board */
                        if (!String.IsNullOrWhiteSpace(row["CUSTOM1"]) && !String.IsNullOrWhiteSpace(row["TYPE"]))
                        {
                            //handle the conversion.

                            string txtTYPE = row["TYPE"];
                            // OpenDMXDevices is an enum; a TYPE that names one of its values turns
                            // on the CUSTOM1-to-PIN conversion below.
                            OpenDMXDevices Type;
                            
                            string txtCUSTOM1 = row["CUSTOM1"];
                            ushort Adr;

                            //if we have any of the devices that need the CUSTOM1 value adjusted to a NEW address, we need to do it at this point.
                            if (Enum.TryParse(txtTYPE, out Type))
                            {
                                // Overwritten by TryParse, which sets 0 on failure; PIN only
                                // changes when the parse succeeds.
                                Adr = 0xFFFF;
                                if (ushort.TryParse(txtCUSTOM1, out Adr))
                                {
                                    //if we have parsed it as an address, make sure it is not greater than 255
                                    if (Adr > 0xFF)
                                    {
                                        // Addresses above 255 are clamped, so CUSTOM1 "300" gives
                                        // PIN "255".
                                        Adr = 0xFF;
                                    }
                                    // Through the row indexer, so this changes the PIN cell only
                                    // when the row has cells up to the PIN index.
                                    row["PIN"] = Adr.ToString();
                                }
                            }
                        }
                        #endregion
 
                        scriptData.Add(row);
                        ++rowIndex;
                    }
                };

                // All three are swapped in together so a reader never sees rows from one load with
                // columns from another.
                lock (rawScriptLock)
                {
                    _script = scriptData;
                    _columns = columns;
                    _listPresetLockouts = lockLabels;
                }
                
            }
            catch (ThreadAbortException)
            {
                //Do nothing on ThreadAbortException since we may need it to bubble to the parent thread
                throw;
            }
            catch (Exception e)
            {
                // Any other failure is only printed and reported as false, which makes
                // LoadScriptFile retry.
                Console.Out.WriteLine(e.Message);
                return false;
            }
            finally
            {
                if (sr != null)
                {
                    sr.Close();
                }
            }
            return true;
        }

        /* The SDScript should be loaded. Parse the BraleLioLine to build out the FD Scripts. */
        private bool ParseFileToFD()
        {
            // Nothing loaded means nothing is published; the previous FD scripts, macros and
            // lockouts stay in place.
            if (_script == null || _script.Count == 0) return false;

            // Built in locals and swapped in under fdScriptLock at the end, so a failure part way
            // leaves the old results.
            Dictionary<string, List<BraleLioLine>> FDScripts = new Dictionary<string, List<BraleLioLine>>();
            Dictionary<string, int> POSLockouts = new Dictionary<string, int>();
            Dictionary<string, int> MODLockouts = new Dictionary<string, int>();
            List<SDMacro> macroList = new List<SDMacro>();
            List<int> macroNums = new List<int>();
            List<string> controllerNames = new List<string>();

            try
            {

                // Each raw row gives at most one BraleLioLine, kept only when it has a fire time
                // and a controller.
                foreach (SDScriptRow row in _script)
                {
                    BraleLioLine line = new BraleLioLine();
                    // Cleared below when the row has no usable MS or TIME.
                    bool ValidLine = true;

                    /* Processing for these vars. */
                    string tempMS = null;
                    // MS, TIME and PFT are collected first and combined after all cells are read,
                    // since their cells can come in any order within the row.
                    string tempTime = null;
                    string tempPFT = null;
                    // hasAddr and hasModule decide whether MODULE and PIN are filled from the ADDR
                    // column instead.
                    bool hasAddr = false;
                    bool hasModule = false;
                    ushort addrModule = 0;
                    byte addrPin = 0;

                    // Rebuilt bit by bit from the LOCK1 to LOCK8 cells.
                    line.PresetLocks = 0;

                    //Loop through the raw data columns
                    foreach (SDScriptCell cell in row.Cells)
                    {
                        // Each cell is matched by its column name, found from the cell's column
                        // index.
                        String colData = cell.ToString();
                        //parse specific columns we want
                        if ("INDEX" == GetColumnName(cell.Index))
                        {
                            Int16 inval = 0;
                            Int16.TryParse(colData, out inval);
                            // This is the row counter LoadFile put into the first cell, not a
                            // value from the file.
                            line.INDEX = inval;
                        }
                        else if ("LOCK1" == GetColumnName(cell.Index))
                        {
                            // Only an uppercase "X" sets the bit; any other text leaves it clear.
                            if (colData == "X") line.PresetLocks |= (0x01);
                        }
                        else if ("LOCK2" == GetColumnName(cell.Index))
                        {
                            if (colData == "X") line.PresetLocks |= (0x02);
                        }
                        else if ("LOCK3" == GetColumnName(cell.Index))
                        {
                            if (colData == "X") line.PresetLocks |= (0x04);
                        }
                        else if ("LOCK4" == GetColumnName(cell.Index))
                        {
                            if (colData == "X") line.PresetLocks |= (0x08);
                        }
                        else if ("LOCK5" == GetColumnName(cell.Index))
                        {
                            if (colData == "X") line.PresetLocks |= (0x10);
                        }
                        else if ("LOCK6" == GetColumnName(cell.Index))
                        {
                            if (colData == "X") line.PresetLocks |= (0x20);
                        }
                        else if ("LOCK7" == GetColumnName(cell.Index))
                        {
                            if (colData == "X") line.PresetLocks |= (0x40);
                        }
                        else if ("LOCK8" == GetColumnName(cell.Index))
                        {
                            if (colData == "X") line.PresetLocks |= (0x80);
                        }
                        else if ("LOCKED" == GetColumnName(cell.Index))
                        {
                            // LoadFile seeds this cell with "0", so it is false unless a later
                            // cell of the same column holds "1".
                            line.LOCKED = (colData == "1" ? true : false);
                        }
                        else if ("FIRED" == GetColumnName(cell.Index))
                        {
                            line.FIRED = (colData == "1" ? true : false);
                        }
                        else if ("CUE" == GetColumnName(cell.Index))
                        {
                            Int16 inval = 0;
                            Int16.TryParse(colData, out inval);
                            line.CUE = inval;
                        }
                        else if ("MS" == GetColumnName(cell.Index))
                        {
                            // Kept as text; MS takes priority over TIME when both are present.
                            tempMS = colData;
                        }
                        else if ("TIME" == GetColumnName(cell.Index))
                        {
                            tempTime = colData;
                        }
                        else if ("PFT" == GetColumnName(cell.Index))
                        {
                            tempPFT = colData;
                        }
                        else if ("QTY" == GetColumnName(cell.Index))
                        {
                            Int64 inval = 0;
                            Int64.TryParse(colData, out inval);
                            line.QTY = inval;
                        }
                        else if ("DUR" == GetColumnName(cell.Index))
                        {
                            Int64 inval = 0;
                            Int64.TryParse(colData, out inval);
                            line.DUR = inval;
                        }

                        else if ("POS" == GetColumnName(cell.Index))
                        {
                            line.POS = colData;
                            // Every POS value, empty ones included, gets an entry in the position
                            // lockout map.
                            AddLockValue(POSLockouts, colData);
                        }
                        else if ("CGHZ" == GetColumnName(cell.Index))
                        {
                            // A CGHZ that fails to parse, or is outside 0 to 255, gives 0.
                            Byte.TryParse(colData, out line.CGHZ);
                        }
                        else if ("EFFECT DESCRIPTION" == GetColumnName(cell.Index))
                        {
                            line.DESCRIPTION = colData;
                        }
                        else if ("CHECKCODE01" == GetColumnName(cell.Index))
                        {
                            int checkcode = 0;
                            int.TryParse(colData, out checkcode);
                            line.CHECKCODE = checkcode;
                        }
                        else if ("ADDR" == GetColumnName(cell.Index))
                        {
                            // Empty or "000" means no address. The first two characters are read
                            // as the module in hex and the third as the pin in hex, so the text
                            // needs at least three characters.
                            if (!String.IsNullOrEmpty(colData) && colData != "000")
                            {
                                hasAddr = true;
                                /* Need to break this into type:addr. */
                                UInt16.TryParse(colData.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out addrModule);
                                // A pin digit that is not hex leaves addrPin 0.
                                Byte.TryParse(colData.Substring(2, 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out addrPin);
                                // Worked example: "1A3" gives module 0x1A (26) and pin 3, so ADDR
                                // = 26 << 8 + 3 = 6659.
                                line.ADDR = (Int16)((addrModule << 8) + addrPin);
                            }
                        }
                        else if ("TYPE" == GetColumnName(cell.Index))
                        {
                            // Cut to 20 characters, the width of the TYPE field in
                            // BraleLioTabFile.
                            if (colData.Length > 20) colData = colData.Substring(0, 20);
                            line.TYPE = colData;
                        }
                        else if ("CONTROL" == GetColumnName(cell.Index))
                        {
                            // An empty CONTROL still groups the row, under the name "<blank>", cut
                            // to the 16-character CONTROLLER field width.
                            if (String.IsNullOrEmpty(colData)) colData = "<blank>";
                            if (colData.Length > 16) colData = colData.Substring(0, 16);
                            line.CONTROLLER = colData;
                            // The FDScripts list is created here even if the row is later found
                            // invalid, so a controller can end up with an empty list.
                            if (!controllerNames.Contains(colData))
                            {
                                controllerNames.Add(colData);
                                FDScripts.Add(colData, new List<BraleLioLine>());
                            }
                        }
                        else if ("MODULE" == GetColumnName(cell.Index))
                        {
                            if (!String.IsNullOrEmpty(colData))
                            {
                                // A module that does not parse becomes 0 and does not count as
                                // given.
                                UInt16.TryParse(colData, out line.MODULE);
                                if (line.MODULE > 0) hasModule = true;
                                // Only non-empty MODULE text is added, keyed by the raw text, so
                                // "5" and "05" are separate entries.
                                AddLockValue(MODLockouts, colData);
                            }
                        }
                        else if ("PIN" == GetColumnName(cell.Index))
                        {
                            if (!String.IsNullOrEmpty(colData))
                            {
                                byte pinVal;
                                // A PIN that fails to parse, or is above 255, gives 0 and does not
                                // count as given.
                                Byte.TryParse(colData, out pinVal);
                                line.PIN = pinVal;
                                // A nonzero PIN also counts as given, which stops ADDR from
                                // filling MODULE and PIN.
                                if (line.PIN > 0) hasModule = true;
                            }
                        }
                        else if ("MACRO" == GetColumnName(cell.Index))
                        {
                            Int64 time = 0;
                            Int32 macNum = 0;
                            // Empty or non-numeric macro cells give 0 and mark no macro.
                            if (String.IsNullOrEmpty(colData)) macNum = 0;
                            else Int32.TryParse(colData, out macNum);
                            if (macNum > 0)
                            {
                                time = 0;
                                // A missing or non-numeric MS gives time 0.
                                Int64.TryParse(row["MS"], out time);
                                // The first row carrying a macro number creates the macro. Its
                                // start time is that row's MS and its start index is that row's
                                // index in the script.
                                if (!macroNums.Contains(macNum))
                                {
                                    macroNums.Add(macNum);
                                    string evDesc = row["EVENT DESCRIPTION"];
                                    // The name is the event description cut to 20 characters.
                                    if (evDesc.Length > 20) evDesc = evDesc.Substring(0, 20);
                                    // row.Index is the row's position in _script, so the macro can
                                    // be started from that row.
                                    macroList.Add(new SDMacro(row.Index, macNum, evDesc, time, Int64.MaxValue, 0));
                                }
                                SDMacro macInfo = GetMacroByNumber(macroList, macNum);
                                // Rows come in file order, so the end time ends up as the MS of
                                // the last row with this macro number.
                                macInfo.macroEndTime = time;
                                // After all rows the count equals the number of rows carrying this
                                // macro number; live cues track it.
                                macInfo.macroCueCount = macInfo.macroCueCount + 1;
                                macInfo.macroLiveCues = macInfo.macroCueCount;
                            }
                        }
                        else if ("REF" == GetColumnName(cell.Index))
                        {
                            // Cut to 4 characters, the width of the REF field in BraleLioTabFile.
                            if (colData.Length > 4) colData = colData.Substring(0, 4);
                            line.REF = colData;
                        }
                        else if ("CUSTOM1" == GetColumnName(cell.Index))
                        {
                            // CUSTOM values, PAN and TILT are cut to 16 characters, matching the
                            // CUSTOM field width in BraleLioTabFile.
                            if (colData.Length > 16) colData = colData.Substring(0, 16);
                            line.CUSTOM1 = colData;
                        }
                        else if ("CUSTOM2" == GetColumnName(cell.Index))
                        {
                            if (colData.Length > 16) colData = colData.Substring(0, 16);
                            line.CUSTOM2 = colData;
                        }
                        else if ("CUSTOM3" == GetColumnName(cell.Index))
                        {
                            if (colData.Length > 16) colData = colData.Substring(0, 16);
                            line.CUSTOM3 = colData;
                        }
                        else if ("CUSTOM4" == GetColumnName(cell.Index))
                        {
                            if (colData.Length > 16) colData = colData.Substring(0, 16);
                            line.CUSTOM4 = colData;
                        }
                        else if ("CUSTOM5" == GetColumnName(cell.Index))
                        {
                            if (colData.Length > 16) colData = colData.Substring(0, 16);
                            line.CUSTOM5 = colData;
                        }
                        else if ("CUSTOM6" == GetColumnName(cell.Index))
                        {
                            if (colData.Length > 16) colData = colData.Substring(0, 16);
                            line.CUSTOM6 = colData;
                        }
                        else if ("CUSTOM7" == GetColumnName(cell.Index))
                        {
                            if (colData.Length > 16) colData = colData.Substring(0, 16);
                            line.CUSTOM7 = colData;
                        }
                        else if ("CUSTOM8" == GetColumnName(cell.Index))
                        {
                            if (colData.Length > 16) colData = colData.Substring(0, 16);
                            line.CUSTOM8 = colData;
                        }
                        else if ("PAN" == GetColumnName(cell.Index))
                        {
                            if (colData.Length > 16) colData = colData.Substring(0, 16);
                            line.PAN = colData;
                        }
                        else if ("TILT" == GetColumnName(cell.Index))
                        {
                            if (colData.Length > 16) colData = colData.Substring(0, 16);
                            line.TILT = colData;
                        }

                        /* Assign MODULE/PIN from the address when none was given */
                        if (hasAddr == true && hasModule == false)
                        {
                            // Runs after every cell, so once ADDR is seen and no nonzero MODULE or
                            // PIN has been, MODULE and PIN hold the address parts; a later MODULE
                            // or PIN cell can still replace them.
                            line.MODULE = addrModule;
                            line.PIN = addrPin;
                        }
                    }

                    /* Create MS from elapsed time of show */
                    if (!String.IsNullOrEmpty(tempMS) || !String.IsNullOrEmpty(tempTime))
                    {
                        // A row needs either MS or TIME; without both it is dropped below.
                        Int64 msVal = 0;

                        if (!String.IsNullOrEmpty(tempMS))
                        {
                            // A non-numeric MS gives 0, which is still taken as a valid time.
                            Int64.TryParse(tempMS, out msVal);
                        }
                        else
                        {
                            // TIME is in hh:mm:ss:ff, so "00:01:05:15" gives 65,500 ms.
                            msVal = ScriptFile.GetMSfromHHMMSSFF(tempTime);
                        }

                        // An MS of exactly 2147483647 marks the row as not to be fired and it is
                        // left out.
                        if (msVal == Int32.MaxValue) //invalid line if MS is INT32 max
                        {
                            ValidLine = false;
                        }
                        else
                        {
                            if (!String.IsNullOrEmpty(tempPFT))
                            {
                                int PFTVal;
                                Int32.TryParse(tempPFT, out PFTVal);
                                // Worked example: MS 65000 with PFT 1500 gives a line time of
                                // 63500; a non-numeric PFT subtracts 0.
                                msVal -= PFTVal; // subtract the Pre-fire offset to make truly actual fire time
                            }
                            line.MS = msVal;
                        }
                    }
                    else
                    {
                        // Rows without MS or TIME, such as headings or notes, never reach a
                        // controller list.
                        ValidLine = false;
                    }

                    if (ValidLine == true)
                    {
                        // A line without a CONTROL cell has no controller and is dropped even when
                        // its time is valid.
                        if (!String.IsNullOrEmpty(line.CONTROLLER))
                        {
                            FDScripts[line.CONTROLLER].Add(line);
                        }
                    }
                }

                /* Need to sort each FD Script by time in ascending order. */
                TimeComparer comparer = new TimeComparer();
                // Lines were added in file order; sorting makes each controller's list ascend by
                // fire time.
                foreach (List<BraleLioLine> scr in FDScripts.Values)
                {
                    scr.Sort(comparer);
                }
                // All five results are published together so readers never mix one load's lines
                // with another's macros or names.
                lock (fdScriptLock)
                {
                    _fdScripts = FDScripts;
                    _dictPOSLockouts = POSLockouts;
                    _dictMODLockouts = MODLockouts;
                    _macros = macroList;
                    _controllerNames = controllerNames;
                }
                return true;
            }
            catch (ThreadAbortException)
            {
                //Do nothing on ThreadAbortException since we may need it to bubble to the parent thread
                throw;
            }
            catch (Exception) //Other exceptions
            {
                // Any other failure, such as a short ADDR or a missing EVENT DESCRIPTION on a
                // macro row, drops the whole parse and keeps the previous results.
                return false;
            }
        }

        /// <summary>
        /// Linear search by number; returns null when no macro has that number, though
        /// ParseFileToFD only asks for numbers it has already added.
        /// </summary>
        private SDMacro GetMacroByNumber(List<SDMacro> sdList, int macroNumber)
        {
            foreach (SDMacro ret in sdList)
            {
                if (ret.macroNumber == macroNumber)
                {
                    return ret;
                }
            }
            return null;
        }

        /// <summary>
        /// Gives each distinct value a 1-based number in order of first appearance; repeats are
        /// ignored. "L", "R", "L" gives L = 1 and R = 2.
        /// </summary>
        private void AddLockValue(Dictionary<string, int> dict, string value)
        {
            if (value == null) return;

            int pos = 0;
            if (!dict.ContainsKey(value))
            {
                // Entries are never removed, so Count + 1 is always the next unused number.
                pos = dict.Count + 1;
                dict.Add(value, pos);
            }
        }

        /* Wire up all the events for the fileWatcher object. */
        private void ManageEventHandlers(bool add)
        {
            // Does nothing when no watcher exists; InitWatcher calls it with true right after
            // creating one.
            if (fileWatcher != null)
            {
                if (add)
                {
                    // All eight kinds of change go to the same handler, which reloads the script.
                    fileWatcher.EventChangedAttribute += new WatcherEventHandler(fileWatcher_EventChanged);
                    fileWatcher.EventChangedCreationTime += new WatcherEventHandler(fileWatcher_EventChanged);
                    fileWatcher.EventChangedDirectoryName += new WatcherEventHandler(fileWatcher_EventChanged);
                    fileWatcher.EventChangedFileName += new WatcherEventHandler(fileWatcher_EventChanged);
                    fileWatcher.EventChangedLastAccess += new WatcherEventHandler(fileWatcher_EventChanged);
                    fileWatcher.EventChangedLastWrite += new WatcherEventHandler(fileWatcher_EventChanged);
                    fileWatcher.EventChangedSecurity += new WatcherEventHandler(fileWatcher_EventChanged);
                    fileWatcher.EventChangedSize += new WatcherEventHandler(fileWatcher_EventChanged);
                    fileWatcher.EventCreated += new WatcherEventHandler(fileWatcher_EventCreated);
                    fileWatcher.EventDeleted += new WatcherEventHandler(fileWatcher_EventDeleted);
                    fileWatcher.EventDisposed += new WatcherEventHandler(fileWatcher_EventDisposed);
                    fileWatcher.EventError += new WatcherEventHandler(fileWatcher_EventError);
                    fileWatcher.EventRenamed += new WatcherEventHandler(fileWatcher_EventRenamed);
                }
                else
                {
                    // Removing with new delegate instances works because delegates compare equal
                    // by target and method.
                    fileWatcher.EventChangedAttribute -= new WatcherEventHandler(fileWatcher_EventChanged);
                    fileWatcher.EventChangedCreationTime -= new WatcherEventHandler(fileWatcher_EventChanged);
                    fileWatcher.EventChangedDirectoryName -= new WatcherEventHandler(fileWatcher_EventChanged);
                    fileWatcher.EventChangedFileName -= new WatcherEventHandler(fileWatcher_EventChanged);
                    fileWatcher.EventChangedLastAccess -= new WatcherEventHandler(fileWatcher_EventChanged);
                    fileWatcher.EventChangedLastWrite -= new WatcherEventHandler(fileWatcher_EventChanged);
                    fileWatcher.EventChangedSecurity -= new WatcherEventHandler(fileWatcher_EventChanged);
                    fileWatcher.EventChangedSize -= new WatcherEventHandler(fileWatcher_EventChanged);
                    fileWatcher.EventCreated -= new WatcherEventHandler(fileWatcher_EventCreated);
                    fileWatcher.EventDeleted -= new WatcherEventHandler(fileWatcher_EventDeleted);
                    fileWatcher.EventDisposed -= new WatcherEventHandler(fileWatcher_EventDisposed);
                    fileWatcher.EventError -= new WatcherEventHandler(fileWatcher_EventError);
                    fileWatcher.EventRenamed -= new WatcherEventHandler(fileWatcher_EventRenamed);
                }
            }
        }

        /// <summary>
        /// Starts the watch. Does some checks to be sure we've got something to start the
        /// file watch
        /// </summary>
        private bool InitWatcher()
        {
            // Returns true only when a new watcher was created and wired; the caller then starts
            // it.
            bool success = false;

            // Either the folder or the full file path must exist; otherwise the user is told and
            // no watcher is made.
            if (Directory.Exists(_scriptFilePath) || File.Exists(_scriptFilePath + _scriptFilename))
            {
                WatcherInfo wInfo = new WatcherInfo();
                // Only last-write changes are reported, so reading or touching attributes of the
                // file causes no reload.
                wInfo.ChangesFilters = NotifyFilters.LastWrite;
                wInfo.WatchesFilters = WatcherChangeTypes.All;
                wInfo.WatchForDisposed = true;
                wInfo.WatchForError = false;
                // Watches the script's folder, filtered to the script's file name.
                wInfo.WatchPath = _scriptFilePath;
                wInfo.FileFilter = _scriptFilename;
                wInfo.BufferKBytes = 8;
                // Replaces the field; LoadScriptFile has already disposed any previous watcher
                // before calling this.
                fileWatcher = new Watcher(wInfo);
                // Handlers are attached before the caller starts the watcher, so no early event is
                // missed.
                ManageEventHandlers(true);
                success = true;
            }
            else
                MessageBox.Show("The folder (or file) specified does not exist.\nPlease specify a valid folder or filename.");
            return success;
        }

        // ignoring these events
        private void fileWatcher_EventRenamed(object sender, WatcherEventArgs e) {}
        /// <summary>
        /// Errors, disposal, deletion, creation and renames are subscribed but do nothing.
        /// </summary>
        private void fileWatcher_EventError(object sender, WatcherEventArgs e) {}
        private void fileWatcher_EventDisposed(object sender, WatcherEventArgs e) {}
        private void fileWatcher_EventDeleted(object sender, WatcherEventArgs e) {}
        private void fileWatcher_EventCreated(object sender, WatcherEventArgs e) { }

        // this event tells us when the watched file has been changed
        private void fileWatcher_EventChanged(object sender, WatcherEventArgs e)
        {
            // Reloads, reparses and replaces this watcher with a new one on every reported change.
            LoadScriptFile(true);
            // Raised whether or not the reload succeeded, so listeners should check the loaded
            // data themselves.
            OnChanged(EventArgs.Empty);
        }
        #endregion
    }
}
