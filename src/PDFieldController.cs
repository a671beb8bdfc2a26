/*
 * Drives serially addressed modules through a PDComms port, using a background worker that the
 * constructor starts. The worker runs a state machine (scan, script compare, play, stop, pause,
 * wait) and is woken through an AutoResetEvent whenever SetState changes the state. Scan and
 * compare results go into one shared ScanCompare object, which callers poll for. Firing writes
 * two-byte packets: 0x80 OR'd with the module, then a command OR'd with the pin, with writes
 * serialized by firingLock. Playback walks a private copy of the script by currentFiringIndex
 * against the clock, and fired indexes collect until GetFiredIndexes drains them; in com test mode
 * nothing is written.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO.Ports;
using log4net;
using static BraleLio.ScriptFile;

namespace BraleLio
{
    public class PDFieldController : IFieldController
    {
        private ILog Log;

        private Form1 parentForm;           // parent
        private string myName;              // my friendly name (referencing ini []
        private PDComms comPort;
        /// <summary>
        /// Wakes the worker loop. SetState and StopScript set it; the loop waits on it without a
        /// timeout in Waiting and Pause, and for the computed delay during Play.
        /// </summary>
        private AutoResetEvent waitHandle = new AutoResetEvent(false);

        const byte    xAddress  = 0x80;     // uPD address (outside of loop)
        const byte    xStatus   = 0x00;     // uPD Report Status
        const byte    xFire     = 0x10;     // uPD Firing Instruction
        /// <summary>
        /// Module numbers 0 to 127 fit the seven bits below xAddress, so OR-ing them in never
        /// changes the 0x80 address bit.
        /// </summary>
        const byte    MAX_MODULE = 127;

        /// <summary>
        /// previousState holds the state from before the last SetState; the scan and compare
        /// branches return to it when they finish.
        /// </summary>
        PDStates currentState = PDStates.Waiting, previousState = PDStates.Waiting;

        private bool systemARMED = false;
        /// <summary>
        /// When true, FireCueLine refuses every cue; FireSingle does not check it.
        /// </summary>
        private bool systemHoldFire = false;

        /// <summary>
        /// Reported by isComPortOpen only in com test mode, where no real port is opened.
        /// </summary>
        private bool testComOpen = false;

        private List<ScriptFile.BraleLioLine> firingScript;
        /// <summary>
        /// firingLock serializes port writes and the scan's request and reply pairs;
        /// firingScriptLock guards walks of firingScript; firedIndexes is locked on itself.
        /// </summary>
        private object firingLock = new object();
        private object firingScriptLock = new object();
        private List<int> firedIndexes = new List<int>();

        /// <summary>
        /// Set by ScanModules and ScriptCompare and cleared by the worker after the work; while it
        /// is true the Complete methods return null.
        /// </summary>
        private bool scanInProgress = false;
        /// <summary>
        /// Position in firingScript of the next cue to fire; a value equal to Count means the
        /// script is finished.
        /// </summary>
        private int currentFiringIndex = 0;
        private Clock clock;

        private object firingMacrosLock = new object();

        /// <summary>
        /// Holds the results of both scan and compare. The same instance is handed to callers, and
        /// each run starts by calling InitScan or InitCompare on it.
        /// </summary>
        private ScanCompare ModulesAndPins = new ScanCompare();

        /// <summary>
        /// Modules to scan, where empty means every module. DoScanModules clears it when done, so a
        /// selection lasts for a single scan.
        /// </summary>
        private List<int> listModules = new List<int>();

        private BackgroundWorker bgWorkerThread;


        /// <summary>
        /// The worker starts at once and, with currentState Waiting, blocks on waitHandle until the
        /// first SetState.
        /// </summary>
        public PDFieldController(Form1 form, ILog log)
        {
            this.parentForm = form;
            this.Log = log;
            comPort = new PDComms();
            systemARMED = false;
            systemHoldFire = false;
            clock = new Clock();
            firingScript = new List<ScriptFile.BraleLioLine>();

            bgWorkerThread = new BackgroundWorker();
            bgWorkerThread.DoWork += new DoWorkEventHandler(DoWork);
            bgWorkerThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(RunWorkerCompleted);
            bgWorkerThread.WorkerSupportsCancellation = true;
            bgWorkerThread.RunWorkerAsync(this);
        }

        ~PDFieldController()
        {
            if (comPort != null)
            {
                comPort.Close();
                comPort = null;
            }
        }

        /// <summary>
        /// The port is closed and dropped only when it holds a valid open. Setting Cancel also
        /// signals waitHandle, so a worker blocked in Waiting or Pause wakes and fails its loop
        /// check.
        /// </summary>
        public void CloseWorkThread()
        {
            if (comPort != null && comPort.hasValidComPort)
            {
                comPort.Close();
                comPort = null;
            }

            SetState(PDStates.Cancel);
            bgWorkerThread.CancelAsync();
        }

        public bool doesSupportScanModules()
        {
            return true;
        }

        public bool doesSupportModulePowerUp()
        {
            return false;
        }

        public bool doesSupportCustomLocks()
        {
            return true;
        }

        public bool doesSupportModuleLocks()
        {
            return true;
        }

        public bool doesSupportPosLocks()
        {
            return true;
        }

        public bool doesSupportSoftwareLocks()
        {
            return true;
        }

        public bool doesSupportMacros()
        {
            return true;
        }

        public bool doesSupportHoldFire()
        {
            return true;
        }

        public bool doesSupportHardwareScriptExecution()
        {
            return false;
        }

        public bool isHexAddressed()
        {
            return true;
        }

        /// <summary>
        /// Runs on the worker thread until the state is Cancel or cancellation is requested. Each
        /// branch either does one unit of work and picks the next state, or blocks on waitHandle. A
        /// Set that arrives during work is kept by the AutoResetEvent, so the next wait returns at
        /// once and the loop reads currentState again.
        /// </summary>
        public void DoWork(object sender, DoWorkEventArgs e)
        {
            previousState = PDStates.Waiting;
            BackgroundWorker worker = (BackgroundWorker)sender;

            while (currentState != PDStates.Cancel && !worker.CancellationPending)
            {
                int timeToNextFiring;
                switch (currentState)
                {
                    case PDStates.ScanModules:
                        DoScanModules();
                        // Cleared after the scan returns, early returns included, so
                        // ScanModulesComplete stops returning null.
                        scanInProgress = false;
                        // Returns to the state that was current when the scan was requested, which
                        // ScanModules requires to be Waiting, unless a new state was set meanwhile.
                        if (currentState == PDStates.ScanModules)
                            currentState = previousState;
                        break;
                    case PDStates.ScriptCompare:
                        DoScriptCompare();
                        scanInProgress = false;
                        // Same return rule as the scan branch.
                        if (currentState == PDStates.ScriptCompare)
                            currentState = previousState;
                        break;
                    case PDStates.Play:
                        // PlayCurrentCue fires every cue that is due and returns the milliseconds
                        // until the next one. The wait ends early if SetState signals, for example
                        // for Pause.
                        timeToNextFiring = PlayCurrentCue();
                        if (timeToNextFiring >= 0)
                        {
                            LogInfo("PDFC : will fire again in {0}ms", timeToNextFiring);
                            waitHandle.WaitOne(timeToNextFiring);       // wait a little to give the CPU a break
                        }
                        else
                        {
                            // A result of -1 means no cue remains, so play moves to Stop, which
                            // stops the clock and returns to Waiting.
                            currentState = PDStates.Stop;
                        }
                        break;
                    case PDStates.Stop:
                        clock.Stop();
                        currentState = previousState = PDStates.Waiting;
                        break;
                    case PDStates.Pause:
                        clock.Pause();
                        // Pause waits without a timeout. Play resumes only through another
                        // SetState, which PlayScript calls after clock.Start.
                        waitHandle.WaitOne(-1);
                        break;
                    case PDStates.Waiting:
                    default:
                        waitHandle.WaitOne(-1);
                        break;
                }
            }
}

        /// <summary>
        /// Runs after DoWork exits. An exception thrown inside DoWork arrives here as e.Error and
        /// is shown in a message box.
        /// </summary>
        public void RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (comPort != null)
            {
                comPort.Close();
                comPort = null;
            }

            SetState(PDStates.Cancel);

            if (e.Error != null)
            {
                    MessageBox.Show(e.Error.Message);
            }
        }

        public FCTypes GetFCType()
        {
            return FCTypes.PyroDigital;
        }

        public void SetName(string name)
        {
            myName = name;
        }

        public string GetName()
        {
            return myName;
        }

        public int MinPin()
        {
            return (0);
        }

        public int MaxPin()
        {
            return (Pyro.MAX_PIN);
        }

        public int MinModule()
        {
            return (0);
        }

        public int MaxModule()
        {
            return (MAX_MODULE);
        }

        /// <summary>
        /// Reloads serial settings from the ini file on every open. When a setting fails to parse,
        /// TryParse writes 0 into that field rather than keeping the PDComms default; an empty or
        /// unparsable read timeout keeps the one the port has.
        /// </summary>
        private bool InitComms()
        {
            if (comPort.hasValidComPort)
                comPort.Close();

            // open our com port.
            comPort.cpPortName = parentForm.utils.IniGetValue(FDUtilities.IniKeys.PortName);
            // With no port name, nothing else is read and the port stays closed.
            if (String.IsNullOrEmpty(comPort.cpPortName.Trim()))
                return false;

                int.TryParse(parentForm.utils.IniGetValue(FDUtilities.IniKeys.BaudRate), out comPort.cpBaudRate);
                int readTimeout;
                if (int.TryParse(parentForm.utils.IniGetValue(FDUtilities.IniKeys.ReadTimeout), out readTimeout))
                    comPort.cpReadTimeout = readTimeout;

                short.TryParse(parentForm.utils.IniGetValue(FDUtilities.IniKeys.DataBits), out comPort.cpDataBits);

                Enum.TryParse<Parity>(parentForm.utils.IniGetValue(FDUtilities.IniKeys.Parity), out comPort.cpParity);

                int helper;
                int.TryParse(parentForm.utils.IniGetValue(FDUtilities.IniKeys.StopBits), out helper);
                // Stop bits and handshake are stored in the ini as their enum numbers (the System
                // tab saves the combo boxes' keys) and cast directly to the enums.
                comPort.cpStopBits = (StopBits)helper;

                int.TryParse(parentForm.utils.IniGetValue(FDUtilities.IniKeys.Handshake), out helper);
                comPort.cpHandshake = (Handshake)helper;

            // In com test mode the settings are read but no port is opened, and the result is
            // still true.
            if (!parentForm.isComTestMode())
            {
                if (!comPort.Open())
                return false;
            }
            return true;
        }

        private void AddLineToList(string line)
        {
            // Each line is prefixed with the controller's name so output from several controllers
            // can be told apart.
            parentForm.uiListAddLine(string.Format("{0}: {1}", myName, line));    // place on the GUI log area
        }

        #region System Commands
        public void PlayMacro(long start, long end)
        {

        }

        public void PlayMacro(int id)
        {

        }
               
        public bool SetJoinEnable(bool enable)
        {
            return (true);
        }

        /// <summary>
        /// Locks or unlocks every line whose POS matches exactly; FireCueLine then skips locked
        /// lines.
        /// </summary>
        public void SetPosLock(string pos, bool enable)
        {
            if (firingScript != null)
                foreach (ScriptFile.BraleLioLine scl in firingScript)
                {
                    if (scl.POS == pos) scl.LOCKED = enable;
                }
        }

        public void SetModuleLock(string module, bool enable)
        {
            if (firingScript != null)
            {
                ushort modID = 0;
                // An unparsable module string leaves modID at 0, so the call then acts on module
                // 0's lines.
                ushort.TryParse(module, out modID);
                foreach (ScriptFile.BraleLioLine scl in firingScript)
                {
                    if (scl.MODULE == modID) scl.LOCKED = enable;
                }
            }
        }

        /// <summary>
        /// Overwrites every line's lock. A line is locked if any bit of its PresetLocks is in mask,
        /// and unlocked otherwise. Example: PresetLocks 0x05 is locked by mask 0x04 and unlocked by
        /// mask 0x02; a mask of 0 unlocks every line.
        /// </summary>
        public void SetPresetLock(byte mask)
        {
            if (firingScript != null)
            {
                foreach (ScriptFile.BraleLioLine scl in firingScript)
                {
                    if ((scl.PresetLocks & mask) == 0) 
                        scl.LOCKED = false;
                    else
                        scl.LOCKED = true;
                }
            }
        }

        /// <summary>
        /// Only starts from Waiting, and the scan itself runs later on the worker thread. A call
        /// made while a scan or compare is pending is ignored silently, while any other busy state
        /// logs a message.
        /// </summary>
        public void ScanModules()
        {
            if (!scanInProgress)
            {
                if (currentState != PDStates.Waiting)
                {
                    AddLineToList(parentForm.rmGetString("STR_SystemBusyNoScan"));
                    return;
                }
                scanInProgress = true;
                SetState(PDStates.ScanModules);
            }
        }

        public void ScanModules(List<int> modules)
        {
            // The list is copied so later changes by the caller don't reach the scan; the copy
            // replaces the selection even when the scan is then refused.
            listModules = new List<int>(modules);
            ScanModules();
        }

        /// <summary>
        /// Polling method: null means the work hasn't finished, otherwise it returns the shared
        /// ModulesAndPins object.
        /// </summary>
        public ScanCompare ScanModulesComplete()
        {
            if (scanInProgress)
                return null;
            return ModulesAndPins;
        }

        public void ScriptCompare()
        {
            // Shares scanInProgress with ScanModules, so a compare is refused while a scan is
            // pending and the other way round.
            if (!scanInProgress)
            {
                if (currentState != PDStates.Waiting)
                {
                    AddLineToList(parentForm.rmGetString("STR_SystemBusyNoScan"));
                    return;
                }
                scanInProgress = true;
                SetState(PDStates.ScriptCompare);
            }
        }

        public ScanCompare ScriptCompareComplete()
        {
            if (scanInProgress)
                return null;
            return ModulesAndPins;
        }

        public ComPortStatus TestConnection()
        {
            return (ComPortStatus.COM_OK);
        }

        /// <summary>
        /// Sends a status request to each module and reads two reply bytes. A module that doesn't
        /// answer within the read timeout is skipped without a message. The result is reported as a
        /// per-pin loaded or empty map.
        /// </summary>
        private void DoScanModules()
        {
            // Returning here skips InitScan, so ModulesAndPins keeps the previous results.
            if (!comPort.hasValidComPort)
            {
                AddLineToList(parentForm.rmGetString("STR_ComPortNotOpen"));
                return;
            }

            List<string> scanlist = new List<string>();

            int modulesFound = 0;
            int pinsFound = 0;
            byte module = 0;

            byte[] bPacket = new byte[] { 0, 0 };				// comportwrite buffer
            byte[] bResult = new byte[] { 0, 0 };				// comportread buffer

            try
            {
                ModulesAndPins.InitScan();
                parentForm.uiListClear();

                if (listModules.Count == 0)
                {
                    // An empty selection means every module from 0 to MAX_MODULE, 128 in all.
                    for (int x = 0; x <= MAX_MODULE; x++)
                        listModules.Add(x);
                }

                parentForm.uiSetProgressBarMax(listModules.Count + 1);
                foreach(int i in listModules)
                {
                    // StopScript sets Waiting, which ends the scan early. The finally block still
                    // resets the progress bar and selection, but the results gathered so far are
                    // not listed.
                    if (currentState == PDStates.Waiting) return;

                    module = (byte)i;
                    parentForm.uiSetProgressBarIncrement(1);
                    
                    // Holding the lock for the whole request and reply keeps a cue write from
                    // landing between them.
                    lock (firingLock)
                    {
                        // Example: module 0x05 gives the packet 0x85, 0x00.
                        bPacket[0] = (byte)(xAddress | module);
                        bPacket[1] = xStatus;
                        try
                        {
                            comPort.ComPort.Write(bPacket, 0, 2);
                            // The two reply bytes are read one at a time; a TimeoutException on
                            // either one skips this module through the empty catch below.
                            comPort.ComPort.Read(bResult, 0, 1);
                            Thread.Sleep(1);
                            comPort.ComPort.Read(bResult, 1, 1);
                            scanlist.Add(String.Format(parentForm.rmGetString("STR_Module") + " {0:X2}::{1}", module, PinStatusToString(bResult)));
                        
                            byte[] flipped = FlipPinBits(bResult);
                            // After flipping, a set bit means a loaded pin, as pinsFound counts
                            // them. Byte 1 is the high byte, so pins 0 to 7 come from byte 0.
                            short retVal = (short)((flipped[1] << 8) + flipped[0]);

                            // Only modules that answered are added to the result.
                            ModulesAndPins.AddModule(module, Pyro.MAX_PIN + 1);
                            for (short p = 0; p < Pyro.MAX_PIN + 1; p++ )
                            {
                                // Example: flipped bytes 0x03 and 0x00 give retVal 0x0003, so pins
                                // 0 and 1 are marked loaded and the rest empty.
                                short mask = (short)(1 << p);
                                ModulesAndPins.Modules[module].SetPinStatus(p, (retVal & mask) == 0 ? PinStatus.ScanPinStatus.EmptyPin : PinStatus.ScanPinStatus.PinLoaded);
                            }
                            Thread.Sleep(1);
                            
                            modulesFound++;
                            // Counts the set bits after flipping, which are the same bits that
                            // mark pins as loaded.
                            pinsFound += PinStatusToCount(bResult);
                        }
                        catch (ThreadAbortException)
                        {
                            throw;
                        }
                        catch (TimeoutException)
                        {
                        }
                        catch (Exception ex)
                        {
                            // Other errors are logged and reported, and the scan goes on with the
                            // next module.
                            LogError("!EXCEPTION: ScanModules {0:X2} - {1}", module, ex.Message);
                            parentForm.uiComProblems(ex);
                        }
                    }
                }


                // Results are listed only after the loop, so they appear together with the totals.
                foreach (string s in scanlist)
                {
                    AddLineToList(s);
                }

                AddLineToList(string.Format("{0}: {1}", parentForm.rmGetString("STR_TotalModFound"), modulesFound));
                AddLineToList(string.Format("{0}: {1}", parentForm.rmGetString("STR_TotalPinFound"), pinsFound));
            }
            finally
            {
                parentForm.uiProgressLabel("");
                parentForm.uiSetProgressBarMax(0);
                // Clearing the selection makes the next plain ScanModules cover every module.
                listModules.Clear();
            }
        }

        /// <summary>
        /// Marks each module and pin the script uses in ModulesAndPins, adding any module the
        /// object doesn't hold yet. A false return from SetPinScriptStatus is reported as an
        /// out-of-range pin, and the remaining lines are still processed.
        /// </summary>
        public void DoScriptCompare()
        {
            if (!comPort.hasValidComPort)
            {
                AddLineToList(parentForm.rmGetString("STR_ComPortNotOpen"));
                return;
            }
            if (firingScript == null)
            {
                AddLineToList(parentForm.rmGetString("STR_WarnNoScriptForController"));
                return;
            }

            parentForm.uiSetProgressBarMax(firingScript.Count);
            lock (firingScriptLock)
            {
                ModulesAndPins.InitCompare();
                for (int c = 0; c < firingScript.Count; c++)
                {
                    parentForm.uiSetProgressBarIncrement(1);
                    BraleLioLine scl = firingScript[c];
                    // MODULE and PIN are cast to bytes, so only their low eight bits are used.
                    byte mod = (byte)scl.MODULE;
                    byte pin = (byte)scl.PIN;

                    if (!ModulesAndPins.Modules.ContainsKey(mod))
                        ModulesAndPins.AddModule(mod, Pyro.MAX_PIN + 1);

                    ModulesAndPins.Modules[mod].Status = ModuleStatus.ScanModuleStatus.ModuleInScript;
                    if (!ModulesAndPins.Modules[mod].SetPinScriptStatus(pin, PinStatus.ScanScriptStatus.PinInScript))
                    {
                        AddLineToList(string.Format("{0} {1:X2} {2} {3} {4}!", parentForm.rmGetString("STR_Module"), mod, parentForm.rmGetString("STR_Pin"), pin, parentForm.rmGetString("STR_OutOfRange")));
                    }
                }
            }
        }
        #endregion

        #region Private Firing and Scripting
        /// <summary>
        /// Fires one pin outside the script. It checks no hold-fire, arming or locks and adds
        /// nothing to firedIndexes; in com test mode it only reports the firing.
        /// </summary>
        private void FireSingle(byte mod, byte pin)
        {
            if (parentForm.isComTestMode())
            {
                parentForm.uiStatus3(string.Format("{0} {1:X2}:{2:X2}", parentForm.rmGetString("STR_Fired"), mod, pin));
                return;
            }
            if (!comPort.hasValidComPort)
                return;

            try
            {
                lock (firingLock)
                {
                    byte[] bPacket = new byte[] { 0, 0 };				// comportwrite buffer
                    bPacket[0] = (byte)(xAddress | mod);
                    // Example: module 0x03 and pin 0x02 send 0x83, 0x12.
                    bPacket[1] = (byte)(xFire | pin);
                    comPort.ComPort.Write(bPacket, 0, 2);
                }
                parentForm.uiStatus3(string.Format("{0} {1:X2}:{2:X2}", parentForm.rmGetString("STR_Fired"), mod, pin));
            }
            catch (Exception ex)
            {
                LogError("!EXCEPTION: FireSingle {0:X2}:{1:X2} - {2}", mod, pin, ex.Message);
                parentForm.uiStatus3(string.Format("{0} {1:X2}:{2:X2}", parentForm.rmGetString("STR_Failed"), mod, pin));
                parentForm.uiComProblems(ex);
            }
        }

        /// <summary>
        /// Hold-fire and lock are checked before anything else, so a held or locked cue is neither
        /// sent nor marked fired. A failed write leaves FIRED false. Returns whether the cue fired.
        /// </summary>
        private bool FireCueLine(BraleLioLine fdl)
        {
            if (systemHoldFire) return false;   // system is on hold

            if (fdl.LOCKED)
            {
                this.LogWarn("Index {0} was locked!", fdl.INDEX);
                return false;
            }

            // Test mode marks the cue fired without any write, so playback and GetFiredIndexes
            // behave as they would with a port.
            if (parentForm.isComTestMode())
            {
                fdl.FIRED = true;
                lock (firedIndexes) firedIndexes.Add(fdl.INDEX);
                return true;
            }
            if (!comPort.hasValidComPort)
                return false;

            byte mod = (byte)fdl.MODULE;
            byte pin = (byte)fdl.PIN;
            try
            {
                lock (firingLock)
                {
                    byte[] bPacket = new byte[] { 0, 0 };				// comportwrite buffer
                    bPacket[0] = (byte)(xAddress | mod);
                    bPacket[1] = (byte)(xFire | pin);
                    comPort.ComPort.Write(bPacket, 0, 2);
                }

                fdl.FIRED = true;
                lock (firedIndexes) firedIndexes.Add(fdl.INDEX);
                return true;
            }
            catch (Exception ex)
            {
                LogError("!EXCEPTION: FireCue {0:X2}:{1:X2} - {2}", mod, pin, ex.Message);
                parentForm.uiStatus3(string.Format("{0} {1:X2}:{2:X2}", parentForm.rmGetString("STR_Failed"), mod, pin));
                parentForm.uiComProblems(ex);
                return false;
            }
        }

        /// <summary>
        /// Fires every cue due within 1 ms, advancing through the script, and returns the
        /// milliseconds to the next cue, or -1 when the script is done. Example: with the clock at
        /// 5000 and cues at 4990, 5000 and 5200, the first two fire in turn and 200 is returned.
        /// Cues refused by FireCueLine are still passed over, not retried.
        /// </summary>
        private int PlayCurrentCue()
        {
            int timeToNextFiring = -1;
            BraleLioLine sdcl = null;

            while (timeToNextFiring <= 0)
            {
                this.LogInfo("PlayCurrentCue : Getting CurrentFiringCommand");
                sdcl = GetCurrentFiringCommand();
                if (sdcl == null)
                    return (-1);
                timeToNextFiring = (int)(sdcl.MS - clock.GetTimeMS());
                if (timeToNextFiring <= 1)
                {
                    this.LogInfo("PlayCurrentCue : Firing cue {0} @ {1} (actual clock is {2})", sdcl.CUE, sdcl.MS, clock.GetTimeMS());
                    FireCueLine(sdcl);
                    // The status line is updated only for cues that actually fired.
                    if (sdcl.FIRED)
                        parentForm.uiStatus3(string.Format("{0} {1} {2}", parentForm.rmGetString("STR_Fired"), parentForm.rmGetString("STR_Cue"), sdcl.CUE));
                    sdcl = AdvanceToNextFiringCommand();
                    if (sdcl == null)
                        return (-1);
                    timeToNextFiring = (int)(sdcl.MS - clock.GetTimeMS());
                    this.LogInfo("PlayCurrentCue : Time until next cue is {0}ms", timeToNextFiring);
                    // Clamping a late cue to 0 keeps the loop running, so overdue cues fire within
                    // this same call.
                    timeToNextFiring = (timeToNextFiring < 0) ? 0 : timeToNextFiring;
                }
            }
            return (timeToNextFiring);
        }

        /// <summary>
        /// Returns the indexes fired since the last call and empties the list, so each firing is
        /// reported once.
        /// </summary>
        public int[] GetFiredIndexes()
        {
            try
            {
                // The array is sized under the same lock as the adds, so none is lost between the
                // copy and the clear.
                lock (firedIndexes)
                {
                    int[] indexes = new int[firedIndexes.Count];
                    firedIndexes.CopyTo(indexes);
                    firedIndexes.Clear();
                    return (indexes);
                }
            }
            catch
            { 
                return null;
            }
        }

        #endregion

        #region Support funcs

        // uPD bit reporting is reversed from our pin ordering, let's flip that
        private byte[] FlipPinBits(byte[] data)
        {
            // XOR with 0xFF inverts every bit and leaves the bit order within each byte unchanged;
            // for example, 0xFE becomes 0x01.
            byte [] retval = new byte[2];
            retval[0] = (byte)(data[0] ^ 0xFF);
            retval[1] = (byte)(data[1] ^ 0xFF);
            return (retval);           
        }

        /// <summary>
        /// Lists the set bit positions from 0 up to MAX_PIN, each followed by a space, so 0x0005
        /// gives "0 2 ".
        /// </summary>
        private string PinStatusToPinList(short pins)
        {
            string ret = "";
            for (int p = 0; p < Pyro.MAX_PIN + 1; p++)
            {
                short mask = (short)(1 << p);
                ret += ((pins & mask) != 0) ? p.ToString() + " " : "";
            }
            return (ret);
        }

        /// <summary>
        /// Pads the binary form to 16 digits; a negative short already comes out as 16
        /// two's-complement digits.
        /// </summary>
        private string PinStatusToString(short pins)
        {
            string status = Convert.ToString(pins, 2);
            while (status.Length < 16)
                status = "0" + status;
            return (status);
        }        

        /// <summary>
        /// Byte 0 comes first, each byte written most significant bit first. Example: raw 0xFE,
        /// 0x7F flip to 0x01, 0x80 and give 0000000110000000.
        /// </summary>
        private string PinStatusToString(byte[] data)
        {
            string status = string.Empty;
            string helper; 
            byte[] flipped = FlipPinBits(data);
            foreach (byte b in flipped)
            {
                helper = Convert.ToString(b, 2);
                while (helper.Length < 8)
                    helper = "0" + helper;
                status += helper;
            }
            return (status);
        }

        /// <summary>
        /// Counts the set bits of the flipped bytes; for example, raw 0xFC, 0xFF flip to 0x03, 0x00
        /// and count 2.
        /// </summary>
        private int PinStatusToCount(byte[] data)
        {
            int bitCount = 0;
            byte[] flipped = FlipPinBits(data);
            foreach (byte d in flipped)
            {
                for (int i = 0; i < 8; ++i)
                {
                    int b = (d >> i) & 1;
                    if (b == 1) bitCount++;
                }
            }
            return bitCount;
        }

        #endregion


        #region Firing and Scripting
        /// <summary>
        /// Copies the list but not the lines, so lock and fired flags set here land on line objects
        /// shared with the caller's list. The index is otherwise kept, so a new script continues
        /// from the old position until ClearFired or SetClockSync resets it.
        /// </summary>
        public void DownloadScriptToController(List<BraleLioLine> theScript)
        {
            firingScript = new List<BraleLioLine>(theScript);  // duplicate to isolate local script from master
            if (currentFiringIndex > firingScript.Count)
                currentFiringIndex = firingScript.Count;        // protect too-big use
            AddLineToList(string.Format("{0} {1}", parentForm.rmGetString("STR_Downloading"), parentForm.rmGetString("STR_Complete")));
        }

        private BraleLioLine GetCurrentFiringCommand()
        {
            BraleLioLine sdc = null;
            if ((firingScript != null) && (currentFiringIndex < firingScript.Count))
            {
                sdc = firingScript[currentFiringIndex];
            }
            return (sdc);
        }

        private BraleLioLine AdvanceToNextFiringCommand()
        {
            if (firingScript == null)
                return (null);

            BraleLioLine sdc = null;
            // Moves forward exactly one line. From the last line it returns null and leaves the
            // index at Count, where the script is finished.
            while (currentFiringIndex < firingScript.Count)
            {
                currentFiringIndex++;
                if (currentFiringIndex < firingScript.Count)
                    sdc = firingScript[currentFiringIndex];
                break;
            }
            return (sdc);
        }

        private BraleLioLine GetPrevFiringCommand()
        {
            if (firingScript == null)
                return (null);

            BraleLioLine sdc = null;
            // Returns the line just before the current position, so nothing is refired before
            // the first cue.
            if (currentFiringIndex > 0)
            {
                sdc = firingScript[currentFiringIndex - 1];
            }
            return (sdc);
        }

        /// <summary>
        /// Matches on the line's INDEX value, not its list position, and returns null when no line
        /// has that value.
        /// </summary>
        private BraleLioLine GetFiringCommandAt(int index)
        {
            BraleLioLine sdc = null;
            for (int i = 0; i < firingScript.Count; ++i)
            {
                if (firingScript[i].INDEX == index)
                {
                    sdc = firingScript[i];
                    break;
                }
            }
            return (sdc);
        }

        /// <summary>
        /// Picks the first line, in list order, whose MS is at or after ms; if every line is
        /// earlier, the index goes to Count, which ends playback. Example: lines at MS 0, 1000 and
        /// 2000 with ms 1500 select index 2.
        /// </summary>
        private void SetFiringIndexByTime(long ms)
        {
            if (firingScript == null)
                return;
            lock (firingScriptLock)
            {
                for (int i = 0; i < firingScript.Count; i++)
                {
                    if (firingScript[i].MS >= ms)
                    {
                        currentFiringIndex = i;
                        return;
                    }
                }
                currentFiringIndex = firingScript.Count;
            }
        }
        
        /// <summary>
        /// Manual step: fires the current line, calls SyncTime with its MS, and advances. If a next
        /// line exists, its MS goes to SetEndTime, the clock is started and true is returned. After
        /// the last line it returns false and does not start the clock.
        /// </summary>
        private bool FireCueThenAdvance()
        {
            bool retval = false;
            BraleLioLine sdclF;
            lock (firingScriptLock)
            {
                sdclF = GetCurrentFiringCommand();
                if (sdclF != null)
                {
                    this.LogInfo("FireCueThenAdvance : Firing cue {0} @ {1} (actual clock is {2})", sdclF.CUE, sdclF.MS, clock.GetTimeMS());
                    if (FireCueLine(sdclF))
                        parentForm.uiStatus3(string.Format("{0} {1} {2}", parentForm.rmGetString("STR_Fired"), parentForm.rmGetString("STR_Cue"), sdclF.CUE));
                    long ms = sdclF.MS;
                    clock.SyncTime(ms);
                    sdclF = AdvanceToNextFiringCommand();
                    if (sdclF != null)
                    {
                        retval = true;
                        clock.SetEndTime(sdclF.MS);
                        clock.Start();
                    }
                }
            }
            return (retval);
        }

        /// <summary>
        /// Returns true whenever the line exists, even if FireCueLine refused it; the script
        /// position is not changed.
        /// </summary>
        private bool FireMacroCueAt(int index)
        {
            LogDebug("FireMacroCueAt {0}", index);
            bool retval = false;
            BraleLioLine sdclF = GetFiringCommandAt(index);
            if (sdclF != null)
            {
                this.LogInfo("FireMacroCueAt : Firing cue {0} @ {1} (actual clock is {2})", sdclF.CUE, sdclF.MS, clock.GetTimeMS());
                FireCueLine(sdclF);
                retval = true;
            }
            return (retval);
        }

        private void RefireCurrentCue()
        {
            lock (firingScriptLock)
            {
                // After a manual step or playback, the previous line is the one last fired, so
                // this repeats it; hold-fire and locks still apply through FireCueLine.
                BraleLioLine sdclF = GetPrevFiringCommand();
                if (sdclF != null)
                {
                    this.LogInfo("RefireCurrentCue : Firing cue {0} @ {1} (actual clock is {2})", sdclF.CUE, sdclF.MS, clock.GetTimeMS());
                    if (FireCueLine(sdclF))
                        parentForm.uiStatus3(string.Format("{0} {1} {2}", parentForm.rmGetString("STR_Fired"), parentForm.rmGetString("STR_Cue"), sdclF.CUE));
                }
            }
            return;
        }

        /// <summary>
        /// Records the outgoing state for the scan and compare branches to return to, then wakes
        /// the worker.
        /// </summary>
        private void SetState(PDStates newState)
        {
            previousState = currentState;
            currentState = newState;
            waitHandle.Set();
        }

        public void PlayScript()
        {
            clock.Start();
            SetState(PDStates.Play); 
        }

        public void PauseScript() 
        {
            clock.Pause();
            SetState(PDStates.Pause); 
        }

        /// <summary>
        /// Unlike SetState(Stop), this sets Waiting directly, so the worker skips the Stop branch
        /// and previousState is reset as well.
        /// </summary>
        public void StopScript() 
        {
            clock.Stop();
            currentState = previousState = PDStates.Waiting;
            waitHandle.Set();
        }
        
        public bool FireCueAndAdvance()
        {
            return (FireCueThenAdvance());
        }
        public bool FireMacroCue(int index)
        {
            return (FireMacroCueAt(index));
        }

        public void RefireCue()
        {
            RefireCurrentCue();
        }

        public void SetFirePin(ushort module, ushort pin)
        {
            FireSingle((byte)module, (byte)pin);
        }
        #endregion

        #region Comport stuff
        public bool isComPortOpen()
        {
            // In com test mode, reports the flag set by OpenComPort and CloseComPort instead of
            // the port.
            if (parentForm.isComTestMode())
                return (testComOpen);

            return (comPort.ComPort.IsOpen);
        }

        public bool OpenComPort()
        {
            // Set before InitComms, so in test mode the port reads as open even when InitComms
            // returns false.
            testComOpen = true;
            return (InitComms());
        }

        public void CloseComPort()
        {
            testComOpen = false;
            comPort.Close();
        }

        public string GetComPort()
        {
            if (parentForm.isComTestMode())
            {
                return (comPort.cpPortName);
            }
            if (comPort.ComPort.IsOpen)
            {
                return (comPort.cpPortName);
            }
            return (parentForm.rmGetString("STR_NoComs"));
        }
        #endregion

        #region System State Commands
        public UIComportStatus GetComPortStatus() 
        { 
            // Reports Closed regardless of the port.
            return (UIComportStatus.Closed); 
        }

        public void SetHoldFire(bool hold)
        { 
            systemHoldFire = hold; 
        }

        public bool isHoldingFire()    
        { 
            return (systemHoldFire); 
        }

        public void SetArmed(bool armed)
        {
            systemARMED = armed;
            // Disarming moves the worker to Stop, which ends playback; arming changes no state.
            if (!systemARMED)
            {
                SetState(PDStates.Stop);
            }
        }

        public bool isARMED()         
        { 
            return (systemARMED); 
        }

        public void PowerUp()
        {

        }

        public bool isPoweredUp()    
        { 
            return (isComPortOpen()); 
        }

        public bool isScriptFileLoaded()
        {
            // Outside test mode, a script only counts as loaded when the port is also open.
            if (!parentForm.isComTestMode() && !comPort.hasValidComPort)
                return (false);
            if (firingScript == null)
                return (false);
            return (firingScript.Count > 0);
        }

        public long GetClockMS()
        {
            return (clock.GetTimeMS());
        }

        public void SetClockSync(long milliseconds)
        {
            // Moves both the clock and the script position, so the next cue is the first one at or
            // after the new time.
            clock.SyncTime(milliseconds);
            SetFiringIndexByTime(milliseconds);
        }

        public void ClearFired()
        {
            if (firingScript == null)
                return;

            foreach (BraleLioLine s in firingScript)
            {
                s.FIRED = false;
            }
            // Also rewinds to the first line; lock flags are kept.
            currentFiringIndex = 0;
        }

        public void ClearLockouts()
        {
            if (firingScript == null)
                return;

            foreach (BraleLioLine s in firingScript)
            {
                s.LOCKED = false;
            }
        }

        public void SetLockout(int index, bool enable)
        {
            if (firingScript == null)
                return;
            // index is a list position here, unlike FireMacroCue, which matches INDEX values; an
            // index outside the list throws.
            firingScript[index].LOCKED = enable;
        }
        #endregion

        #region Logging
        /// <summary>
        /// Each logging helper returns without formatting when no logger was given, and prefixes
        /// the message with myName.
        /// </summary>
        private void LogDebug(string format, params object[] args)
        {
            if (Log == null) 
                return;

            string str = string.Format(format, args);

            Log.DebugFormat("{0} {1}", myName, str);
        }

        /// <summary>
        /// The Ex variants pass the exception to log4net as a separate argument rather than
        /// formatting it into the text.
        /// </summary>
        private void LogDebugEx(string str, Exception ex)
        {
            if (Log == null) return;
            str = string.Format("{0} {1}", myName, str);
            Log.Debug(str, ex);
        }

        private void LogInfo(string format, params object[] args)
        {
            if (Log == null)
                return;

            string str = string.Format(format, args);
            Log.InfoFormat("{0} {1}", myName, str);
        }

        private void LogInfoEx(string str, Exception ex)
        {
            if (Log == null) return;
            str = string.Format("{0} {1}", myName, str);
            Log.Info(str, ex);
        }

        private void LogWarn(string format, params object[] args)
        {
            if (Log == null)
                return;

            string str = string.Format(format, args);
            Log.WarnFormat("{0} {1}", myName, str);
        }

        private void LogWarnEx(string str, Exception ex)
        {
            if (Log == null) return;
            str = string.Format("{0} {1}", myName, str);
            Log.Warn(str, ex);
        }

        private void LogError(string format, params object[] args)
        {
            if (Log == null)
                return;

            string str = string.Format(format, args);
            Log.ErrorFormat("{0} {1}", myName, str);
        }

        private void LogErrorEx(string str, Exception ex)
        {
            if (Log == null) return;
            str = string.Format("{0} {1}", myName, str);
            Log.Error(str, ex);
        }
        #endregion

    }
}
