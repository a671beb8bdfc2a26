/*
 * Drives the main window in the test process. Each test resets shared ini keys through Defaults,
 * opens Form1 on a script with OpenForm, calls its private handlers by name and reads the controls
 * it finds by name. Modal handles calls that block on dialogs by checking the open forms from a
 * WinForms timer. Open, Arm and Fire are used in that order: a controller opened on the System
 * tab, then armed with the interlock held, then the play press. Dispose closes the window, ends
 * any helper processes a test started and restores the defaults, so each test in the UI collection
 * starts from the same settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using BraleLio;
using log4net;
using Xunit;
using static BraleLio.Tests.TestSupport;

namespace BraleLio.Tests
{
    /// <summary>
    /// The main window's jobs driven through Form1's own handlers, behind the licence check.
    /// tests/data/form1.tbi: cues 1-4 on the blank controller (SimpleDMX channels 41-44 to 11-14,
    /// positions L R L R, cue 1 under preset lock 1), cue 5 on PD1, and macro 1 (cues 6 and 7, the
    /// last rows) on DMX1 (channels 51-52 to 21-22, position M). Firing is read from the frame
    /// the FTDI stand-in keeps.
    /// </summary>
    [Collection("UI")]
    public class Form1Tests : IDisposable
    {
        static readonly ILog log = LogManager.GetLogger(typeof(Form1Tests));
        /// <summary>
        /// Resolved from the test assembly's folder, so the data folder has to sit beside the built
        /// tests.
        /// </summary>
        static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "form1.tbi");
        /// <summary>
        /// Every helper started through Start, so that Dispose can kill it and wait for it.
        /// </summary>
        readonly List<Process> processes = new List<Process>();
        /// <summary>
        /// Holds the window that was opened last. A second OpenForm replaces it, and Dispose closes
        /// only this one.
        /// </summary>
        Form1 form;

        public Form1Tests()
        {
            // xUnit builds a new instance for each test, so the defaults are written before each
            // test as well as after it, in case an earlier run left other values behind.
            Defaults();
        }

        public void Dispose()
        {
            // form is null when a test never opened the window.
            form?.Close();
            foreach (Process p in processes)
            {
                // A process may end on its own between the check and the kill.
                try { if (!p.HasExited) p.Kill(); } catch (SystemException) { }
                // The wait runs even when the kill threw, so no helper is still running when the
                // next test starts.
                p.WaitForExit();
            }
            Defaults();
        }

        /// <summary>
        /// Each call builds a new FDUtilities and loads the file, so the values it returns come
        /// from disk and not from an instance used earlier.
        /// </summary>
        static FDUtilities Ini()
        {
            FDUtilities utils = new FDUtilities(log);
            utils.LoadIniFile();
            return utils;
        }

        /// <summary>
        /// Sets the baseline that every test assumes: English with the first-run wizard off, no
        /// fire PIN, a 300 read timeout, a 500 ms list refresh, a 2000 ms heartbeat, manual
        /// playback, and sync pause, script autoload and sounds all off.
        /// </summary>
        static void Defaults()
        {
            FDUtilities utils = Ini();
            utils.IniUpdate(FDUtilities.IniKeys.Language, "English");
            utils.IniUpdate(FDUtilities.IniKeys.FirstTimeWiz, "False");
            utils.IniUpdate(FDUtilities.IniKeys.FirePIN, "");
            utils.IniUpdate(FDUtilities.IniKeys.ReadTimeout, "300");
            utils.IniUpdate(FDUtilities.IniKeys.ListRefreshRate, "500");
            utils.IniUpdate(FDUtilities.IniKeys.HeartbeatMS, "2000");
            utils.IniUpdate(FDUtilities.IniKeys.PlaybackMode, Form1.PLAYBACK_MODE.PLAYBACK_MANUAL.ToString());
            utils.IniUpdate(FDUtilities.IniKeys.PauseOnLooseSync, "False");
            utils.IniUpdate(FDUtilities.IniKeys.AutoLoadScript, "False");
            utils.IniUpdate(FDUtilities.IniKeys.PlaySounds, "False");
        }

        Form1 OpenForm(string tbi = null)
        {
            // A WindowsFormsSynchronizationContext is installed first, so work the window posts
            // back from other threads has a UI context on the test thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            form = new Form1(log) { tbiFilePath = tbi ?? Data };
            form.Show();
            // Pump with a condition that never holds is used here as a fixed 200 ms wait after
            // Show.
            Pump(() => false, 200);
            return form;
        }

        /// <summary>Names a controller of a type on the System tab and presses Open.</summary>
        IFieldController Open(FCTypes type, string name, string port = null)
        {
            Find<ComboBox>("comboFCTypes").SelectedValue = type;
            Call(form, "btnScanComports_Click", null, EventArgs.Empty);
            // Only serial controllers are given a port. OpenDMX calls pass none and keep whatever
            // the scan selected.
            if (port != null)
                Find<ComboBox>("cboComPorts").SelectedValue = port;
            Find<ComboBox>("comboFCNames").Text = name;
            // Any dialog that opening raises is simply closed, so a message box cannot block the
            // test. The assertion that follows is what shows whether the open succeeded.
            Modal(box => box.Close(), () => Call(form, "SystemOpenPort", null, EventArgs.Empty));
            // FC returns null for a controller that was closed, so the null check comes before
            // isComPortOpen.
            Assert.True(FC(name) != null && FC(name).isComPortOpen(), name + " did not open");
            return FC(name);
        }

        /// <summary>Arms the selected Fire Control controller and holds the interlock.</summary>
        void Arm()
        {
            // Defaults leaves the fire PIN empty, so arming here is expected to open no PIN
            // dialog. That is why this call needs no Modal, and the assertion shows whether it
            // armed.
            Call(form, "FireCtrlEnableFireClick", null, EventArgs.Empty);
            Assert.True(form.isARMED());
            Call(form, "ShowSetInterlock", true);
        }

        void Fire()
        {
            Call(form, "ShowPlayClick", null, EventArgs.Empty);
        }

        IFieldController FC(string name)
        {
            // The indexer throws for a name that was never added. Closing a controller leaves its
            // key in place with a null value, while deleting it removes the key, as the System tab
            // test checks.
            return Get<Dictionary<string, IFieldController>>(form, "FCNames")[name];
        }

        /// <summary>Runs a call that opens modal windows, handing each one to onDialog from a timer.</summary>
        void Modal(Action<Form> onDialog, Action run)
        {
            // The timer ticks only while the UI thread pumps messages, and a modal dialog's own
            // message loop does that, so onDialog runs while run() is still blocked. Disposing the
            // timer stops it once run returns.
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                timer.Tick += delegate
                {
                    // ToList takes a copy first, because onDialog may close a form and change
                    // Application.OpenForms while it is being walked. A dialog that stays open is
                    // handed over again on every later tick.
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Visible).ToList())
                        onDialog(f);
                };
                timer.Start();
                run();
            }
        }

        static void EnterPIN(Form dialog, string pin)
        {
            // Any other dialog the timer reports is left alone. GetPIN must hold exactly one text
            // box and exactly one button labelled OK, or Single throws.
            if (dialog is GetPIN)
            {
                dialog.Controls.OfType<TextBox>().Single().Text = pin;
                dialog.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
            }
        }

        /// <summary>
        /// The show player's WM_COPYDATA: play 0x0F, pause 0x10, stop 0x13, play from ms 0x16.
        /// </summary>
        void Player(int type, int ms = 0)
        {
            // The milliseconds sit above the low byte that holds the command. Play from 1950 ms
            // gives (1950 << 8) | 0x16 = 499200 + 22 = 499222. The int shift leaves 23 bits for
            // the time, so values up to 8388607 ms stay positive.
            COPYDATASTRUCT cds = new COPYDATASTRUCT { dwData = (IntPtr)((ms << 8) | type) };
            // The struct is copied into unmanaged memory because the message's lParam must point
            // to it. The memory is freed once WndProc returns, so the handler has to read it
            // during the call.
            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(cds));
            Marshal.StructureToPtr(cds, p, false);
            Call(form, "WndProc", Message.Create(form.Handle, 0x4a, IntPtr.Zero, p));
            Marshal.FreeHGlobal(p);
        }

        Process Start(string file, string args)
        {
            // Standard output is redirected so a test can read lines from the helper, such as the
            // panel's READY.
            Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true });
            processes.Add(p);
            return p;
        }

        T Find<T>(string name, Control parent = null) where T : Control
        {
            // Searches every level of controls under the window, or under a dialog passed in.
            // Single throws unless exactly one control has the name, and the cast throws if that
            // control is of another type.
            return (T)(parent ?? form).Controls.Find(name, true).Single();
        }

        [Fact]
        public void FirstRunOpensOnSettingsOfSixTabsAndResetsTheFirstTimeFlags()
        {
            FDUtilities utils = Ini();
            // The test starts with a blank language and both first-time flags off, and expects the
            // window to write the flags and language back.
            utils.IniUpdate(FDUtilities.IniKeys.Language, "");
            utils.IniUpdate(FDUtilities.IniKeys.FirstTimeSettings, "False");
            utils.IniUpdate(FDUtilities.IniKeys.FirstTimeLockouts, "False");
            OpenForm();

            TabControl tabs = Find<TabControl>("gradientTab1");
            Assert.Equal(new[] { "Settings", "System", "Fire Control", "Show", "Macros", "Lockouts" }, tabs.TabPages.Cast<TabPage>().Select(t => t.Text));
            Assert.Same(Find<TabPage>("tabSetting"), tabs.SelectedTab);
            // A fresh instance reads what the window wrote to disk, rather than the values the
            // earlier utils holds.
            utils = Ini();
            Assert.Equal("English", utils.IniGetValue(FDUtilities.IniKeys.Language));
            Assert.Equal("True", utils.IniGetValue(FDUtilities.IniKeys.FirstTimeSettings));
            Assert.Equal("True", utils.IniGetValue(FDUtilities.IniKeys.FirstTimeLockouts));
            // Single also checks that only one wizard opened. The wizard is closed here so it does
            // not outlast the test.
            Form_FirstTimeWiz wiz = Application.OpenForms.OfType<Form_FirstTimeWiz>().Single();
            Assert.Equal(0, wiz.TabNumber);
            wiz.Close();
        }

        [Fact]
        public void ScriptFillsShowMacrosAndLockoutsAndReloadsAfterAChange()
        {
            // The test edits a copy in the temp folder, so it can change and delete the file
            // without touching the shared form1.tbi.
            string tbi = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".tbi");
            File.Copy(Data, tbi);
            OpenForm(tbi);

            ListView show = Find<ListView>("listViewScript");
            Assert.Equal(7, show.Items.Count);
            // Columns are found by their header text, so these checks do not depend on column
            // order.
            Assert.Equal("Right comet", show.Items[1].SubItems[show.Columns["EVENT DESCRIPTION"].Index].Text);
            // The X under Front marks cue 1, the cue under preset lock 1, whose button is labelled
            // Front below.
            Assert.Equal("X", show.Items[0].SubItems[show.Columns["Front"].Index].Text);
            ListViewItem macro = Find<ListView>("listMacros").Items.Cast<ListViewItem>().Single();
            Assert.Equal(new[] { "1", "Finale" }, new[] { macro.Text, macro.SubItems[1].Text });
            Assert.Equal(new[] { "C", "L", "M", "R" }, Find<CheckedListBox>("listboxPOSLocks").Items.Cast<string>());
            Assert.Contains("43", Find<CheckedListBox>("listboxMODLocks").Items.Cast<string>());
            Assert.Equal(new[] { "Front", "Back" }, new[] { Find<Button>("btnLock1").Text, Find<Button>("btnLock2").Text });

            // Autoload is off: a change on disk is only flagged, and Reload takes it in.
            List<string> lines = File.ReadAllLines(tbi).ToList();
            // Index 4 is copied with a new description and inserted at index 8, so the file gains
            // one row. After the reload the list goes from seven items to eight, with the copy as
            // the last one.
            lines.Insert(8, lines[4].Replace("Right mine", "Encore"));
            File.WriteAllLines(tbi, lines);
            // Up to 10 s is allowed for the change on disk to be noticed and shown as CHANGE!.
            Assert.True(Pump(() => Find<Label>("labelStatus2").Text == "CHANGE!", 10000));
            Call(form, "btnReloadScript_Click", null, EventArgs.Empty);
            Assert.Equal(8, show.Items.Count);
            Assert.Equal("Encore", show.Items[7].SubItems[show.Columns["EVENT DESCRIPTION"].Index].Text);

            // A column the program does not know is passed over.
            string notes = tbi + ".notes.tbi";
            File.WriteAllLines(notes, File.ReadAllLines(Data).Select((l, n) => n < 8 ? l + "\tNOTES" : l));
            form.SetScriptFilePath(notes);
            Assert.Equal("00:00:01.000", show.Items[0].SubItems[show.Columns["FIRE TIME"].Index].Text);
            Assert.Equal("Finale", Find<ListView>("listMacros").Items[0].SubItems[1].Text);
            File.Delete(notes);

            // A path that does not load shows the failure and keeps none of the old script's locks.
            form.SetScriptFilePath(tbi + ".missing");
            Assert.Equal("Trouble loading script", Find<Label>("labelStatus2").Text);
            Assert.Empty(Find<CheckedListBox>("listboxMODLocks").Items);
            File.Delete(tbi);
        }

        [Fact]
        public void SettingsChangedOnTheTabAreKeptAndUsedByTheNextWindow()
        {
            OpenForm();
            Find<TextBox>("textRefreshRate").Text = "50";
            // A rate of 50 still gives a 100 ms timer, so the refresh interval never drops below
            // 100 ms.
            Assert.Equal(100, Get<System.Windows.Forms.Timer>(form, "scriptRefresh").Interval);
            Find<TextBox>("textRefreshRate").Text = "250";
            Find<TextBox>("textHeartbeatMS").Text = "1500";
            Find<TextBox>("textFirePIN").Text = "2468";
            Find<RadioButton>("radioPlaybackAuto").Checked = true;
            Find<CheckBox>("checkPauseIfLooseSync").Checked = true;
            Find<CheckBox>("chkPlaySounds").Checked = true;
            // The values reach the next window only through the ini, because the second OpenForm
            // builds a new Form1.
            form.Close();

            OpenForm();
            Assert.Equal(new[] { "250", "1500", "2468" }, new[] { "textRefreshRate", "textHeartbeatMS", "textFirePIN" }.Select(n => Find<TextBox>(n).Text));
            Assert.Equal(250, Get<System.Windows.Forms.Timer>(form, "scriptRefresh").Interval);
            Assert.Equal(1500, Get<System.Windows.Forms.Timer>(form, "sdHeartbeat").Interval);
            Assert.True(Find<RadioButton>("radioPlaybackAuto").Checked);
            // Choosing Auto is also shown in the firing mode box, as Auto Fire.
            Assert.Equal("Auto Fire", Find<TextBox>("textFiringMode").Text);
            Assert.True(Find<CheckBox>("checkPauseIfLooseSync").Checked && Find<CheckBox>("chkPlaySounds").Checked);
            Assert.False(Find<CheckBox>("checkAutoLoadScript").Checked);

            // A refresh rate of 0 and a heartbeat that is no number, kept raw, start with 100 and 2000 ms.
            Find<TextBox>("textRefreshRate").Text = "0";
            Find<TextBox>("textHeartbeatMS").Text = "abc";
            form.Close();
            // failed records whether opening with the bad values raised any dialog. Modal closes
            // such a dialog so the open still finishes.
            bool failed = false;
            Modal(box => { failed = true; box.Close(); }, () => OpenForm());
            Assert.False(failed);
            Assert.Equal(100, Get<System.Windows.Forms.Timer>(form, "scriptRefresh").Interval);
            Assert.Equal(2000, Get<System.Windows.Forms.Timer>(form, "sdHeartbeat").Interval);
        }

        [Fact]
        public void SystemTabOpensTwoControllersClosesTheNamedOneAndDeletesIt()
        {
            // socat links each of these paths to one end of a pty pair. The window opens
            // ProgramEnd as its serial port, and the panel program talks on PanelEnd.
            const string ProgramEnd = "/dev/ttyUSB80", PanelEnd = "/tmp/braleliotest-form1-panel";
            // Old links are removed before socat runs, so the SpinUntil below can only succeed on
            // links made in this run.
            foreach (string f in new[] { ProgramEnd, PanelEnd, "/dev/ttyUSB81", "/tmp/braleliotest-form1-spare" })
                File.Delete(f);
            Start("socat", "pty,link=" + PanelEnd + ",raw,echo=0 pty,link=" + ProgramEnd + ",raw,echo=0");
            // A second pair adds /dev/ttyUSB81 to the ports a scan can list.
            Start("socat", "pty,link=/tmp/braleliotest-form1-spare,raw,echo=0 pty,link=/dev/ttyUSB81,raw,echo=0");
            Assert.True(SpinWait.SpinUntil(() => File.Exists(ProgramEnd) && File.Exists("/dev/ttyUSB81"), 5000), "socat made no ptys");
            // The panel is given its end of the first pair and the argument 5:3. Reading its READY
            // line first means the panel is running before the window opens the other end.
            Process panel = Start("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PyroDigitalPanel.exe") + " " + PanelEnd + " 5:3");
            Assert.Equal("READY", panel.StandardOutput.ReadLine());
            OpenForm();
            TreeView tree = Find<TreeView>("systemFCView");

            IFieldController dmx = Open(FCTypes.OpenDMX, "DMX1");
            TreeNode node = tree.Nodes.Cast<TreeNode>().Single(n => n.Text == "DMX1");
            Assert.Equal("2111 : OpenDMX USB", node.Nodes[0].Text);
            Find<ComboBox>("comboFCTypes").SelectedValue = FCTypes.PyroDigital;
            // Stop bits are chosen before opening, and the open PDComms port is then checked for
            // OnePointFive, which shows the combo's text was carried into the port settings.
            Find<ComboBox>("cboStopBits").Text = "1.5";
            IFieldController pd = Open(FCTypes.PyroDigital, "PD1", ProgramEnd);
            Assert.Equal(System.IO.Ports.StopBits.OnePointFive, Get<PDComms>(pd, "comPort").ComPort.StopBits);

            // The port picked last is selected again by a rescan.
            ComboBox ports = Find<ComboBox>("cboComPorts");
            ports.SelectedIndex = ports.Items.Count - 1;
            object saved = ports.SelectedValue;
            Call(form, "btnScanComports_Click", null, EventArgs.Empty);
            // An index above 0 shows the rescan did not fall back to the first entry.
            Assert.True(ports.SelectedIndex > 0);
            Assert.Equal(saved, ports.SelectedValue);

            // Open/close on DMX1 closes DMX1, though PD1 was opened last.
            Find<ComboBox>("comboFCNames").Text = "DMX1";
            // With DMX1 already open, the same handler closes it. Its node loses its children, and
            // PD1 is left untouched.
            Call(form, "SystemOpenPort", null, EventArgs.Empty);
            Assert.Null(FC("DMX1"));
            Assert.Empty(node.Nodes);
            Assert.Same(pd, FC("PD1"));
            Assert.True(pd.isComPortOpen());
            // Reopening builds a new controller object instead of reusing the closed one.
            Assert.NotSame(dmx, Open(FCTypes.OpenDMX, "DMX1"));

            // Deleting the Fire Control tab's controller leaves no selection there that a serial setting would look up.
            TreeView fireTree = Find<TreeView>("viewCtrlModPin");
            // The handler selects DMX1 in the Fire Control tree, which makes it
            // SelectedFireControlFC before it is deleted on the System tab.
            Call(form, "viewCtrlModPin_AfterSelect", fireTree, new TreeViewEventArgs(fireTree.Nodes.Cast<TreeNode>().Single(n => n.Text == "DMX1")));
            Assert.Equal("DMX1", form.SelectedFireControlFC.GetName());
            tree.SelectedNode = node;
            Call(form, "systemFCView_KeyDown", tree, new KeyEventArgs(Keys.Delete));
            Assert.DoesNotContain(tree.Nodes.Cast<TreeNode>(), n => n.Text == "DMX1");
            Assert.False(Get<Dictionary<string, IFieldController>>(form, "FCNames").ContainsKey("DMX1"));
            Assert.False(Find<Button>("btnEnableFire").Enabled);
            ComboBox baud = Find<ComboBox>("cboBaudRate");
            // Changing the baud rate after the delete, and pressing Delete with no node selected,
            // must both return without throwing. The test has no other check after this point.
            baud.SelectedIndex = (baud.SelectedIndex + 1) % baud.Items.Count;
            tree.SelectedNode = null;
            Call(form, "systemFCView_KeyDown", tree, new KeyEventArgs(Keys.Delete));
        }

        [Fact]
        public void DMXDevicesCellEditorOpensWithTheClickedCell()
        {
            OpenForm();
            using (dlgDMXDevices dlg = new dlgDMXDevices(form))
            {
                dlg.Show();
                Pump(() => false, 100);
                ListView channels = Find<ListView>("listDMXDevices", dlg);
                // The cell text is set by hand, so the editor's combo can be compared against a
                // known value.
                channels.Items[2].SubItems[1].Text = "CUSTOM2";
                Rectangle cell = channels.Items[2].SubItems[1].Bounds;
                // The click lands 2 px inside the bounds of row 2, column 1, so the editor opens
                // on that cell.
                Call(dlg, "listDMXDevices_MouseUp", channels, new MouseEventArgs(MouseButtons.Left, 1, cell.X + 2, cell.Y + 2, 0));
                Assert.Equal("CUSTOM2", Find<ComboBox>("comboSDColumns", dlg).Text);
                dlg.Close();
            }
        }

        [Fact]
        public void CompareMarksTheScriptPinsAndArmingAsksTheFirePIN()
        {
            OpenForm();
            Open(FCTypes.OpenDMX, "DMX1");
            // rows stays null until the first CompareToScript dialog is seen. Setting it to an
            // empty array before the scan stops later timer ticks from handling the same dialog a
            // second time.
            ListViewItem[] rows = null;
            Modal(dialog =>
            {
                if (dialog is CompareToScript && rows == null)
                {
                    rows = new ListViewItem[0];
                    Call(dialog, "btnScan_Click", null, EventArgs.Empty);
                    rows = Find<ListView>("listScanResults", dialog).Items.Cast<ListViewItem>().ToArray();
                    dialog.Close();
                }
            }, () => Call(form, "FireCtrlCompareToScriptClick", null, EventArgs.Empty));
            // Only DMX1's script channels, 51 and 52, are listed.
            Assert.Equal(new[] { "51", "52" }, rows.Select(r => r.Text));
            // Row 51 shows X at offset 1 + 21 and a blank at 1 + 22, so its mark falls only on pin
            // 21, the channel the script maps 51 to.
            Assert.Equal("X", rows[0].SubItems[1].Text.Substring(1 + 21, 1));
            Assert.Equal(" ", rows[0].SubItems[1].Text.Substring(1 + 22, 1));

            Find<TextBox>("textFirePIN").Text = "2468";
            // A wrong PIN leaves the window disarmed and the right PIN arms it. The third press
            // has no Modal, so disarming must not ask for the PIN.
            Modal(dialog => EnterPIN(dialog, "1111"), () => Call(form, "FireCtrlEnableFireClick", null, EventArgs.Empty));
            Assert.False(form.isARMED());
            Modal(dialog => EnterPIN(dialog, "2468"), () => Call(form, "FireCtrlEnableFireClick", null, EventArgs.Empty));
            Assert.True(form.isARMED());
            Call(form, "FireCtrlEnableFireClick", null, EventArgs.Empty);
            Assert.False(form.isARMED());

            // Armed, then the port closes: Disarm still disarms.
            Modal(dialog => EnterPIN(dialog, "2468"), () => Call(form, "FireCtrlEnableFireClick", null, EventArgs.Empty));
            FC("DMX1").CloseComPort();
            Call(form, "FireCtrlEnableFireClick", null, EventArgs.Empty);
            Assert.False(form.isARMED());
        }

        [Fact]
        public void ManualFireFiresABlankControlCueAndDoubleClickJumpsToItsFireTime()
        {
            OpenForm();
            // <blank> is the controller that takes the script's cues with no controller name, cues
            // 1 to 4.
            Open(FCTypes.OpenDMX, "<blank>");
            Arm();

            Fire();
            Assert.True(Pump(() => FrameHas(41, 11), 2000));
            ListView show = Find<ListView>("listViewScript");
            // Row 2 is cue 3. Double-clicking it moves the clock to its fire time, so the next
            // press fires cue 3 rather than cue 2.
            show.Items[2].Focused = true;
            Call(form, "ShowScriptDoubleClick", show, EventArgs.Empty);
            Fire();
            Assert.True(Pump(() => FrameHas(41, 11, 0, 13), 2000));
        }

        [Fact]
        public void AutoFireCountsPastLockedCuesAndIsReadyToPlayAgainAtTheEnd()
        {
            OpenForm();
            Find<RadioButton>("radioPlaybackAuto").Checked = true;
            Open(FCTypes.OpenDMX, "<blank>");
            Arm();
            CheckedListBox positions = Find<CheckedListBox>("listboxPOSLocks");
            positions.SetItemChecked(positions.Items.IndexOf("L"), true);      // cues 1 and 3
            Pump(() => false, 700);                                            // the list refresh marks the rows

            Fire();
            // The range 1001 to 2000 allows for up to a second of clock time having passed since
            // Play.
            Assert.InRange((long)Call(Get<object>(form, "clock"), "CountDownToNext"), 1001, 2000);     // to cue 2 at 2000 ms
            Pump(() => false, 300);
            // Stop must also disarm. Otherwise the enable press inside Arm would disarm, and its
            // assertion would fail.
            Call(form, "ShowStopClick", null, EventArgs.Empty);
            Assert.Equal(2000L, (long)Call(Get<object>(form, "clock"), "CountDownToNext"));         // the clock is back at 0
            Arm();
            Fire();
            // Up to 8 s is allowed for the whole script to play out. At the end Play is enabled
            // again and Pause is not.
            Assert.True(Pump(() => Find<Button>("btnPlay").Enabled, 8000));
            Assert.False(Find<Button>("btnPause").Enabled);
            Assert.True(FrameHas(41, 0, 12, 0, 14));

            // The test controller's clock stands still while it is paused.
            IFieldController test = (IFieldController)Activator.CreateInstance(typeof(Form1).Assembly.GetType("BraleLio.BGWTestFieldController"), form, log);
            test.PlayScript();
            test.PauseScript();
            long paused = test.GetClockMS();
            Pump(() => false, 300);
            Assert.Equal(paused, test.GetClockMS());
            test.CloseWorkThread();
            Pump(() => !Get<System.ComponentModel.BackgroundWorker>(test, "bgWorkerThread").IsBusy, 5000);   // its worker ends while the window is open
        }

        [Fact]
        public void SyncModeFollowsThePlayerAndPausesWhenItsHeartbeatStops()
        {
            // A 300 ms heartbeat means silence from the player is noticed quickly. It is written
            // before OpenForm so the new window reads it.
            Ini().IniUpdate(FDUtilities.IniKeys.HeartbeatMS, "300");
            OpenForm();
            Find<RadioButton>("radioPlaybackSync").Checked = true;
            Find<CheckBox>("checkPauseIfLooseSync").Checked = true;
            Open(FCTypes.OpenDMX, "<blank>");
            Arm();
            Label status = Find<Label>("labelStatus1");

            // Play from 1950 ms starts firing at once, and cue 2 fires at 2000 ms. No further
            // player messages follow, so the heartbeat lapses and the pause-on-loose-sync setting
            // pauses playback.
            Player(0x16, 1950);
            Assert.Equal("Armed:Firing", status.Text);
            Assert.True(Pump(() => FrameHas(42, 12), 2000));
            Assert.True(Pump(() => status.Text == "Armed:Pause", 2000));
            Assert.InRange((long)Call(Get<object>(form, "clock"), "CountDownToNext"), 1, 999);     // to cue 3 at 3000 ms
            Player(0x0F);
            Assert.Equal("Armed:Firing", status.Text);
            Player(0x10);
            Assert.Equal("Armed:Pause", status.Text);
            Player(0x13);
            Assert.Equal("Armed:Ready", status.Text);
        }

        [Fact]
        public void MacroPlaysTheScriptsLastRowAndItsLockedRowsStayPink()
        {
            OpenForm();
            Open(FCTypes.OpenDMX, "DMX1");
            Arm();
            Find<TabControl>("gradientTab1").SelectedIndex = 4;     // Macros
            Find<ListView>("listMacros").Items[0].Selected = true;
            Pump(() => false, 100);
            ListView cues = Find<ListView>("listViewMacro");
            Assert.Equal(2, cues.Items.Count);

            // PlayMacro starts the macro, and DoMacroWork is then called once directly to run a
            // step.
            Call(form, "PlayMacro");
            form.DoMacroWork(null, EventArgs.Empty);        // both cues are due at the start
            CheckedListBox positions = Find<CheckedListBox>("listboxPOSLocks");
            // M is locked only after the step, when both cues have already been sent, so the lock
            // only colours the rows pink.
            positions.SetItemChecked(positions.Items.IndexOf("M"), true);
            Assert.True(Pump(() => FrameHas(51, 21, 22), 2000));
            Pump(() => false, 1200);                        // the list refresh takes in the fired cues
            Assert.All(cues.Items.Cast<ListViewItem>(), i => Assert.Equal(Color.LightPink, i.BackColor));
        }

        [Fact]
        public void LockedPositionsAndModulesDoNotFire()
        {
            OpenForm();
            Open(FCTypes.OpenDMX, "<blank>");
            Arm();
            CheckedListBox positions = Find<CheckedListBox>("listboxPOSLocks");
            CheckedListBox modules = Find<CheckedListBox>("listboxMODLocks");

            positions.SetItemChecked(positions.Items.IndexOf("L"), true);      // cues 1 and 3
            // The four presses cover the four cues of the blank controller. Cue 1 is caught by the
            // L lock and cue 3 by module 43, leaving only cues 2 and 4 to fire.
            Fire();
            Fire();
            positions.SetItemChecked(positions.Items.IndexOf("L"), false);
            // The window is switched to module lock mode before module 43 is checked.
            Find<RadioButton>("radioModuleLock").Checked = true;
            modules.SetItemChecked(modules.Items.IndexOf("43"), true);         // cue 3
            Fire();
            Fire();

            Assert.True(Pump(() => FrameHas(41, 0, 12, 0, 14), 2000));
            // Row 2 is cue 3. A locked row is shown in light pink.
            Assert.Equal(Color.LightPink, Find<ListView>("listViewScript").Items[2].BackColor);

            // Cue 3 stays locked by module 43 when its position lock comes off.
            positions.SetItemChecked(positions.Items.IndexOf("L"), true);
            positions.SetItemChecked(positions.Items.IndexOf("L"), false);
            Assert.Equal(Color.LightPink, Find<ListView>("listViewScript").Items[2].BackColor);

            // A FireTEK controller's lockouts clear before any script reached it.
            FTEKFieldController ftek = new FTEKFieldController(form, log);
            ftek.ClearLockouts();
            // The worker thread built with the controller is closed so it does not outlive the
            // test.
            ftek.CloseWorkThread();
        }
    }
}
