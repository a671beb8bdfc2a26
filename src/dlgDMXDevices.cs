/*
 * Lets the user build or edit named device types that map DMX channels to show columns, shown as a
 * two-column list whose row 0 is an On/Off row and rows 1 to MaxChannel are channels. On load the
 * rows are built first, then the column names, then the type names read from disk through the
 * parent's dmxDevices store. Clicking a row floats a hidden drop-down over its second cell;
 * choosing, leaving or pressing Enter or Escape ends the edit. Picking a type copies its map into
 * the cells, Save parses the cells back into a map and writes it to disk, and the Delete key
 * removes a type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace BraleLio {
    public class dlgDMXDevices : Form {
        /// <summary>
        /// Owner whose dmxDevices store every load, save and delete goes through.
        /// </summary>
        private Form1 myParent;
        /// <summary>
        /// Row last clicked for editing; the save loop also reuses it as a scratch variable.
        /// </summary>
        private ListViewItem lvItem;
        private IContainer components;
        private FileWatcherDemo.ListViewNoFlicker listDMXDevices;
        private ColumnHeader Channel;
        private ColumnHeader SDColumn;
        private Button btnSave;
        private Button btnDone;
        private ComboBox comboDMXType;
        private Label label1;
        private ComboBox comboSDColumns;
        private Button btnHelp;

        public dlgDMXDevices(Form1 parent) {
            myParent = parent;
            InitializeComponent();
        }

        /// <summary>
        /// Rows must exist before any type is chosen, since the type and save handlers index
        /// Items[0] to Items[MaxChannel] directly.
        /// </summary>
        private void DMXDevices_Load(object sender, EventArgs e) {
            CreateListChannels();
            LoadSDColumns();
            LoadDMXDevices();
        }

        /// <summary>
        /// The items are enum names, so Save can turn a cell's text back into a value with
        /// Enum.TryParse.
        /// </summary>
        private void LoadSDColumns() {
            try {
                comboSDColumns.BeginUpdate();
                comboSDColumns.Items.Clear();
                comboSDColumns.Items.Add(DMXSDColumns.NONE.ToString());
                comboSDColumns.Items.Add(DMXSDColumns.MODULE.ToString());
                comboSDColumns.Items.Add(DMXSDColumns.PIN.ToString());
                comboSDColumns.Items.Add(DMXSDColumns.DUR.ToString());
                comboSDColumns.Items.Add(DMXSDColumns.PAN.ToString());
                comboSDColumns.Items.Add(DMXSDColumns.TILT.ToString());
                comboSDColumns.Items.Add(DMXSDColumns.EffectDescRED.ToString());
                comboSDColumns.Items.Add(DMXSDColumns.EffectDescGREEN.ToString());
                comboSDColumns.Items.Add(DMXSDColumns.EffectDescBLUE.ToString());
                comboSDColumns.Items.Add(DMXSDColumns.CUSTOM2.ToString());
                comboSDColumns.Items.Add(DMXSDColumns.CUSTOM3.ToString());
                comboSDColumns.Items.Add(DMXSDColumns.CUSTOM4.ToString());
                comboSDColumns.Items.Add(DMXSDColumns.CUSTOM5.ToString());
                comboSDColumns.Items.Add(DMXSDColumns.CUSTOM6.ToString());
                comboSDColumns.Items.Add(DMXSDColumns.CUSTOM7.ToString());
                comboSDColumns.Items.Add(DMXSDColumns.CUSTOM8.ToString());               
            }
            catch { }
            finally {
                // In finally so the combo resumes painting even if an add throws.
                comboSDColumns.EndUpdate();
            }
        }

        /// <summary>
        /// Builds MaxChannel + 1 rows so that a row's index equals its channel; with MaxChannel 3
        /// the rows read On/Off, 1, 2, 3.
        /// </summary>
        private void CreateListChannels() {
            try {
                listDMXDevices.BeginUpdate();
                listDMXDevices.Items.Clear();

                // special line for On/Off
                ListViewItem item = new ListViewItem("On/Off");
                // Gives the row its second-column cell, which the edit and save code read and
                // write.
                item.SubItems.Add("");
                listDMXDevices.Items.Add(item);
                for (int index = 1; index <= dmx_devicemap.MaxChannel; index++) {
                    item = new ListViewItem(index.ToString());
                    item.SubItems.Add("");
                    listDMXDevices.Items.Add(item);
                }
            }
            catch { }
            finally {
                listDMXDevices.EndUpdate();
            }
        }

        /// <summary>
        /// Compares the combo text exactly against each stored type name; text matching no type
        /// leaves the cells as they are.
        /// </summary>
        private void comboDMXType_SelectedIndexChanged(object sender, EventArgs e) {
            string devType = comboDMXType.Text;
            
            foreach (dmx_devicemap map in myParent.dmxDevices.GetDeviceMap()) {
                if (map.DeviceType == devType) {
                    try {
                        listDMXDevices.BeginUpdate();

                        // special one for duration channel
                        ListViewItem seditem = listDMXDevices.Items[0];
                        // A negative duration channel shows as a blank cell.
                        if (map.DurationChannel >= 0) {
                            seditem.SubItems[DMXListCol.SDCol].Text = map.DurationChannel.ToString();
                        }
                        else {
                            seditem.SubItems[DMXListCol.SDCol].Text = null;
                        }

                        for (int index = 1; index <= dmx_devicemap.MaxChannel; index++) {
                            ListViewItem lvitem = listDMXDevices.Items[index];
                            // Zero entries show blank; others show their ToString text, which
                            // matches the names offered in the drop-down.
                            if (map.Map[index] != 0) {
                                lvitem.SubItems[DMXListCol.SDCol].Text = map.Map[index].ToString();
                            }
                            else {
                                lvitem.SubItems[DMXListCol.SDCol].Text = null;
                            }
                        }
                    }
                    catch {
                    }
                    finally {
                        listDMXDevices.EndUpdate();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the selected row index, or -1 when nothing is selected; MultiSelect is off, so
        /// at most one index exists.
        /// </summary>
        private int SelectedChannel() {
            int SelectedIndex = -1;
            if (listDMXDevices.SelectedIndices.Count > 0) {
                SelectedIndex = listDMXDevices.SelectedIndices[0];
            }          

            return SelectedIndex;
        }

        /// <summary>
        /// Writes the chosen name into the selected row's cell and hides the editor.
        /// </summary>
        private void comboSDColumns_SelectedValueChanged(object sender, EventArgs e) {
            int SelectedIndex = SelectedChannel();
            if (SelectedIndex < 0) return;
            
            listDMXDevices.Items[SelectedIndex].SubItems[DMXListCol.SDCol].Text = comboSDColumns.Text;
            comboSDColumns.Visible = false;
        }

        /// <summary>
        /// Commits on focus loss too, so clicking elsewhere keeps the choice instead of dropping
        /// it.
        /// </summary>
        private void comboSDColumns_Leave(object sender, EventArgs e) {
            int SelectedIndex = SelectedChannel();
            if (SelectedIndex < 0) return;

            listDMXDevices.Items[SelectedIndex].SubItems[DMXListCol.SDCol].Text = comboSDColumns.Text;
            this.comboSDColumns.Visible = false;
        }

        private void comboSDColumns_KeyPress(object sender, KeyPressEventArgs e) {
            switch (e.KeyChar) {
                case (char)27:   // escape key
                    int SelectedIndex = SelectedChannel();
                    if (SelectedIndex < 0) return;

                    // Resets the combo to the cell's old text first, so if Leave fires as the
                    // combo hides, it writes back the unchanged value.
                    comboSDColumns.Text = listDMXDevices.Items[SelectedIndex].SubItems[DMXListCol.SDCol].Text;
                    comboSDColumns.Visible = false;
                    break;
                case (char)13:   // enter key
                    // Enter only hides; the value was already written when the selection changed.
                    comboSDColumns.Visible = false;
                    break;
            }
        }

        /// <summary>
        /// The cell bounds are relative to the list, while the combo sits on the form, so the
        /// list's Left and Top are added; a cell at (80, 40) in a list at (12, 103) puts the combo
        /// at (92, 143).
        /// </summary>
        private void listDMXDevices_MouseUp(object sender, MouseEventArgs e) {
            lvItem = listDMXDevices.GetItemAt(e.X, e.Y);
            if (lvItem != null) {
                Rectangle rect = lvItem.SubItems[DMXListCol.SDCol].Bounds;
                rect.Y = rect.Y + listDMXDevices.Top;
                rect.X = rect.X + listDMXDevices.Left;
                comboSDColumns.Bounds = rect;
                comboSDColumns.Text = lvItem.SubItems[DMXListCol.SDCol].Text;
                comboSDColumns.Visible = true;
                comboSDColumns.BringToFront();
                comboSDColumns.Focus();
            }
        }

        private void LoadDMXDevices() {
            // Reloads the store from disk before listing its type names.
            myParent.dmxDevices.LoadFromDisk();
            foreach (dmx_devicemap devMap in myParent.dmxDevices.GetDeviceMap()) {
                comboDMXType.Items.Add(devMap.DeviceType);
            }
        }

        private void btnSave_Click(object sender, EventArgs e) {
            string devname = comboDMXType.Text;
            if (String.IsNullOrWhiteSpace(devname)) {
                MessageBox.Show("You must specify a new Type Name or select an existing one to update.");
                return;
            }

            // Case-insensitive letters and digits only: "Par64" passes, while "Par 64" or "Par-64"
            // is rejected.
            if (!System.Text.RegularExpressions.Regex.IsMatch(devname, "^[a-z0-9]+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) {
                MessageBox.Show("Your Type Name must contain only letters and numbers.");
                return;
            }

            // get current map or create new one to store these values in, ignore duplicate names
            dmx_devicemap map = myParent.dmxDevices.GetMap(devname);
            // A new name is added to the combo; an existing map is updated in place.
            if (map == null) {
                comboDMXType.Items.Add(devname);
                map = new dmx_devicemap();
            }

            map.DeviceType = devname;

            // Special one for duration
            DMXSDColumns sdcol = DMXSDColumns.NONE;
            string sdStr = listDMXDevices.Items[0].SubItems[DMXListCol.SDCol].Text;
            // Row 0 sets the duration channel; a blank or unparsable cell keeps the map's earlier
            // value.
            if (Enum.TryParse<DMXSDColumns>(sdStr, out sdcol)) { 
                map.DurationChannel = sdcol;
            }

            for (int index = 1; index <= dmx_devicemap.MaxChannel; index++) {
                lvItem = listDMXDevices.Items[index];                
                string cellText = lvItem.SubItems[DMXListCol.SDCol].Text;
                DMXSDColumns itemsd = DMXSDColumns.NONE;
                // When parsing fails, TryParse sets itemsd to the enum's zero value, not the NONE
                // set above, so blank cells store zero.
                Enum.TryParse<DMXSDColumns>(cellText, out itemsd);
                // Adds or overwrites, so every channel 1 to MaxChannel gets an entry whether the
                // map is new or reused.
                if (!map.Map.ContainsKey(index)) {
                    map.Map.Add(index, itemsd);
                }
                else {
                    map.Map[index] = itemsd;
                }
            }

            myParent.dmxDevices.AddMap(map);
            // Writes to disk on each Save; Done closes without saving.
            myParent.dmxDevices.SaveToDisk();
        }

        private void btnDone_Click(object sender, EventArgs e) {
            this.Close();
        }

        private void comboDMXType_KeyDown(object sender, KeyEventArgs e) {
            switch (e.KeyCode) {
                // Only the Delete key acts; the type whose name equals the combo text is removed
                // after a Yes answer.
                case Keys.Delete:
                    // Remove selected item
                    string cmbName = comboDMXType.Text;
                    foreach (dmx_devicemap map in myParent.dmxDevices.GetDeviceMap()) {
                        if (map.DeviceType == cmbName) {
                            try {
                                DialogResult answer = MessageBox.Show(
                                        String.Format("You are about to delete the DMX Device {0}.  Are you sure?", cmbName),
                                        "DMX Device Delete", MessageBoxButtons.YesNo);

                                if (answer == System.Windows.Forms.DialogResult.Yes) {
                                    myParent.dmxDevices.GetDeviceMap().Remove(map);
                                    myParent.dmxDevices.SaveToDisk();
                                    comboDMXType.Items.Remove(cmbName);
                                    CreateListChannels();
                                    // Returning at once stops the loop from going on over the
                                    // collection it just changed; CreateListChannels has already
                                    // blanked every cell.
                                    return;
                                }
                            }
                            catch {
                            }
                        }
                    }
                    break;
            }
        }

        private void btnHelp_Click(object sender, EventArgs e) {
            // Opens the compiled help file from the program's start folder at a fixed topic id.
            string uri = "file://" + Application.StartupPath + @"\Show Director Control.chm";
            Help.ShowHelp(this, uri, HelpNavigator.TopicId, "18");
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.btnSave = new Button();
            this.btnDone = new Button();
            this.comboDMXType = new ComboBox();
            this.label1 = new Label();
            this.comboSDColumns = new ComboBox();
            this.listDMXDevices = new FileWatcherDemo.ListViewNoFlicker();
            this.Channel = new ColumnHeader();
            this.SDColumn = new ColumnHeader();
            this.btnHelp = new Button();
            this.SuspendLayout();
            // 
            // btnSave
            // 
            this.btnSave.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.btnSave.Location = new Point(97, 544);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new Size(90, 37);
            this.btnSave.TabIndex = 29;
            this.btnSave.Text = "Save";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new EventHandler(this.btnSave_Click);
            // 
            // btnDone
            // 
            this.btnDone.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.btnDone.Location = new Point(217, 544);
            this.btnDone.Name = "btnDone";
            this.btnDone.Size = new Size(90, 37);
            this.btnDone.TabIndex = 30;
            this.btnDone.Text = "Done";
            this.btnDone.UseVisualStyleBackColor = true;
            this.btnDone.Click += new EventHandler(this.btnDone_Click);
            // 
            // comboDMXType
            // 
            this.comboDMXType.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.comboDMXType.FormattingEnabled = true;
            this.comboDMXType.Location = new Point(12, 69);
            this.comboDMXType.Name = "comboDMXType";
            this.comboDMXType.Size = new Size(266, 28);
            this.comboDMXType.TabIndex = 31;
            this.comboDMXType.SelectedIndexChanged += new EventHandler(this.comboDMXType_SelectedIndexChanged);
            this.comboDMXType.KeyDown += new KeyEventHandler(this.comboDMXType_KeyDown);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new Size(345, 20);
            this.label1.TabIndex = 32;
            this.label1.Text = "Create a new DMX Type or Edit an existing one.";
            // 
            // comboSDColumns
            // 
            this.comboSDColumns.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboSDColumns.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.comboSDColumns.FormattingEnabled = true;
            this.comboSDColumns.Location = new Point(16, 32);
            this.comboSDColumns.Name = "comboSDColumns";
            this.comboSDColumns.Size = new Size(171, 28);
            this.comboSDColumns.TabIndex = 33;
            this.comboSDColumns.Visible = false;
            this.comboSDColumns.SelectedValueChanged += new EventHandler(this.comboSDColumns_SelectedValueChanged);
            this.comboSDColumns.KeyPress += new KeyPressEventHandler(this.comboSDColumns_KeyPress);
            this.comboSDColumns.Leave += new EventHandler(this.comboSDColumns_Leave);
            // 
            // listDMXDevices
            // 
            this.listDMXDevices.BackColor = Color.LightYellow;
            this.listDMXDevices.Columns.AddRange(new ColumnHeader[] {
                this.Channel,
                this.SDColumn});
            this.listDMXDevices.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.listDMXDevices.ForeColor = Color.Black;
            this.listDMXDevices.FullRowSelect = true;
            this.listDMXDevices.GridLines = true;
            this.listDMXDevices.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            this.listDMXDevices.HideSelection = false;
            this.listDMXDevices.Location = new Point(12, 103);
            this.listDMXDevices.MultiSelect = false;
            this.listDMXDevices.Name = "listDMXDevices";
            this.listDMXDevices.Size = new Size(391, 418);
            this.listDMXDevices.TabIndex = 28;
            this.listDMXDevices.UseCompatibleStateImageBehavior = false;
            this.listDMXDevices.View = View.Details;
            this.listDMXDevices.MouseUp += new MouseEventHandler(this.listDMXDevices_MouseUp);
            // 
            // Channel
            // 
            this.Channel.Text = "Channel";
            this.Channel.Width = 80;
            // 
            // SDColumn
            // 
            this.SDColumn.Text = "Show Director Column";
            this.SDColumn.Width = 300;
            // 
            // btnHelp
            // 
            this.btnHelp.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.btnHelp.BackgroundImage = global::BraleLio.Properties.Resources.gold_gradient;
            this.btnHelp.BackgroundImageLayout = ImageLayout.Stretch;
            this.btnHelp.Image = global::BraleLio.Properties.Resources.help;
            this.btnHelp.ImeMode = ImeMode.NoControl;
            this.btnHelp.Location = new Point(374, 4);
            this.btnHelp.Name = "btnHelp";
            this.btnHelp.Size = new Size(30, 33);
            this.btnHelp.TabIndex = 34;
            this.btnHelp.UseVisualStyleBackColor = true;
            this.btnHelp.Click += new EventHandler(this.btnHelp_Click);
            // 
            // dlgDMXDevices
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(416, 593);
            this.Controls.Add(this.btnHelp);
            this.Controls.Add(this.comboSDColumns);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.comboDMXType);
            this.Controls.Add(this.btnDone);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.listDMXDevices);
            this.Name = "dlgDMXDevices";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Create DMX Device";
            this.Load += new EventHandler(this.DMXDevices_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
