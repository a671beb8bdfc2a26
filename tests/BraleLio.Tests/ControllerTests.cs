using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BraleLio;
using log4net;
using Xunit;
using static BraleLio.Tests.TestSupport;

namespace BraleLio.Tests
{
    /// <summary>
    /// Controllers opened on the System tab as Form1 opens them, then driven through their
    /// IFieldController calls: PyroDigital against the panel stand-in on a socat pty, OpenDMX
    /// against the FTDI stand-in.
    /// </summary>
    [Collection("UI")]
    public class ControllerTests : IDisposable
    {
        static readonly ILog log = LogManager.GetLogger(typeof(ControllerTests));
        const string PanelEnd = "/tmp/braleliotest-panel";
        const string ProgramEnd = "/dev/ttyUSB90";

        readonly List<Process> processes = new List<Process>();
        readonly BlockingCollection<string> panelOutput = new BlockingCollection<string>();
        Form1 form;

        public void Dispose()
        {
            if (form != null)
                form.Close();
            foreach (Process p in processes)
            {
                // A process may end on its own between the check and the kill.
                try { if (!p.HasExited) p.Kill(); } catch (SystemException) { }
                // Waits until the killed process is gone before its pty link is deleted, so the
                // next test can start a new socat on the same paths.
                p.WaitForExit();
            }
            // File.Delete does nothing when the file is missing, so this is harmless for tests
            // that started no panel.
            File.Delete(PanelEnd);
            File.Delete(ProgramEnd);
        }

        Form1 OpenForm(string tbi)
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            FDUtilities utils = new FDUtilities(log);
            // English is needed for label checks such as "Fired Cue 1"; the 300 read timeout
            // matches the 300 ms per silent module that the play-during-scan test counts on.
            utils.IniUpdate(FDUtilities.IniKeys.Language, "English");
            utils.IniUpdate(FDUtilities.IniKeys.FirstTimeWiz, "False");
            utils.IniUpdate(FDUtilities.IniKeys.FirePIN, "");
            utils.IniUpdate(FDUtilities.IniKeys.ReadTimeout, "300");
            form = new Form1(log);
            form.tbiFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", tbi);
            form.Show();
            // The condition is never true, so this runs for the whole limit and lets the newly
            // shown form settle.
            Pump(() => false, 200);
            return form;
        }

        /// <summary>
        /// Picks the type, the port (the first listed when port is null) and the name on the System
        /// tab and presses Open, which also downloads the controller's part of the script; with
        /// opens false the open must fail and leave no controller.
        /// </summary>
        IFieldController OpenController(FCTypes type, string name, string port, bool opens = true)
        {
            ((ComboBox)Control(form, "comboFCTypes")).SelectedValue = type;
            // Fills cboComPorts first, so the port chosen next, or the first one listed when port
            // is null, is one the form knows.
            Call(form, "btnScanComports_Click", null, EventArgs.Empty);
            if (port != null)
                ((ComboBox)Control(form, "cboComPorts")).SelectedValue = port;
            ((ComboBox)Control(form, "comboFCNames")).Text = name;
            // A failed open shows a message box: close it so the test fails instead of waiting.
            CloseBoxes(() => Call(form, "SystemOpenPort", null, EventArgs.Empty));
            // The dictionary indexer throws for a name that is not present, so with opens false a
            // failed open must leave the name mapped to null; otherwise the test ends in an
            // exception instead of the assertion.
            IFieldController fc = ((Dictionary<string, IFieldController>)typeof(Form1).GetField("FCNames", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form))[name];
            Assert.True(opens ? fc != null && fc.isComPortOpen() : fc == null, name + (opens ? " did not open" : " was kept"));
            return fc;
        }

