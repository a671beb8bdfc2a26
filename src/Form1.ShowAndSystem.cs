/*
 * Keeps the script list view's row colours in step with each row's fired, locked and disabled
 * flags, fires a single module and pin by hand, and runs the System tab, where field controllers
 * are named, given serial or DMX port settings, and connected. FCNames maps each controller name
 * to its live IFieldController, or to null while it is unconnected, and much of the code reads it.
 * A blank name is stored as "<blank>". Port choices flow from the combo boxes into the INI file
 * through utils. SystemOpenPort turns the selected name, type and port into a connected
 * controller, then refreshes the trees, buttons and disabled rows. The row refreshes expect
 * scriptFile.RawScript and listViewScript to hold the same number of rows, and they log and stop
 * when they differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO.Ports;
using System.Drawing;
using System.Globalization;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using System.Threading;

namespace BraleLio
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Go through the entire system and make sure there are no hard locked
        /// rows.  When the operator overrides a row that is locked (or being
        /// selected for firing) we want to keep that row from being selected
        /// for firing again.  We only rebuild the collection if someone 
        /// changes it.  Then we will rebuild it after it has been changed.
        /// This should never loose any rows that are locked.
        /// </summary>
        private void RefreshShowLockedRows()
        {
            // refreshInProgress stays raised for the whole pass. The finally block lowers it on
            // every exit, including the size-mismatch return and any exception.
            refreshInProgress = true;
            int rowIndex = 0;
            try
            {
                List<ScriptFile.SDScriptRow> script = scriptFile.RawScript.ToList();

                // Lock entries are list positions, so a size mismatch would paint the wrong items.
                // The pass is abandoned instead.
                if (script.Count != listViewScript.Items.Count)
                {
                    Log.Error("RefreshLockedRows: script and listView not same size!");
                    refreshInProgress = false;
                    return;
                }

                Dictionary<int, bool> localLockChanges;
                // The dictionary is copied while its lock is held, so the loop below runs on a
                // snapshot and does not block writers while it touches the UI. Entries added
                // afterwards are applied on the next call.
                lock (lockChanges)
                {
                    localLockChanges = new Dictionary<int, bool>(lockChanges);
                }


                listViewScript.BeginUpdate();

                ScriptFile.SDScriptRow row;
                ListViewItem item = null;

                // Nothing is removed from lockChanges here, so every call reapplies all recorded
                // changes. Each row has one entry, holding its latest lock value.
                foreach (KeyValuePair<int, bool> kvp in localLockChanges)
                {
                    // The key is used directly as an index into both the script copy and the list
                    // items. A key outside the range throws, and the catch logs it with this
                    // rowIndex.
                    rowIndex = kvp.Key;
                    row = script[rowIndex];
                    item = listViewScript.Items[rowIndex];

                    row.isLocked = kvp.Value;

                    // Pink is only written when it is missing. Unlocking only repaints an item
                    // that is still pink, so rows whose lock state did not change keep their
                    // colour.
                    if (row.isLocked && item.BackColor != Color.LightPink)
                    {
                        item.BackColor = Color.LightPink;
                    }
                    else if (!row.isLocked && item.BackColor == Color.LightPink)
                    {
                        // SetRowColor picks the colour again from the row's flags. A fired row
                        // returns to blue and a disabled one to gray. Note that the branch above
                        // paints a locked row pink even when it is fired, while SetRowColor would
                        // give that row blue.
                        SetRowColor(row, item);
                    }
                }
            }
            catch (Exception exception)
            {
                Log.ErrorFormat("RefreshLockedRows: EXCEPTION THROWN on row {0} : {1}", rowIndex, exception.Message);
                Log.Error("RefreshLockedRows: EXCEPTION=", exception);
            }
            finally
            {
                listViewScript.EndUpdate();
                refreshInProgress = false;
            }
        }

        /// <summary>
        /// Go through each row in the script once and determine if it should
        /// be marked as disabled because the controller connection is inactive
        /// or no script file has been loaded into the controller yet.
        /// </summary>
        private void RefreshShowDisabledRows()
        {
            refreshInProgress = true;
            int rowIndex = 0;
            try
            {
                List<ScriptFile.SDScriptRow> script = scriptFile.RawScript.ToList();

                if (script.Count != listViewScript.Items.Count)
                {
                    Log.Error("RefreshDisabledRows: script and listView not same size!");
                    refreshInProgress = false;
                    return;
                }

                listViewScript.BeginUpdate();
                ListViewItem item = null;
                string controller;

                foreach (ScriptFile.SDScriptRow row in script)
                {
                    // A row with an empty CONTROL value is matched to the "<blank>" entry that
                    // LoadFCNames and SystemOpenPort create for blank names.
                    controller = row["CONTROL"];
                    if (String.IsNullOrEmpty(controller))
                    {
                        controller = "<blank>";
                    }

                    // A row counts as enabled only when its controller name is in FCNames, a
                    // controller object is attached, that controller has a script loaded, and it
                    // reports armed. Any one missing disables the row.
                    if (!FCNames.ContainsKey(controller) || FCNames[controller] == null ||
                        !FCNames[controller].isScriptFileLoaded() || !FCNames[controller].isARMED())
                    {
                        row.isDisabled = true;
                    }
                    else
                    {
                        row.isDisabled = false;
                    }

                    // The item is found by the row's own Index, not by its place in the loop. The
                    // two must agree for the colour to land on the right item.
                    item = listViewScript.Items[row.Index];
                    SetRowColor(row, item);
                }
            }
            catch (Exception exception)
            {
                Log.ErrorFormat("RefreshDisabledRows: EXCEPTION THROWN on row {0} : {1}", rowIndex, exception.Message);
                Log.Error("RefreshDisabledRows: EXCEPTION=", exception);
            }
            finally
            {
                listViewScript.EndUpdate();
                refreshInProgress = false;
            }
        }

        /// <summary>
        /// Colours are chosen in priority order: fired, then locked, then disabled, then the normal
        /// background. For example, a row that is both fired and disabled shows light blue, and a
        /// row that is locked and disabled shows pink.
        /// </summary>
        private void SetRowColor(ScriptFile.SDScriptRow row, ListViewItem item)
        {
            if (row.isFired)
            {
                item.BackColor = Color.LightBlue;
            }
            else if (row.isLocked)
            {
                item.BackColor = Color.LightPink;
            }
            else if (row.isDisabled)
            {
                item.BackColor = Color.Gray;
            }
            else
            {
                item.BackColor = viewBackColor;
            }
        }

        private void ShowClearFiredListClick(object sender, EventArgs e)
        {
            try
            {
                // The firing position goes back to the first row, and the fired index set is
                // emptied under its own lock.
                showCurrFiringIndex = 0;
                lock (firedIndexes)
                {
                    firedIndexes.Clear();
                }

                // Fired flags are cleared while scriptFile is locked. Then each attached
                // controller is told to clear its own fired record, and both views are repainted
                // from the cleared state.
                lock (scriptFile)
                {
                    foreach (ScriptFile.SDScriptRow row in scriptFile.RawScript)
                    {
                        row.isFired = false;
                    }
                }

                foreach (IFieldController iFC in FCNames.Values)
                {
                    if (iFC != null)
                    {
                        iFC.ClearFired();
                    }
                }

                RefreshShowListView();
                RefreshMacroListView();
            }
            catch (Exception exception)
            {
                Log.ErrorFormat("RefreshLockedRows: EXCEPTION THROWN on {0}", exception.Message);
                Log.Error("RefreshLockedRows: EXCEPTION=", exception);
            }
        }

        /// <summary>
        /// Repaints every row's colour from its current flags, without changing any flag. The
        /// fired, locked and disabled paths finish through this method or the same SetRowColor.
        /// </summary>
        private void RefreshShowListView()
        {
            refreshInProgress = true;
            int rowIndex = 0;
            try
            {
                List<ScriptFile.SDScriptRow> script = scriptFile.RawScript.ToList();

                if (script.Count != listViewScript.Items.Count)
                {
                    Log.Error("RefreshListView: script and listView not same size!");
                    refreshInProgress = false;
                    return;
                }

                listViewScript.BeginUpdate();

                ListViewItem item;
                foreach (ScriptFile.SDScriptRow row in script)
                {
                    // rowIndex is tracked only so that the catch block can name the row that
                    // failed.
                    rowIndex = row.Index;
                    item = null;

                    item = listViewScript.Items[rowIndex];
                    SetRowColor(row, item);
                }
            }

            catch (Exception exception)
            {
                Log.ErrorFormat("RefreshListView: EXCEPTION THROWN on row {0} : {1}", rowIndex, exception.Message);
                Log.Error("RefreshListView: EXCEPTION=", exception);
            }
            finally
            {
                listViewScript.EndUpdate();
                refreshInProgress = false;
            }
        }

        private void UpdateManualFireFC()
        {
            // The combo is rebound to FCNames as it is now. Each entry shows the name (Key) and
            // carries the controller object (Value), which may be null. The first entry is then
            // selected, and the Fire button state is worked out again.
            comboManualFireFC.DataSource = new BindingSource(FCNames, null);
            comboManualFireFC.DisplayMember = "Key";
            comboManualFireFC.ValueMember = "Value";
            comboManualFireFC.SelectedIndex = 0;
            EnableManualFire();
        }

        private void ShowManualFireFC_SelectedIndexChanged(object sender, EventArgs e)
        {
            EnableManualFire();
        }

        private void EnableManualFire()
        {
            // Before the form has finished loading, the button is left alone. After that, Fire is
            // enabled only when the chosen name has an attached controller and the form reports
            // armed.
            if (formLoaded)
            {
                IFieldController iFC = GetManualFireController();
                if (iFC != null && isARMED())
                {
                    EnableGradientButton(btnFire, true, "", ButtonColors.Gold);
                }
                else
                {
                    EnableGradientButton(btnFire, false, "", ButtonColors.Gold);
                }
            }
        }

        private void FirePin(IFieldController iFC, byte mod, byte pin)
        {
            // A null controller makes this a no-op, so a failed lookup fires nothing.
            if (iFC != null)
            {
                iFC.SetFirePin(mod, pin);
            }
        }

        private void ShowFireModPinClick(object sender, EventArgs e)
        {
            // The checks run in order. Not armed returns silently. A missing interlock and a
            // missing controller each beep and explain.
            if (!isARMED())
            {
                return;
            }
            if (!btnInterlock.Enabled || !_isInterlockPressed)
            {
                utils.Beep();
                MessageBox.Show("You need to click the 'Enable' button or press the 'Ctrl' key before you can play the show");
                return;
            }
            IFieldController iFC = GetManualFireController();
            if (iFC == null)
            {
                utils.Beep();
                MessageBox.Show("No valid controller is selected.");
                return;
            }

            string controller = comboManualFireFC.Text;
            byte mod = 0x0;
            byte pin = 0x0;

            // PDFieldController fields are read as hex and all others as decimal. A TryParse
            // failure leaves the value at 0. For example, module "1A" becomes 26 for a PD
            // controller but 0 for the others, because "1A" is not a decimal number.
            if (iFC is PDFieldController)
            {
                Byte.TryParse(textModule.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out mod);
                Byte.TryParse(textPin.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out pin);
                Log.InfoFormat("btnFire Clicked.  Firing {0} {1:X} {2:X}", controller, mod, pin);
            }
            else
            {
                Byte.TryParse(textModule.Text, out mod);
                Byte.TryParse(textPin.Text, out pin);
                Log.InfoFormat("btnFire Clicked.  Firing {0} {1} {2}", controller, mod, pin);
            }

            FirePin(iFC, mod, pin);
            // After a shot the pin field moves on by one. The module field advances only when the
            // pin wrapped. For example, firing at the controller's MaxPin resets the pin to MinPin
            // and moves to the next module.
            if (AutoIncrementPin(1))
            {
                AutoIncrementModule(1);
            }
        }

        private IFieldController GetManualFireController()
        {
            // The lookup goes by the combo's text. It returns null both for a name that is not in
            // FCNames and for a name whose controller is not yet attached.
            string controller = comboManualFireFC.Text;
            if (!FCNames.ContainsKey(controller))
            {
                return null;
            }
            return FCNames[controller];
        }

        /// <summary>
        /// Returns true when the pin wrapped past either end of the controller's range, so that the
        /// caller can carry into the module field.
        /// </summary>
        private bool AutoIncrementPin(int amount)
        {
            int pin;
            bool rollOver = false;
            IFieldController iFC = GetManualFireController();
            if (iFC is PDFieldController)
            {
                Int32.TryParse(textPin.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out pin);
            }
            else
            {
                Int32.TryParse(textPin.Text, out pin);
            }
            // Text that does not parse counts as 0. For example, an empty field stepped by +1
            // becomes 1, and a PD field holding "F" (15) stepped by +1 becomes 16, shown as "10"
            // by the hex format below.
            pin = pin + amount;
            if (amount > 0)
            {
                // Bounds are only applied when a controller is found. Without one, the number
                // moves freely and no rollover is reported.
                if (iFC != null && pin > iFC.MaxPin())
                {
                    pin = iFC.MinPin();
                    rollOver = true;
                }
            }
            else
            {
                if (iFC != null && pin < iFC.MinPin())
                {
                    pin = iFC.MaxPin();
                    rollOver = true;
                }
            }
            if (iFC is PDFieldController)
            {
                // X1 writes at least one hex digit in upper case, so 10 is shown as "A". The field
                // keeps the same base that ShowFireModPinClick parses.
                textPin.Text = String.Format("{0:X1}", pin);
            }
            else
            {
                textPin.Text = String.Format("{0}", pin);
            }

            return rollOver;
        }

        private void AutoIncrementModule(int amount)
        {
            int mod;
            IFieldController iFC = GetManualFireController();
            if (iFC is PDFieldController)
            {
                Int32.TryParse(textModule.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out mod);
            }
            else
            {
                Int32.TryParse(textModule.Text, out mod);
            }
            // This follows the same parse, wrap and format rules as the pin, but it reports
            // nothing. With no controller selected there are no bounds, so Prev from 0 shows "-1".
            mod = mod + amount;
            if (amount > 0)
            {
                if (iFC != null && mod > iFC.MaxModule())
                {
                    mod = iFC.MinModule();
                }
            }
            else
            {
                if (iFC != null && mod < iFC.MinModule())
                {
                    mod = iFC.MaxModule();
                }
            }
            if (iFC is PDFieldController)
            {
                textModule.Text = String.Format("{0:X1}", mod);
            }
            else
            {
                textModule.Text = String.Format("{0}", mod);
            }
        }

        private void ShowNextPinClick(object sender, EventArgs e)
        {
            // The step buttons only move the fields and never fire. A pin that wraps here does not
            // carry into the module, because the return value is dropped.
            AutoIncrementPin(1);
        }

        private void ShowNextModuleClick(object sender, EventArgs e)
        {
            AutoIncrementModule(1);
        }

        private void ShowPrevPinClick(object sender, EventArgs e)
        {
            AutoIncrementPin(-1);
        }

        private void ShowPrevModuleClick(object sender, EventArgs e)
        {
            AutoIncrementModule(-1);
        }

        IFieldController SelectedSystemFC
        {
            get {
                // The stored name is looked up in FCNames each time it is read, so it reflects a
                // controller that was replaced or closed. A name missing from the dictionary would
                // throw, which is why ClearFCNames nulls the name before clearing.
                if (_selectedSystemFC == null)
                {
                    return null;
                }
                return FCNames[_selectedSystemFC];
            }
        }

        public IFieldController SelectedFireControlFC
        {
            get {
                // This works the same way as SelectedSystemFC but uses the name chosen for fire
                // control, which is tracked separately in _selectedCtrlFC.
                if (_selectedCtrlFC == null)
                {
                    return null;
                }
                return FCNames[_selectedCtrlFC];
            }
        }

        private void InitSystemTab()
        {
            LoadCOMPORTSettings();
        }

        public void CloseSystemTab()
        {
            Log.Info("Closing System Tab");
        }


        private void EnableSystemTab()
        {
            // Names come first so that the name combo is bound. The FC type list and control
            // states are then set from that.
            LoadFCNames();
            LoadFCTypes();
            EnableNewFC();
            EnableOpenComButton();
        }

        private void SystemComPorts_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (formLoaded)
            {
                try
                {
                    // The saved value is the binding key (the port or DMX id), not the label shown
                    // with its " DMX" suffix.
                    string port = (string)cboComPorts.SelectedValue;
                    utils.IniUpdate(FDUtilities.IniKeys.PortName, port);
                    ComPortSettingsChanged();
                }
                catch (InvalidCastException) { /* The cast may throw an exception with no value set, just exit */ }
                catch (Exception exception)
                {
                    Log.Error("SystemComPorts_SelectedIndexChanged", exception);
                }
            }
        }

        private void SystemBaudRateSelectedIndexChanged(object sender, EventArgs e)
        {
            if (formLoaded)
            {
                // Baud rate, data bits and parity are saved as the combo text. Stop bits and
                // handshake are saved as the selected key, which matches how LoadCOMPORTSettings
                // restores each one.
                utils.IniUpdate(FDUtilities.IniKeys.BaudRate, cboBaudRate.Text);
                ComPortSettingsChanged();
            }
        }

        private void SystemDataBitsSelectedIndexChanged(object sender, EventArgs e)
        {
            if (formLoaded)
            {
                utils.IniUpdate(FDUtilities.IniKeys.DataBits, cboDataBits.Text);
                ComPortSettingsChanged();
            }
        }

        private void SystemStopBitsSelectedIndexChanged(object sender, EventArgs e)
        {
            if (formLoaded)
            {
                utils.IniUpdate(FDUtilities.IniKeys.StopBits, Convert.ToString(cboStopBits.SelectedValue));
                ComPortSettingsChanged();
            }
        }

        private void SystemParitySelectedIndexChanged(object sender, EventArgs e)
        {
            if (formLoaded)
            {
                utils.IniUpdate(FDUtilities.IniKeys.Parity, cboParity.Text);
                ComPortSettingsChanged();
            }
        }

        private void SystemHandshakeSelectedIndexChanged(object sender, EventArgs e)
        {
            if (formLoaded)
            {
                utils.IniUpdate(FDUtilities.IniKeys.Handshake, Convert.ToString(cboHandshake.SelectedValue));
                ComPortSettingsChanged();
            }
        }

        private void EnableNewFC()
        {
            // Naming, type and every port setting are locked while armed, so a connection cannot
            // be opened or reconfigured during a show.
            bool en = !isARMED();
            comboFCNames.Enabled = en;
            comboFCTypes.Enabled = en;
            btnOpenComport.Enabled = en;
            cboComPorts.Enabled = en;
            cboBaudRate.Enabled = en;
            cboDataBits.Enabled = en;
            cboStopBits.Enabled = en;
            cboParity.Enabled = en;
            cboHandshake.Enabled = en;
        }

        private void EnableOpenComButton()
        {
            // With no system controller selected, the button shows the gold "open" state. An open
            // port shows green with the "close" text, because SystemOpenPort closes an existing
            // connection when pressed again.
            bool isOpen = false;
            if (SelectedSystemFC != null)
            {
                isOpen = SelectedSystemFC.isComPortOpen();
            }
            if (isOpen)
            {
                SetGradientButtonGreen(btnOpenComport, RM.GetString("STR_PressToClose"));
            }
            else
            {
                SetGradientButtonGold(btnOpenComport, RM.GetString("STR_PressToOpen"));
            }
        }

        /// <summary>
        /// This function returns the FCType IMPLEMENTATION type that is currently 
        /// selected in the interface (drop down box).
        /// </summary>
        /// <returns></returns>
        private FCTypes GetSelectedFCType()
        {
            // SelectedItem is the bound KeyValuePair from LoadFCTypes. With nothing selected the
            // unboxing cast throws, and SystemOpenPort's catch reports that as an opening problem.
            return ((KeyValuePair<FCTypes,string>)comboFCTypes.SelectedItem).Key;
        }

        private void UpdateCOMPORTSettings(FCTypes type)     
        {
            // Each port setting is replaced with the defaults that utils.FieldControllerDesc holds
            // for this type. Once the form is loaded, the ports are scanned again, because DMX
            // types list different ports than serial types.
            cboBaudRate.Text = utils.FieldControllerDesc[type].BaudRate;
            cboDataBits.Text = utils.FieldControllerDesc[type].DataBits;
            cboStopBits.Text = utils.FieldControllerDesc[type].StopBits;
            cboHandshake.Text = utils.FieldControllerDesc[type].Handshake;
            cboParity.Text = utils.FieldControllerDesc[type].Parity;
            if (formLoaded)
            {
                ComPortsScanAndLoad();
            }
        }

        private void LoadCOMPORTSettings()
        {
            cboBaudRate.Items.Add(300);
            cboBaudRate.Items.Add(600);
            cboBaudRate.Items.Add(1200);
            cboBaudRate.Items.Add(2400);
            cboBaudRate.Items.Add(4800);
            cboBaudRate.Items.Add(9600);
            cboBaudRate.Items.Add(14400);
            cboBaudRate.Items.Add(19200);
            cboBaudRate.Items.Add(38400);
            cboBaudRate.Items.Add(57600);
            cboBaudRate.Items.Add(115200);
            cboBaudRate.Items.ToString();
            // Each combo is filled first and then set from the INI value. A saved value that is
            // not in the list is still shown as typed text.
            cboBaudRate.Text = utils.IniGetValue(FDUtilities.IniKeys.BaudRate);

            cboDataBits.Items.Add(7);
            cboDataBits.Items.Add(8);
            cboDataBits.Text = utils.IniGetValue(FDUtilities.IniKeys.DataBits);

            // The key is the value stored for each choice (the StopBits and Handshake enum value),
            // and a stored key shows its text again. Stop bits 1.5 is keyed 3 and 2 is keyed 2, so
            // these keys are not in display order. The same dictionary is cleared and reused for
            // parity and handshake, each getting its own BindingSource.
            Dictionary<Int32, string> choices = new Dictionary<int, string>();
            choices.Add(0, "0");
            choices.Add(1, "1");
            choices.Add(3, "1.5");
            choices.Add(2, "2");
            cboStopBits.DataSource = new BindingSource(choices, null);
            cboStopBits.DisplayMember = "Value";
            cboStopBits.ValueMember = "Key";
            cboStopBits.Text = choices.FirstOrDefault(p => p.Key.ToString() == utils.IniGetValue(FDUtilities.IniKeys.StopBits)).Value;

            choices.Clear();
            choices.Add(0, "None");
            choices.Add(1, "Odd");
            choices.Add(2, "Even");
            choices.Add(3, "Mark");
            choices.Add(4, "Space");
            cboParity.DataSource = new BindingSource(choices, null);
            cboParity.DisplayMember = "Value";
            cboParity.ValueMember = "Key";
            // Parity is saved as its display text, so it is restored by text. Stop bits and
            // handshake are saved as keys and are mapped back to text above.
            cboParity.Text = utils.IniGetValue(FDUtilities.IniKeys.Parity);

            choices.Clear();
            choices.Add(0, "None");
            choices.Add(1, "XOnXOff");
            choices.Add(2, "RTS");
            choices.Add(3, "RTS XOnXOff");
            cboHandshake.DataSource = new BindingSource(choices, null);
            cboHandshake.DisplayMember = "Value";
            cboHandshake.ValueMember = "Key";
            cboHandshake.Text = choices.FirstOrDefault(p => p.Key.ToString() == utils.IniGetValue(FDUtilities.IniKeys.Handshake)).Value;
        }

        private void ClearFCNames()
        {
            // Each attached controller's worker thread is closed before its entry is dropped.
            Log.Info("Closing all field controllers...");
            foreach (IFieldController iFC in FCNames.Values)
            {
                if (iFC != null)
                {
                    iFC.CloseWorkThread();
                }
            }
            // The selected names are cleared before FCNames. Otherwise SelectedSystemFC and
            // SelectedFireControlFC would index a name that no longer exists and throw.
            _selectedSystemFC = null;
            _selectedCtrlFC = null;

            FCNames.Clear();
            FCScanStatus.Clear();
            systemFCView.Nodes.Clear();
            viewCtrlModPin.Nodes.Clear();
        }

        private void LoadFCNames()
        {
            bool added = false;
            List<string> controllers = scriptFile.ControllerNames;

            string iFCname;
            foreach (string name in controllers)
            {
                // A blank or whitespace name from the script is mapped to "<blank>". This is the
                // same key that rows with an empty CONTROL field look up in
                // RefreshShowDisabledRows.
                iFCname = name;
                if (string.IsNullOrWhiteSpace(name))
                {
                    iFCname = "<blank>";
                }
                // A new name gets a started ScanCompare, an empty controller slot and a node in
                // both trees. A name that is already present is left alone, so existing
                // connections survive a reload.
                if (!FCNames.ContainsKey(iFCname))
                {
                    FCScanStatus.Add(iFCname, new ScanCompare());
                    FCScanStatus[iFCname].InitScan();

                    FCNames.Add(iFCname, null);
                    AddSystemViewNode(iFCname);

                    UpdateSystemViewNodeInfo(iFCname);
                    UpdateFireControlViewNodeInfo(iFCname);
                    UpdateManualFireFC();
                }
                // added is set for every name in the script, including names that already exist.
                // The "<blank>" fallback below is used only when the script lists no controllers.
                added = true;
            }
            if (!added)
            {
                string defaultControllerName = "<blank>";
                if (!FCNames.ContainsKey(defaultControllerName))
                {
                    FCScanStatus.Add(defaultControllerName, new ScanCompare());
                    FCScanStatus[defaultControllerName].InitScan();

                    FCNames.Add(defaultControllerName, null);
                    AddSystemViewNode(defaultControllerName);

                    UpdateSystemViewNodeInfo(defaultControllerName);
                    UpdateFireControlViewNodeInfo(defaultControllerName);
                }
            }

            // Rebinding resets the name combo to the first entry, whatever was selected before.
            comboFCNames.DataSource = new BindingSource(FCNames, null);
            comboFCNames.DisplayMember = "Key";
            comboFCNames.ValueMember = "Value";
            comboFCNames.SelectedIndex = 0;
        }

        private void LoadFCTypes()
        {
            // Only these three types are offered. The key is the enum value that GetSelectedFCType
            // returns to SystemOpenPort.
            Dictionary<FCTypes, string> types = new Dictionary<FCTypes, string>();
            types.Add(FCTypes.OpenDMX, "OpenDMX USB");
            types.Add(FCTypes.DMXUSBPro, "DMXUSB Pro");
            types.Add(FCTypes.PyroDigital, "PyroDigital");
            comboFCTypes.DataSource = new BindingSource(types, null);
            comboFCTypes.DisplayMember = "Value";
            comboFCTypes.ValueMember = "Key";
            comboFCTypes.SelectedIndex = 0;
        }

        private List<String> GetSerialPorts()
        {
            // Port names come from SerialPort.GetPortNames, and each one is passed through
            // TestForDevices. TestForDevices returns the name unchanged, so the list holds the
            // plain names.
            List<String> list = new List<string>(SerialPort.GetPortNames());
            for (int i = 0; i < list.Count; i++)
            {
                list[i] = TestForDevices(list[i]);
            }
            return list;
        }

        private String TestForDevices(String name)
        {
            return name;
        }

        private void ComPortsScanAndLoad()
        {
            // Binding the combo below raises selection events that can lead back here. This flag
            // turns such a nested call into a no-op until the finally block lowers it.
            if(scanInProgress)
            {
                return;
            }
            try
            {
                scanInProgress = true;
                Dictionary<string, string> list = new Dictionary<string, string>();
                // Test mode lists fixed entries of both kinds. The DMX-style keys do not start
                // with "COM", so they pass the port check that SystemOpenPort applies to the DMX
                // types.
                if (isComTestMode())
                {
                    list.Add("COM1", "COM1-1");
                    list.Add("COM2", "COM2-2");
                    list.Add("COM3", "COM3-3");
                    list.Add("10", "10 DMX");
                    list.Add("11", "11 DMX");
                    list.Add("12", "12 DMX");
                }
                else
                {
                    // DMX types list OpenDMX ports keyed by PhysicalPortId, with " DMX" added to
                    // the label. Other types list serial names keyed by themselves. In both cases
                    // a repeated key is skipped.
                    if (formLoaded && (GetSelectedFCType() == FCTypes.OpenDMX || GetSelectedFCType() == FCTypes.DMXUSBPro))
                    {
                        DMXPort[] dmxPorts = OpenDMX.GetPorts();
                        foreach (DMXPort dmx in dmxPorts)
                        {
                            string test = dmx.PhysicalPortId;
                            if (!list.ContainsKey(test))
                            {
                                list.Add(test, test + " DMX");
                            }
                        }
                    }
                    else
                    {
                        List<string> serial = GetSerialPorts();
                        foreach (string test in serial)
                        {
                            if (!list.ContainsKey(test))
                            {
                                list.Add(test, test);
                            }
                        }
                    }
                }
                if (list.Count > 0)
                {
                    // Read before binding, whose selection change saves the first port.
                    string savedPort = utils.IniGetValue(FDUtilities.IniKeys.PortName);
                    cboComPorts.DataSource = new BindingSource(list, null);
                    cboComPorts.DisplayMember = "Value";
                    cboComPorts.ValueMember = "Key";

                    // The saved port is looked up among the bound keys. When nothing matches, the
                    // first port is saved and selected. An empty scan leaves the last list and the
                    // button as they were.
                    int index = list.Keys.ToList().IndexOf(savedPort);
                    if (index == -1)
                    {
                        if (list.Count > 0)
                        {
                            utils.IniUpdate(FDUtilities.IniKeys.PortName, list.Keys.FirstOrDefault());
                            cboComPorts.SelectedIndex = 0;
                        }
                        else
                        {
                            utils.IniUpdate(FDUtilities.IniKeys.PortName, "");
                        }
                    }
                    else
                    {
                        cboComPorts.SelectedIndex = index;
                    }
                    // After a port has been selected, the open button is reset to its enabled gold
                    // state.
                    EnableGradientButton(btnOpenComport, true, "", ButtonColors.Gold);
                }
            }
            catch (Exception exception)
            {
                Log.Error("ComPortsScanAndLoad Error!", exception);
            }
            finally
            {
                scanInProgress = false;
            }

            return;
        }

        private void SystemOpenPort(object sender, EventArgs e)
        {
            Log.Info("btnOpenPort Clicked.");

            // The combo text is the name to connect. An empty name uses the shared "<blank>" key.
            string controller = comboFCNames.Text;
            if(string.IsNullOrWhiteSpace(controller))
            {
                controller = "<blank>";
            }

            string port;
            FCTypes type;

            try
            {
                // A name that was typed but is not yet known gets an empty slot, tree nodes and a
                // place in the manual-fire list before connecting. If this step fails, the error
                // is reported and nothing more happens.
                if (!FCNames.ContainsKey(controller))
                {
                    FCNames.Add(controller, null);
                    AddSystemViewNode(controller);
                    UpdateSystemViewNodeInfo(controller);
                    UpdateFireControlViewNodeInfo(controller);
                    UpdateManualFireFC();
                }
            }
            catch (Exception exc)
            {
                Log.Info("Problem with creation of FC Name.", exc);
                utils.Beep();
                MessageBox.Show(String.Format("Problem with creation of FC Name {0} : {1}.", controller, exc.Message));
                return;
            }
            // The button toggles. If a controller is already attached under this name, it is
            // closed and unassigned, its nodes and the manual-fire list are refreshed, and the tab
            // colour and status text are reset.
            if (FCNames[controller] != null)
            {
                try
                {
                    FCNames[controller].CloseWorkThread();
                    FCNames[controller] = null;
                    UpdateSystemViewNodeInfo(controller);
                    UpdateFireControlViewNodeInfo(controller);
                    UpdateManualFireFC();
                    SetTabColor(tabSystem, tabBackColor);
                    uiStatus3("");
                }
                catch (Exception exc)
                {
                    Log.Info("Problem with closing previous connection.", exc);
                    utils.Beep();
                    MessageBox.Show(String.Format("Problem with closing previous connection {0}.", exc.Message));
                    return;
                }
            }
            else
            {
                try
                {
                    // The type is read before any controller exists. Missing type, missing port
                    // and a port already in use each stop here with a message.
                    type = GetSelectedFCType();
                    if (comboFCTypes.SelectedIndex == -1)
                    {
                        Log.Info("No FC Type selected, can't open port");
                        utils.Beep();
                        MessageBox.Show(RM.GetString("STR_ErrSelectFCType"));
                        return;
                    }

                    if (!FCNames.ContainsKey(controller))
                    {
                        FCNames.Add(controller, null);
                        LoadFCNames();
                        AddSystemViewNode(controller);
                    }

                    // The selected value is the port key: a serial name such as "COM3", or a DMX
                    // physical id.
                    port = (string)cboComPorts.SelectedValue;
                    if(string.IsNullOrWhiteSpace(port))
                    {
                        utils.Beep();
                        MessageBox.Show("No Port selected. Please select a Port.", "Port Not Found");
                        return;
                    }
                }
                catch (Exception exc)
                {
                    Log.Info("Problem with openning connection.", exc);
                    utils.Beep();
                    MessageBox.Show(String.Format("Problem with openning connection {0} : {1}.", controller, exc.Message));
                    return;
                }

                try
                {
                    string controllerPort;
                    // Every attached controller is checked, so two names cannot share one port.
                    // The slot for this name is still null here and is skipped.
                    foreach (IFieldController iFC in FCNames.Values)
                    {
                        if (iFC == null)
                            continue;

                        controllerPort = iFC.GetComPort();
                        if (controllerPort == port)
                        {
                            utils.Beep();
                            MessageBox.Show("That port is already in use.  Please either close this port or choose another port.", "Port In Use");
                            return;
                        }
                    }
                }
                catch (Exception exc)
                {
                    Log.Info("Problem with updating controller.", exc);
                    utils.Beep();
                    MessageBox.Show(String.Format("Problem with updating controller {0}.", exc.Message));
                    return;
                }
                try
                {
                    // The type picks the concrete controller class. Both DMX types use
                    // OpenDMXFieldController with their own type value and refuse ports whose key
                    // starts with "COM", since those come from the serial list.
                    switch (type)
                    {
                        case FCTypes.PyroDigital:
                            FCNames[controller] = new PDFieldController(this, Log);
                            break;
                        case FCTypes.FireTEK:
                            FCNames[controller] = new FTEKFieldController(this, Log);
                            break;
                        case FCTypes.PyroLEDA:
                            FCNames[controller] = new PyroLEDAFieldController(this, Log);
                            break;
                        case FCTypes.OpenDMX:
                            if (port != null && port.StartsWith("COM"))
                            {
                                utils.Beep();
                                MessageBox.Show("Please use a COMPORT that is labeled as 'DMX' for the OpenDMX controllers.", "Wrong COMPORT Type");
                                return;
                            }
                            FCNames[controller] = new OpenDMXFieldController(this, Log, FCTypes.OpenDMX);
                            break;
                        case FCTypes.DMXUSBPro:
                            if (port != null && port.StartsWith("COM"))
                            {
                                utils.Beep();
                                MessageBox.Show("Please use a COMPORT that is labeled as 'DMX' for the DMXUSB Pro controllers.", "Wrong COMPORT Type");
                                return;
                            }
                            FCNames[controller] = new OpenDMXFieldController(this, Log, FCTypes.DMXUSBPro);
                            break;
                        default:
                            MessageBox.Show("UNKNOWN IFieldController not implemented!");
                            return;
                    }
                    // The object is created without a connection. The name set here is later used
                    // as the key into scriptFile.FDScripts.
                    FCNames[controller].SetName(controller);
                }
                catch (Exception exc)
                {
                    Log.Info("Problem with creating new controller.", exc);
                    utils.Beep();
                    MessageBox.Show(String.Format("Problem with creating new controller {0} : {1}.", controller, exc.Message));
                    return;
                }

                // The new controller becomes the System tab's selection before its port is opened,
                // so the SelectedSystemFC calls below reach it.
                _selectedSystemFC = controller;
                try
                {
                    Log.Info("Opening port");
                    SelectedSystemFC.OpenComPort();
                    // A port that failed to open leaves no controller behind: its worker thread is
                    // closed and the slot goes back to null.
                    if (!SelectedSystemFC.isComPortOpen())
                    {
                        SelectedSystemFC.CloseWorkThread();
                        FCNames[controller] = null;
                        utils.Beep();
                        MessageBox.Show("Connection not established with Field Controller!  Please check the connection to the Field Controller.");
                        return;
                    }

                    // A controller that cannot run scripts itself receives the loaded script for
                    // its name at once. A controller that can run scripts instead has its
                    // connection tested.
                    if (!SelectedSystemFC.doesSupportHardwareScriptExecution())
                    {
                        if (isScriptFileLoaded())
                        {
                            SelectedSystemFC.DownloadScriptToController(scriptFile.FDScripts[SelectedSystemFC.GetName()]);
                        }
                    }
                    else if (FCNames[controller].TestConnection() != ComPortStatus.COM_OK)
                    {
                        // On a failed test the user chooses. Yes disarms the controller, closes
                        // it, pauses the UI thread for 500 ms, and reopens; a failed reopen
                        // discards the controller. No discards it straight away.
                        Log.Warn("TestConnection Failed! - " + controller + " IS NOT Connected!");
                        DialogResult dialogResult = MessageBox.Show("Connection failed to establish with Field Controller.  Do you wish to continue reconnect?", "Connection Failure", MessageBoxButtons.YesNo);
                        if(dialogResult == DialogResult.Yes)
                        {
                            FCNames[controller].SetArmed(false);
                            FCNames[controller].CloseComPort();
                            Thread.Sleep(500);

                            SelectedSystemFC.OpenComPort();
                            if (!SelectedSystemFC.isComPortOpen())
                            {
                                SelectedSystemFC.CloseWorkThread();
                                FCNames[controller] = null;
                                comboFCTypes.Enabled = true;
                                utils.Beep();
                                MessageBox.Show("Connection has communications issues with Field Controller!  Please check the Field Controller.");
                                return;
                            }
                        }
                        else
                        {
                            SelectedSystemFC.CloseWorkThread();
                            FCNames[controller] = null;
                        }
                    }
                }
                catch (Exception exc)
                {
                    Log.Info("Problem with downloading script to new controller.", exc);
                    utils.Beep();
                    MessageBox.Show(String.Format("Problem with downloading script to new controller {0} : {1}.", controller, exc.Message));
                    return;
                }
            }

            // Every path that does not return early ends here. The button, the hold-fire text,
            // both tree nodes and the disabled rows in the show and macro lists are brought up to
            // date with the new connection state.
            EnableOpenComButton();
            SetHoldFireButtonText();
            UpdateSystemViewNodeInfo(controller);
            UpdateFireControlViewNodeInfo(controller);
            RefreshShowDisabledRows();
            RefreshMacroDisabledRows();
        }

        private void ComPortSettingsChanged()
        {
            // Only a fire-control controller with an open port changes anything. The open button
            // turns red with empty text, and the port itself stays open.
            if (SelectedFireControlFC == null)
            {
                return;
            }
            if (SelectedFireControlFC.isComPortOpen())
            {
                SetGradientButtonRed(btnOpenComport, "");
            }
        }

        private void ComPortErrors()
        {
            // Errors use the same red button state that ComPortSettingsChanged sets.
            SetGradientButtonRed(btnOpenComport, "");
        }

        private int AddSystemViewNode(string name)
        {
            // Each tree gets its own TreeNode with the same text, because one WinForms node cannot
            // belong to two trees. The index returned is the node's position in systemFCView only.
            TreeNode node = new TreeNode(name);
            int index = systemFCView.Nodes.Add(node);

            node = new TreeNode(name);
            viewCtrlModPin.Nodes.Add(node);

            SetViewNodeColor(name);
            UpdateSystemViewNodeInfo(name);
            UpdateFireControlViewNodeInfo(name);
            return index;
        }
    }
}
