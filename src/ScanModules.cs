/*
 * Dialog that scans modules on the parent form's selected field controller. A click on Scan reads
 * the range text: if it is empty, a full scan is requested; otherwise the text is parsed into
 * module numbers (hex or decimal, depending on the controller) and only those modules are scanned.
 * It then polls the controller until a non-null result appears, stores that result under the
 * controller's name in the parent's FCScanStatus, and fills the list with one row per module
 * showing a string of pin symbols. A click on Done stops the controller's script and closes the
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using System.Linq;

namespace BraleLio {
    public partial class ScanModules : Form {
        private Form1 myParent;
        /// <summary>
        /// This list is cleared at the start of each scan and holds the modules parsed from the
        /// last range. It stays empty for a full-range scan.
        /// </summary>
        public List<int> listModules = new List<int>();
        /// <summary>
        /// The controller name is captured when the scan starts. FillList uses this name to look up
        /// results in FCScanStatus.
        /// </summary>
        private string sController;

        public ScanModules(Form1 parent) {
            this.myParent = parent;

            InitializeComponent();

            this.labelRangeExpl.Text = "Scan ranges set limits on what modules get scanned. Example ranges are:\n";
            this.labelRangeExpl.Text += "    blank will scan the full range for modules\n";
            this.labelRangeExpl.Text += "    1,3,5,... will scan specified modules only\n";
            this.labelRangeExpl.Text += "    1-4 will scan all modules between first # and last #\n";
        }

        private void btnScan_Click(object sender, EventArgs e) {
            string[] ranges = new string[1];
            // Keys are module numbers kept as strings. Adding a duplicate, as in "1,1" or "1-3,2",
            // throws an ArgumentException, which the catch below reports with its generic message.
            Dictionary<string, int> dictRanges = new Dictionary<string, int>();
            listModules.Clear();
            sController = myParent.SelectedFireControlFC.GetName();
            this.labelController.Text = sController;
            try {
                bool fullRange = false;
                // The finally block restores the cursor and re-enables the button, including on
                // the early returns for bad input.
                Cursor = Cursors.WaitCursor;
                this.btnScan.Enabled = false;

                // get the scan range and check for errors
                string sScanRange = this.txtScanRange.Text.Trim();
                if (sScanRange.Length == 0) {
                    // this will be a full range scan
                    fullRange = true;
                    myParent.uiListAddLine(myParent.SelectedFireControlFC.GetName() + " : full range scan");
                }
                else {
                    if (sScanRange.Contains(',')) {
                        // Empty items, such as the middle one in "1,,2", fail to parse and become
                        // -1.
                        ranges = sScanRange.Split(',');
                    }
                    else {
                        ranges[0] = sScanRange;
                    }

                    foreach (string sitem in ranges) {
                        if (sitem.Contains("-")) {
                            string[] crange = new string[1];
                            // Splitting on the dash turns "3-5" into two parts. "1-2-3" gives
                            // three parts and is rejected as the wrong format, and "-1" gives an
                            // empty start that fails to parse.
                            crange = sitem.Split('-');
                            if (crange.Length == 2) {
                                int startofrange = 0;
                                int endofrange = 0;
                                // Hex-addressed controllers cap the end of a range at 128, others
                                // at 256. The start is not capped, and a bound that fails to parse
                                // makes the range -1 to -1, which the check below rejects.
                                if (myParent.SelectedFireControlFC.isHexAddressed()) {
                                    if (!int.TryParse(crange[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out startofrange) ||
                                        !int.TryParse(crange[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out endofrange)) { startofrange = endofrange = -1; }
                                    if (endofrange > 128) { endofrange = 128; }
                                }
                                else {
                                    if (!int.TryParse(crange[0], out startofrange) || !int.TryParse(crange[1], out endofrange)) { startofrange = endofrange = -1; }
                                    if (endofrange > 256) { endofrange = 256; }
                                }
                                // The bounds are inclusive. For example, "250-300" on a decimal
                                // controller adds 250 through 256, which is 7 modules. A start
                                // greater than the end, as in "5-3", adds nothing.
                                for (int rangefill = startofrange; rangefill <= endofrange; rangefill++) {
                                    dictRanges.Add(rangefill.ToString(), 0);
                                }
                            }
                            else {
                                // Returning here skips the scan entirely.
                                myParent.utils.Log.Info("btnScan Clicked.  Scan Range wrong format: " + sitem);
                                MessageBox.Show("Something is wrong with your Scan Range.  " + sitem + " is not correct.  Please try again.");
                                return;
                            }
                        }
                        else {
                            int nsingle;
                            if (myParent.SelectedFireControlFC.isHexAddressed()) {
                                if (!int.TryParse(sitem, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out nsingle)) { nsingle = -1; }
                            }
                            else {
                                if (!int.TryParse(sitem, out nsingle)) { nsingle = -1; }
                            }
                            // An item that fails to parse is added as -1, which the check below rejects.
                            dictRanges.Add(nsingle.ToString(), 0);
                        }
                    }

                    // Each key is turned back into an int, and listModules is built from the keys
                    // that pass the -1 check.
                    foreach (string skey in dictRanges.Keys) {
                        int ikey = -1;
                        int.TryParse(skey, out ikey);
                        // A -1 key marks an item or range bound that did not parse, such as the
                        // empty start of "-1".
                        if (ikey == -1) {
                            myParent.utils.Log.Info("btnScan Clicked.  Module number not correct (Hex?): " + skey);
                            MessageBox.Show("Something is wrong with your Scan Range Values.  " + skey + " is invalid.  Please try again.");
                            return;
                        }
                        listModules.Add(ikey);
                    }

                    // The logged list is always decimal, so a hex range "A-C" is logged as
                    // "10,11,12".
                    string mods = string.Join(",", listModules.ToArray());
                    myParent.uiListAddLine(myParent.SelectedFireControlFC.GetName() + " scanning modules: " + mods);
                }
                // do the scan
                if (fullRange) {
                    myParent.SelectedFireControlFC.ScanModules();
                }
                else {
                    myParent.SelectedFireControlFC.ScanModules(listModules);
                }
                ScanCompare sc;
                // Polling happens on the UI thread, and DoEvents keeps the dialog responsive
                // meanwhile. The loop's only exit is a non-null result or an exception.
                do {
                    sc = myParent.SelectedFireControlFC.ScanModulesComplete();
                    Application.DoEvents();
                } while (sc == null);

                // A new result replaces any earlier result stored for the same controller name.
                myParent.FCScanStatus[myParent.SelectedFireControlFC.GetName()] = sc;

                FillList(sc);
            }
            catch (Exception except) {
                myParent.utils.Log.Info("btnScan Clicked.  Scan Range threw and exception", except);
                MessageBox.Show("Something is wrong with your Scan Range.  Please try again.");
            }
            finally {
                Cursor = Cursors.Default;
                Cursor.Current = Cursors.Default;
                this.btnScan.Enabled = true;
            }
        }

        /// <summary>
        /// Rows are built from FCScanStatus[sController], not from the sc argument; they match only
        /// because btnScan_Click stores sc there just beforehand. Each pin adds one character. A
        /// compare status gives ' ', '.', 'X' or '?'. With NoCompare, the raw pin status is used
        /// instead: loaded or weak gives '1', anything else '0'. For example, four pins that are
        /// loaded, loaded, empty and weak, with no compare, show as "[1101]".
        /// </summary>
        private void FillList(ScanCompare sc) {
            try {
                listScanResults.BeginUpdate();
                listScanResults.Items.Clear();
                int moduleCount = 0;
                if (myParent.FCScanStatus.ContainsKey(sController) && myParent.FCScanStatus[sController].Modules != null) {
                    foreach (int moduleNumber in myParent.FCScanStatus[sController].Modules.Keys) {
                        moduleCount++;
                        string pinscan = "";

                        foreach (PinStatus pin in myParent.FCScanStatus[sController].Modules[moduleNumber].listPins) {
                            switch (pin.compareStatus) {
                                case PinStatus.ScanCompareStatus.EmptyPinNotInScript:
                                    pinscan += " ";
                                    break;
                                case PinStatus.ScanCompareStatus.LoadedPinMatchesScript:
                                    pinscan += ".";
                                    break;
                                case PinStatus.ScanCompareStatus.EmptyPinMatchesScript:
                                    pinscan += "X";
                                    break;
                                case PinStatus.ScanCompareStatus.LoadedPinNotInScript:
                                    pinscan += "?";
                                    break;
                                case PinStatus.ScanCompareStatus.NoCompare:
                                default: {
                                    switch (pin.pinStatus) {
                                        case PinStatus.ScanPinStatus.PinLoaded:
                                        case PinStatus.ScanPinStatus.PinWeakSignal:
                                            pinscan += "1";
                                            break;
                                        case PinStatus.ScanPinStatus.EmptyPin:
                                        case PinStatus.ScanPinStatus.NoPin:
                                        default:
                                            pinscan += "0";
                                            break;
                                    }
                                    break;
                                }
                            }
                        }
                        ListViewItem lvi = null;
                        lvi = new ListViewItem(moduleNumber.ToString());
                        lvi.SubItems.Add("[" + pinscan + "]");

                        lvi.BackColor = Color.LightGreen;
                        // Every row is coloured light green, whatever its pin symbols are.
                        lvi = listScanResults.Items.Add(lvi);
                    }
                }
            }
            catch { }
            finally {
                listScanResults.EndUpdate();
            }
        }
            
        private void btnDone_Click(object sender, EventArgs e) {
            // StopScript is called on the selected controller before the dialog closes.
            myParent.SelectedFireControlFC.StopScript();
            this.Close();
        }
    }
}