        /// <summary>Runs a call, closing from a timer every window it opens but keep.</summary>
        void CloseBoxes(Action run, Form keep = null)
        {
            // A Forms timer ticks on this thread, so it can still fire while run sits inside the
            // message loop of a modal box.
            using (System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 500 })
            {
                // ToList takes a copy first, because closing forms changes Application.OpenForms
                // while it is being enumerated.
                closer.Tick += (s, e) => { foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form && f != keep).ToList()) box.Close(); };
                closer.Start();
                run();
            }
        }

        /// <summary>
        /// Runs the panel stand-in on one end of a socat pty pair; ProgramEnd is the other end.
        /// </summary>
        void StartPanel(params string[] modules)
        {
            File.Delete(PanelEnd);
            File.Delete(ProgramEnd);
            // Both ends are raw with echo off, so bytes pass unchanged and the panel never reads
            // its own answers back.
            Start("socat", "pty,link=" + PanelEnd + ",raw,echo=0 pty,link=" + ProgramEnd + ",raw,echo=0");
            Assert.True(SpinWait.SpinUntil(() => File.Exists(PanelEnd) && File.Exists(ProgramEnd), 5000), "socat made no ptys");
            Process panel = Start("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PyroDigitalPanel.exe") + " " + PanelEnd + " " + string.Join(" ", modules));
            panel.OutputDataReceived += (s, e) => { if (e.Data != null) panelOutput.Add(e.Data); };
            panel.BeginOutputReadLine();
            // The panel prints READY only after its port is open, so the controller cannot open
            // and write before anyone is listening.
            Assert.Equal("READY", NextPanelLine());
        }

        Process Start(string file, string args)
        {
            Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true });
            processes.Add(p);
            return p;
        }

        string NextPanelLine()
        {
            string line = null;
            // Returns null when no line arrives within 5000, so the caller's Assert.Equal fails on
            // null instead of hanging.
            Pump(() => panelOutput.TryTake(out line), 5000);
            return line;
        }

        [Fact]
        public void PyroDigitalScanShowsLoadedPinsAndComparesToScript()
        {
            // Pins 0, 3 and 15 give bits 0x8009; the panel answers with the complement, low byte
            // 0xF6 then high byte 0x7F, whose clear bits give the string checked below. Module 6
            // is not given, so it stays silent and is missing from Modules, while 9 answers 0xFF
            // 0xFF: found, but with every pin empty.
            StartPanel("5:0,3,15", "9:");
            OpenForm("pyrodigital.tbi");
            IFieldController fc = OpenController(FCTypes.PyroDigital, "PD1", ProgramEnd);

            fc.ScanModules(new List<int> { 5, 6, 9 });
            ScanCompare sc = null;
            Assert.True(Pump(() => (sc = fc.ScanModulesComplete()) != null, 10000));

            Assert.Equal(new[] { 5, 9 }, sc.Modules.Keys);
            Assert.Equal("1001000000000001", string.Concat(sc.Modules[5].listPins.Select(p => p.pinStatus == PinStatus.ScanPinStatus.PinLoaded ? "1" : "0")));
            Assert.DoesNotContain(sc.Modules[9].listPins, p => p.pinStatus == PinStatus.ScanPinStatus.PinLoaded);

            fc.ScriptCompare();
            Assert.True(Pump(() => (sc = fc.ScriptCompareComplete()) != null, 5000));
            // Per the cue comments in the next test, the script holds module 5 pins 3 and 15 and
            // module 9 pin 1, so 5:3 matches and 5:0 is loaded but unscripted; 9:1 is scripted but
            // empty, and 9:2 is neither.
            Assert.Equal(PinStatus.ScanCompareStatus.LoadedPinMatchesScript, sc.Modules[5].listPins[3].compareStatus);
            Assert.Equal(PinStatus.ScanCompareStatus.LoadedPinNotInScript, sc.Modules[5].listPins[0].compareStatus);
            Assert.Equal(PinStatus.ScanCompareStatus.EmptyPinMatchesScript, sc.Modules[9].listPins[1].compareStatus);
            Assert.Equal(PinStatus.ScanCompareStatus.EmptyPinNotInScript, sc.Modules[9].listPins[2].compareStatus);
        }

        [Fact]
        public void PyroDigitalFiresCuesPinsAndRefiresButNotLockedLines()
        {
            StartPanel("5:3,15", "9:1");
            OpenForm("pyrodigital.tbi");
            IFieldController fc = OpenController(FCTypes.PyroDigital, "PD1", ProgramEnd);

            fc.FireCueAndAdvance();         // cue 1: module 5 pin 3
            // Module 5 gives 0x80|5 = 0x85 and pin 3 gives 0x10|3 = 0x13.
            Assert.Equal("FIRE 85 13", NextPanelLine());
            fc.SetFirePin(9, 1);
            Assert.Equal("FIRE 89 11", NextPanelLine());
            fc.RefireCue();                 // the cue just fired
            // The panel prints every fire packet even though pin 3 is now empty, so the refire
            // shows here as the same line again.
            Assert.Equal("FIRE 85 13", NextPanelLine());

            fc.SetLockout(1, true);         // cue 2: module 5 pin 15
            fc.FireCueAndAdvance();
            Assert.Equal("Fired Cue 1", Control(form, "labelStatus3").Text);
            fc.FireCueAndAdvance();         // cue 3, the last: module 9 pin 1
            // Had the locked cue 2 been sent, this line would read "FIRE 85 1F" (pin 15 = 0x1F);
            // the unchanged label above also shows that cue 2 was not reported as fired.
            Assert.Equal("FIRE 89 11", NextPanelLine());
            fc.FireCueAndAdvance();         // past the end: nothing
            fc.SetFirePin(5, 0);
            // The next line is the SetFirePin packet, which proves the call past the end sent
            // nothing.
            Assert.Equal("FIRE 85 10", NextPanelLine());
        }

        [Fact]
        public void PyroDigitalPlayAskedDuringAScanPlaysWhenTheScanEnds()
        {
            StartPanel("5:3");
            OpenForm("pyrodigital.tbi");
            IFieldController fc = OpenController(FCTypes.PyroDigital, "PD1", ProgramEnd);

            // With a read timeout of 300, the four silent modules keep the scan busy for about
            // 1200 ms, so PlayScript, called after 100, arrives during the scan.
            fc.ScanModules(new List<int> { 1, 2, 3, 4 });      // silent modules, 300 ms each
            Pump(() => false, 100);
            fc.PlayScript();
            // The 5000 limit in NextPanelLine covers the rest of the scan plus the cue's 1000 ms.
            Assert.Equal("FIRE 85 13", NextPanelLine());        // cue 1 at 1000 ms
            Assert.True(Pump(() => Control(form, "labelStatus3").Text == "Fired Cue 1", 2000));
        }

        [Fact]
        public void PyroDigitalWithStopBitsThePortRefusesIsNotKeptAndOpensWithOne()
        {
            StartPanel("5:3");
            OpenForm("pyrodigital.tbi");
            ((ComboBox)Control(form, "comboFCTypes")).SelectedValue = FCTypes.PyroDigital;
            ((ComboBox)Control(form, "cboStopBits")).Text = "0";
            // The failed open with a stop-bits value the port refuses must leave nothing behind,
            // or the second open of the same name below could not succeed.
            OpenController(FCTypes.PyroDigital, "PD1", ProgramEnd, false);
            ((ComboBox)Control(form, "cboStopBits")).Text = "1";
            OpenController(FCTypes.PyroDigital, "PD1", ProgramEnd);
        }

        [Fact]
        public void OpenDMXCueSetsDeviceChannelsUntilItsDurationEnds()
        {
            OpenForm("opendmx.tbi");
            IFieldController fc = OpenController(FCTypes.OpenDMX, "DMX1", null);

            fc.FireCueAndAdvance();         // CRGBLight at 10: level 255, colour FF8000, 500 ms
            // From channel 10: level 255, then colour FF8000 split into 255, 128 and 0.
            Assert.True(Pump(() => FrameHas(10, 255, 255, 128, 0), 2000));
            // Once the 500 ms duration ends, only the level drops to 0; the colour channels keep
            // their values.
            Assert.True(Pump(() => FrameHas(10, 0, 255, 128, 0), 3000));
            fc.FireCueAndAdvance();         // cue 2: Par3, a custom type
            fc.FireCueAndAdvance();         // cue 3: CRGBLight at 10, level 200, no colour, no duration
            // Cue 3 sets no colour, so 255, 128 and 0 are still there from cue 1.
            Assert.True(Pump(() => FrameHas(10, 200, 255, 128, 0), 2000));
        }

        [Fact]
        public void DMXDevicesDialogSavesATypeOverAnUnreadableDevicesFile()
        {
            string devices = Path.Combine(new FDUtilities(log).AppDataPath, "dmx_devices.dmxd");
            File.WriteAllText(devices, "<not a device list");
            try
            {
                CloseBoxes(() => OpenForm("opendmx.tbi"));     // the load failure is shown
                using (dlgDMXDevices dlg = new dlgDMXDevices(form))
                {
                    // The dialog is passed as keep, so the timer closes any box it opens but not
                    // the dialog itself.
                    CloseBoxes(() => { dlg.Show(); Pump(() => false, 100); }, dlg);
                    ((ComboBox)Control(dlg, "comboDMXType")).Text = "Par3";
                    Call(dlg, "btnSave_Click", null, EventArgs.Empty);
                    dlg.Close();
                }
                // Single requires the saved file to hold exactly the one Par3 entry, with nothing
                // kept from the unreadable contents.
                Assert.Equal("Par3", FDUtilities.ReadFromXmlFile<List<dmx_devicemap>>(devices).Single().DeviceType);
            }
            finally
            {
                // Removed even when an assertion fails, so later tests do not load the leftover
                // device list.
                File.Delete(devices);
            }
        }

        [Fact]
        public void OpenDMXCustomDeviceFromTheDialogSetsItsChannels()
        {
            OpenForm("opendmx.tbi");
            IFieldController fc = OpenController(FCTypes.OpenDMX, "DMX1", null);
            using (dlgDMXDevices dlg = new dlgDMXDevices(form))
            {
                dlg.Show();
                Pump(() => false, 100);
                ((ComboBox)Control(dlg, "comboDMXType")).Text = "Par3";
                ListView channels = (ListView)Control(dlg, "listDMXDevices");
                // Rows 1 to 3 of the Par3 channel list get the functions that the cue below
                // expects on channels 21 to 23.
                channels.Items[1].SubItems[1].Text = "PIN";
                channels.Items[2].SubItems[1].Text = "CUSTOM2";
                channels.Items[3].SubItems[1].Text = "CUSTOM3";
                Call(dlg, "btnSave_Click", null, EventArgs.Empty);
                dlg.Close();
            }

            // The dialog was saved before this point, so the controller fires cue 2 using the Par3
            // layout just set.
            fc.SetClockSync(2000);          // cue 2: Par3 at 20, PIN 180, CUSTOM2 40, CUSTOM3 90
            fc.FireCueAndAdvance();
            Assert.True(Pump(() => FrameHas(20, 180, 40, 90), 2000));
        }
    }
}
