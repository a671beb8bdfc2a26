/*
 * Drives a serial-port field firing system for the main form by running a state machine on a
 * BackgroundWorker. Public calls such as ScanModules, ScriptCompare, PlayScript, PauseScript and
 * StopScript go through SetState. SetState saves the old state in previousState, stores the new
 * one and sets waitHandle to wake the worker loop in DoWork. Scans and script compares run on the
 * worker, fill the shared ModulesAndPins and then return to previousState; scanInProgress tells
 * the *Complete getters when the result can be read. Playback walks firingScript by
 * currentFiringIndex against the Clock and fires each cue as a manual activation message, with
 * firingLock pairing each send with its reply and firingScriptLock guarding the script and index.
 * OpenComPort must succeed first: it reads the port settings from the ini values, sends an
 * initialize message, keeps the master's status reply and starts a one-second timer that sends the
 * clock time as a synchronize message.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
using System.ComponentModel;
using System.Linq;
using System.Timers;

using log4net;

namespace BraleLio
{
    /// <summary>
    /// Implements IFieldController for this hardware. It accepts module numbers 1 to 4 and pins 1
    /// to 12 per module, which matches the four channels per row and the twelve rows decoded in
    /// DoScanModules.
    /// </summary>
    public class FTEKFieldController : IFieldController
    {
        private const byte xAddress = 0x80;
        private const byte xStatus = 0x00;
        private const byte xFire = 0x10;
        /// <summary>
        /// Used as the progress bar maximum in DoScriptCompare; it is not compared against any
        /// module number in this class.
        /// </summary>
        private const byte MAX_MODULE = 127;

        // Connectivity information
        private ILog Log;

        // Access to the parent form for GUI interactions
        private Form1 parentForm;
        /// <summary>
        /// Set by SetName and put in front of every list line. FireCueThenAdvance and
        /// RefireCurrentCue compare it to a line's CONTROLLER text and fire only on an exact match.
        /// </summary>
        private string myName;

        // Comms with the FireTEK Masters/Slaves
        private FTEKComms comPort;
        /// <summary>
        /// Auto-reset, so one Set releases one wait. DoWork blocks on it in Waiting and Pause, and
        /// waits on it with a timeout in Playing. SetState and DownloadScriptToController set it. A
        /// Set made while the loop is busy stays signalled, so the loop's next wait returns at
        /// once.
        /// </summary>
        private AutoResetEvent waitHandle;

        // Status of the system
        private FTEKStates currentState;      // Current State of the whole system
        /// <summary>
        /// SetState copies currentState here before it overwrites it. The ScanModules and
        /// ScriptCompare cases restore it when their work ends, and DoWork resets it to Waiting
        /// when the loop starts.
        /// </summary>
        private FTEKStates previousState;     // Used to resume scanning after we do other work (but not to resume playing)

        private Boolean systemARMED;          // False = !ARMED, True = ARMED
        /// <summary>
        /// Checked only by FireCue, so it blocks playback, step firing and refiring. FireSingle,
        /// reached through SetFirePin, does not read it.
        /// </summary>
        private Boolean systemHoldFire;       // Used by the UI to pretend there is a safe switch for the computer
        /// <summary>
        /// Cleared when a download to hardware begins and set only after every controller group has
        /// been programmed and confirmed, so a download that stops early leaves it false.
        /// </summary>
        private Boolean scriptIsLoaded;

        // Firing script execution
        private List<ScriptFile.BraleLioLine> firingScript;

        /// <summary>
        /// Held across each manual activation send and its one-byte reply read, so that two firing
        /// calls from different threads cannot take each other's confirmation byte.
        /// </summary>
        private object firingLock;
        /// <summary>
        /// Guards replacement of firingScript in DownloadScriptToController and the reads of the
        /// script in playback, compare and step firing, so the list is not swapped out in the
        /// middle of a pass.
        /// </summary>
        private object firingScriptLock;
        private object firingMacrosLock;

        /// <summary>
        /// Set on the calling thread by ScanModules or ScriptCompare before the state changes, and
        /// cleared on the worker after the work is done. While it is true, the *Complete methods
        /// return null.
        /// </summary>
        private bool scanInProgress;
        /// <summary>
        /// Index of the next cue to play. A value equal to firingScript.Count means that no cue is
        /// left; GetCurrentFiringCommand then returns null and playback stops.
        /// </summary>
        private int currentFiringIndex;

        /// <summary>
        /// Supplies the show time in milliseconds for playback, for the start and synchronize
        /// messages and for FireCueThenAdvance; PlayScript, PauseScript and StopScript drive it.
        /// </summary>
        private Clock clock;
        /// <summary>
        /// -1 means no macro window is set. PlayMacro stores a start and an end time, the Playing
        /// case pauses once the clock passes macroEndTime, and the Pause case resets this value to
        /// -1.
        /// </summary>
        private long macroStartTime;
        private long macroEndTime;

        private int[] scanModules;

        // Background thread processing for Windows GUI (never let GUI block processing)
        private BackgroundWorker bgWorkerThread;

        // Hold the connectivity status of each node (each whole module or half-bridge card) and there pins
        private ScanCompare ModulesAndPins;
        /// <summary>
        /// Status of the master controller, stored only when the initialize reply has zero in both
        /// error bytes. DoScanModules and FireSingle do nothing while it is null. Its
        /// ControllerAddr addresses the activation messages, and its SystemState goes into the
        /// interrogation message.
        /// </summary>
        private FTEKDeviceStatus fieldMaster;

        // Master's heartbeat
        private System.Timers.Timer _MasterHeartbeat;

        // CONSTRUCTOR
        public FTEKFieldController(Form1 parent, ILog log)
        {
            // Starts unsignalled, so the worker's first wait blocks until some call to SetState or
            // a download sets it.
            waitHandle = new AutoResetEvent(false);

            firingLock = new object();
            firingScriptLock = new object();
            firingMacrosLock = new object();

            scanModules = new int[] { };

            ModulesAndPins = new ScanCompare();

            parentForm = parent;
            Log = log;

            comPort = new FTEKComms();

            systemARMED = false;
            systemHoldFire = false;
            clock = new Clock();

            // The one-second interval makes the timer send one synchronize message per second. It
            // stays disabled until InitComms has opened the port and had the initialize message
            // answered. Elapsed runs on a thread-pool thread and not on the GUI or worker thread.
            _MasterHeartbeat = new System.Timers.Timer(1000.0);
            _MasterHeartbeat.Elapsed += new ElapsedEventHandler(MasterHeartbeatElapsed);
            _MasterHeartbeat.Enabled = false;

            // Set the no-running state
            macroStartTime = -1;

            // Start the background thread...constructor and event hooks
            bgWorkerThread = new BackgroundWorker();
            // DoWork runs on a thread-pool thread for the whole life of the controller. It is
            // handed `this` as its argument but does not read it.
            bgWorkerThread.DoWork += new DoWorkEventHandler(DoWork);
            bgWorkerThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(RunWorkerCompleted);
            // CancelAsync only sets CancellationPending, and the loop checks that flag only
            // between passes. For this reason CloseWorkThread also sets the Cancel state, which
            // sets waitHandle and wakes a blocked loop.
            bgWorkerThread.WorkerSupportsCancellation = true;

            // Let it go!
            bgWorkerThread.RunWorkerAsync(this);
        }

        // Construct the destructor for the hardware controller so it cleans up its mess after itself
        ~FTEKFieldController()
        {
            // Make sure COM stuff is released
            if (comPort != null)
            {
                // Runs on the finalizer thread when the object is collected. comPort is already
                // null if CloseWorkThread or RunWorkerCompleted closed it, and then nothing is
                // closed here.
                comPort.Close();
                comPort = null;
            }
        }

        /// <summary>
        /// Shuts the controller down. It closes the port only if the port is valid, then sets the
        /// Cancel state, asks the worker to stop and disposes the heartbeat timer.
        /// </summary>
        public void CloseWorkThread()
        {
            if (comPort != null && comPort.hasValidComPort)
            {
                comPort.Close();
                comPort = null;
            }

            // Setting Cancel also sets waitHandle. A loop waiting in Waiting, Pause or Playing
            // wakes up, reads Cancel in the while condition and returns, and that return raises
            // RunWorkerCompleted.
            SetState(FTEKStates.Cancel);

            bgWorkerThread.CancelAsync();
            _MasterHeartbeat.Dispose();
        }

        /// <summary>
        /// Capability flags are fixed answers for this hardware. Supported: scanning, custom,
        /// position and preset-style locks, macros and hardware script execution. Not supported:
        /// module power-up, module locks, software locks and the hold-fire feature flag.
        /// </summary>
        public Boolean doesSupportScanModules()
        {
            return true;
        }

        public Boolean doesSupportModulePowerUp()
        {
            return false;
        }

        public Boolean doesSupportCustomLocks()
        {
            return true;
        }

        public Boolean doesSupportModuleLocks()
        {
            return false;
        }

        public Boolean doesSupportPosLocks()
        {
            return true;
        }

        public Boolean doesSupportSoftwareLocks()
        {
            return false;
        }

        public Boolean doesSupportMacros()
        {
            return true;
        }

        public Boolean doesSupportHoldFire()
        {
            return false;
        }

        public Boolean doesSupportHardwareScriptExecution()
        {
            return true;
        }

        public Boolean isHexAddressed()
        {
            return false;
        }

        public void DoWork(object sender, DoWorkEventArgs e)
        {
            // Reset on each start so that a scan requested before any other state change returns
            // the loop to Waiting.
            previousState = FTEKStates.Waiting;

            // First argument is whatever we passed to RunWorkerAsync(), 
            // second argument can be assigned to the result of the work
            // that was done so that it can be passed along to the RunWorkerCompleted
            // event handler
            BackgroundWorker worker = (BackgroundWorker)sender;
   
            // Each pass handles one state. Cases that block on waitHandle come back here after a
            // wake and read the state again. If nobody changed the state, Pause and Waiting simply
            // block again, and Pause sends its message once more.
            while (currentState != FTEKStates.Cancel && !worker.CancellationPending)
            {
                byte[] data;

                long playTimeMS;

                switch ( currentState )
                {
                    // ScanModules only starts from Waiting, so previousState is normally Waiting
                    // here and the loop goes back to sleep after the scan. scanInProgress is
                    // cleared only after DoScanModules returns, including its early returns.
                    case FTEKStates.ScanModules:
                        DoScanModules();
                        scanInProgress = false;
                        currentState = previousState;
                        break;

                    case FTEKStates.ScriptCompare:
                        DoScriptCompare();
                        scanInProgress = false;
                        currentState = previousState;
                        break;

                    case FTEKStates.Play:
                        // The start message carries the clock time, which PlayScript has just
                        // started. The log below reads bytes 0 through 10, so the message must be
                        // at least 11 bytes long.
                        data = comPort.CreateStartMsg(clock.GetTimeMS());
                        Log.DebugFormat("Sending FireTEK Start message for time {0} - {1} {2} {3} {4} {5} {6} {7} {8} {9} {10} {11}", clock.GetTimeMS(), data[0], data[1], data[2], data[3], data[4], data[5], data[6], data[7], data[8], data[9], data[10]);
                        comPort.Send(data);
                        // Another thread may call SetState, for example to pause or stop, while
                        // the message is going out. The state moves on to Playing only if it is
                        // still Play, so such a request is not overwritten.
                        if (currentState == FTEKStates.Play)
                            currentState = FTEKStates.Playing;
                        break;

                    case FTEKStates.Playing:
                        // PlayNextCue fires every cue that is due and returns either the
                        // milliseconds until the next one or -1 when no cue is left. For example,
                        // with the next cue at 5000 ms and the clock at 4200, it returns 800.
                        playTimeMS = PlayNextCue();
                        if (macroStartTime == -1 && playTimeMS < 0)
                        {
                            // With no macro window set, the end of the script leads to Stop, which
                            // sends the stop message, disarms and goes back to Waiting.
                            currentState = FTEKStates.Stop;
                            break;
                        }
                        else if (macroStartTime != -1)
                        {
                            // Make sure we aren't done...
                            if (clock.GetTimeMS() > macroEndTime)
                            {
                                // While a macro window is set, the loop does not wait between
                                // passes. It keeps calling PlayNextCue, even after the script has
                                // ended, until the clock passes macroEndTime and the state turns
                                // to Pause.
                                currentState = FTEKStates.Pause;
                            }
                        }
                        else
                        {
                            // Sleeps until the next cue is due. A SetState or a finished download
                            // wakes the loop early, and the next pass then works out the wait
                            // again from the current clock and script.
                            waitHandle.WaitOne((int)playTimeMS);
                        }
                        break;

                    case FTEKStates.Stop:
                        // The disarm sent by SetArmed(false) follows the stop message. If the
                        // disarm fails, SetArmed only posts a list message and the state still
                        // returns to Waiting.
                        comPort.Send(comPort.CreateStopMsg());
                        SetArmed(false);
                        currentState = FTEKStates.Waiting;
                        break;

                    case FTEKStates.Pause:
                        // Clearing macroStartTime here ends any macro window, so the next Play
                        // starts normal script playback.
                        comPort.Send(comPort.CreatePauseMsg());
                        macroStartTime = -1;
                        // The state stays Pause after this wait. If the handle is set without a
                        // state change, for example by DownloadScriptToController, the pause
                        // message is sent again.
                        waitHandle.WaitOne(Timeout.Infinite);
                        break;

                    case FTEKStates.Waiting:
                    default:
                        // Blocks until SetState or a download sets the handle.
                        waitHandle.WaitOne(Timeout.Infinite);
                        break;
                }
            }
        }

        public void RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs once DoWork has returned or thrown. The port is closed here if it is still
            // held, so the COM port is released however the loop ended.
            if (comPort != null)
            {
                comPort.Close();
                comPort = null;
            }

            SetState(FTEKStates.Cancel);

            // e.Error holds any exception that escaped DoWork, for example a failure inside the
            // start message send, which nothing in the loop catches.
            if (e.Error != null)
            {
                // We Got Problems
                System.Windows.Forms.MessageBox.Show(e.Error.Message);
            }

            // background thread cannot reach the gui thread safely to say that its finishing
        }

        private void MasterHeartbeatElapsed(Object sender, ElapsedEventArgs e)
        {
            // Ticks before OpenComPort, or after the port was closed, are skipped without a
            // message. CloseComPort leaves the timer enabled and relies on this check.
            if (comPort == null) return;
            if (!comPort.hasValidComPort) return;

            try
            {
                // Sends the running clock time once per tick so the hardware can stay in step with
                // the software clock.
                byte[] data = comPort.CreateSynchronizeMsg(clock.GetTimeMS());
                comPort.Send(data);
            }
            catch (Exception ex)
            {
                // The exception is logged and shown in the list and the form's COM problem
                // handler. It is not thrown again, so a failed tick does not stop later ticks.
                Log.Warn("Synchronize - threw an exception!", ex);
                AddLineToList(string.Format(parentForm.rmGetString("STR_Exception")));
                AddLineToList(ex.ToString());
                parentForm.uiComProblems(ex);
            }
        }

        // Get the type of firing controller
        public FCTypes GetFCType()
        {
            return FCTypes.FireTEK;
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
            // Pins are numbered from 1, while the ScanCompare pin indexes are 0-based.
            // DoScriptCompare subtracts 1 from the script PIN, and the firing methods send PIN as
            // it is.
            return 1;
        }

        public int MaxPin()
        {
            return 12;
        }

        public int MinModule()
        {
            return 1;   // FTEK
        }

        public int MaxModule()
        {
            // Four modules match the four bit fields per byte in the interrogation matrix replies.
            return 4;   // FTEK
        }

        private void AddLineToList(string line)
        {
            // Puts the controller name in front of each line. With myName "Main" and the line
            // "Done", the list shows "Main: Done".
            parentForm.uiListAddLine(string.Format("{0}: {1}", myName, line));
        }


        //
        // COM BUS ROUTINES
        //
        private Boolean InitComms()
        {
            int tmpData;

            // All settings come from the form's ini values. Open is called only after each field
            // has been filled in.
            comPort.cpPortName = parentForm.utils.IniGetValue(FDUtilities.IniKeys.PortName);
            // TryParse sets the out value to 0 when the text does not parse, so a missing or
            // malformed baud rate, read timeout or data bits value becomes 0.
            Int32.TryParse(parentForm.utils.IniGetValue(FDUtilities.IniKeys.BaudRate), out comPort.cpBaudRate);
            Int32.TryParse(parentForm.utils.IniGetValue(FDUtilities.IniKeys.ReadTimeout), out comPort.cpReadTimeout);
            Int16.TryParse(parentForm.utils.IniGetValue(FDUtilities.IniKeys.DataBits), out comPort.cpDataBits);

            Int32.TryParse(parentForm.utils.IniGetValue(FDUtilities.IniKeys.StopBits), out tmpData);
            // The parsed integer is cast straight to the enum. For example, "1" gives
            // StopBits.One, and for Handshake and Parity the value 0 gives None. Unparsable text
            // gives 0 for all three.
            comPort.cpStopBits = (StopBits)tmpData;

            Int32.TryParse(parentForm.utils.IniGetValue(FDUtilities.IniKeys.Handshake), out tmpData);
            comPort.cpHandshake = (Handshake)tmpData;

            Int32.TryParse(parentForm.utils.IniGetValue(FDUtilities.IniKeys.Parity), out tmpData);
            comPort.cpParity = (Parity)tmpData;

            // Open must succeed before the initialize exchange. The heartbeat is enabled only
            // after both succeed, so no synchronize message goes out before a controller has
            // answered.
            if (comPort.Open() == false) return false;
            if (SendInitToController() == false) return false;

            _MasterHeartbeat.Enabled = true;

            return true;
        }

        private void ReportError(String whoGotError, byte errA, byte errB)
        {
            // Builds "<localized error> <who> (<a>, <b>)" with the two error bytes as decimal
            // numbers, then writes it to both the log and the form list.
            String txt = String.Format("{0} {1} ({2}, {3})", parentForm.rmGetString("STR_Error"), whoGotError, errA.ToString(), errB.ToString());
            Log.WarnFormat( txt );
            AddLineToList( txt );
        }

        /// <summary>
        /// Writes one log line with the short field codes and twelve form list lines: one
        /// announcing the device and one for each of its eleven status fields.
        /// </summary>
        private void ReportStatus(FTEKDeviceStatus device)
        {
            // Log for the folk at home
            Log.Info( String.Format("Device {0} Status : " +
                "JE {1}," +
                "IP {2}," +
                "PWEN {3}," +
                "IST {4}," +
                "TC {5}," +
                "CAN {6}," +
                "ST {7}," +
                "BIST {8}," +
                "BEST {9}," +
                "TEMP {10}," +
                "WIR {11}",

                device.ControllerAddr,
                device.JoinEnabled,
                device.IsProgrammed,
                device.IsArmed,
                device.IsSlave,
                device.IsConnectorTerminated,
                device.IsCANBuss,
                device.SelfTest,
                device.InternBattLevel,
                device.ExternBattLevel,
                device.Temp,
                device.WirelessStr) );

            // Inform the user
            AddLineToList(String.Format("Found Device {0}", device.ControllerAddr));
            AddLineToList(String.Format("Join Enabled = {0}", device.JoinEnabled));
            AddLineToList(String.Format("Has Program = {0}", device.IsProgrammed));
            AddLineToList(String.Format("Is Armed = {0}", device.IsArmed));
            AddLineToList(String.Format("Is Slaved = {0}", device.IsSlave));
            AddLineToList(String.Format("Is Connector Terminated = {0}", device.IsConnectorTerminated));
            AddLineToList(String.Format("Has CAN Bus = {0}", device.IsCANBuss));
            AddLineToList(String.Format("Self Test Value = {0}", device.SelfTest));
            AddLineToList(String.Format("Internal Battery Level = {0}", device.InternBattLevel));
            AddLineToList(String.Format("External Battery Level = {0}", device.ExternBattLevel));
            AddLineToList(String.Format("Temprature = {0}", device.Temp));
            AddLineToList(String.Format("Wireless Strength = {0}", device.WirelessStr));
        }

        /// <summary>
        /// Returns false only when sending the initialize message fails or its status reply times
        /// out or throws. Nonzero error bytes in the reply are reported but still give true; they
        /// only keep fieldMaster from being set.
        /// </summary>
        private Boolean SendInitToController()
        {
            byte[] data;

            Log.Info("Send INITIALIZE to FireTEK Controller...");
            try
            {
                data = comPort.CreateInitializeMsg();
                comPort.Send(data);
            }
            catch (ThreadAbortException)
            {
                // Looks like the application wants to unlock the coms
                // re-throw this thread abort exception so that the finally code will execute
                throw;
            }
            catch (TimeoutException)
            {
                Log.Warn("SEND INITIALIZE timed out!");
                AddLineToList( String.Format("{0} {1} {2}", parentForm.rmGetString("STR_TimeOut"), parentForm.rmGetString("STR_Initializing"), parentForm.rmGetString("STR_FTMaster")) );
                return false;
            }
            catch (Exception ex)
            {
                Log.Warn("SEND INITIALIZE - threw an exception!", ex);
                AddLineToList( String.Format("{0} {1} {2}", parentForm.rmGetString("STR_Exception"), parentForm.rmGetString("STR_Initializing"), parentForm.rmGetString("STR_FTMaster")) );
                AddLineToList(ex.ToString());
                parentForm.uiComProblems(ex);
                return false;
            }


            // Expect this to be a GetStatus message type in response.
            // This just verifies that there is a controller connected to this serial port....
            FTEKDeviceStatus device = comPort.ReceiveStatusMsg();
            // Did our reads go OK?
            if (device.Timeout == true)
            {
                Log.Warn("REPLY TO INITIALIZE timed out!");
                AddLineToList( String.Format("{0} {1} {2}", parentForm.rmGetString("STR_TimeOut"), parentForm.rmGetString("STR_Initializing"), parentForm.rmGetString("STR_FTMaster")) );
                return false;
            }
            // ReceiveStatusMsg reports read failures through the Timeout and ReadExcept fields of
            // its result rather than by throwing, so both fields are checked here.
            if (device.ReadExcept != null)
            {
                Log.Warn("REPLY TO INITIALIZE - threw an exception!", device.ReadExcept);
                AddLineToList( String.Format("{0} {1} {2}", parentForm.rmGetString("STR_Exception"), parentForm.rmGetString("STR_Initializing"), parentForm.rmGetString("STR_FTMaster")) );
                AddLineToList(device.ReadExcept.ToString());
                parentForm.uiComProblems(device.ReadExcept);
                return false;
            }

            // Fields have this byte as error checks...
            if (device.ErrorA > 0 || device.ErrorB > 0)
            {
                // In this branch fieldMaster keeps its earlier value, which is null on a first
                // open, so scans and single fires then return early.
                ReportError("Initializing FireTEK Master", device.ErrorA, device.ErrorB);
            }
            else
            {
                // Only this path sets fieldMaster, and DoScanModules and FireSingle need it to do
                // anything.
                fieldMaster = device;  //No errors - we found it
                Log.Info("Initializing success with master controller");
                ReportStatus(fieldMaster);
            }

            // We are good
            if (device.IsArmed == true)
            {
                // SystemState is read later by DoScanModules, which passes fieldMaster.SystemState
                // into the interrogation message.
                device.SystemState = (int)FTEKSystemStates.Armed;
            }
            else
            {
                device.SystemState = (int)FTEKSystemStates.Interrogation;
            }

            return true;
        }

        public bool SetJoinEnable(bool enable)
        {
            // With no usable port nothing is sent and true is returned, so a caller cannot tell
            // this case from a confirmed change.
            if (comPort == null || !comPort.hasValidComPort)
            {
                // Looks like we couldn't access the field firing system.  Probably because no one called Open()
                return true;
            }

            byte[] data;


            // Send disable
            data = comPort.CreateJoinMsg(enable);
            // The enable flag is passed through as it is, so the same message both enables and
            // disables joining, whatever the comment above says.
            comPort.Send(data);
            FTEKDeviceStatus device = comPort.ReceiveStatusMsg();

            // Did our reads go OK?
            if (device.Timeout == true || device.ErrorA > 0 || device.ErrorB > 0 || device.ReadExcept != null)
            {
                // The log text says "JOIN DISABLE" even when enabling; the flag value in brackets
                // shows which was sent.
                Log.WarnFormat("JOIN DISABLE ({0}): Had a problem with device {1}!", enable, device.ControllerAddr);
                AddLineToList( string.Format("{0} {1} {2}!", parentForm.rmGetString("STR_Error"), parentForm.rmGetString("STR_Device"), device.ControllerAddr ) );
                return false;
            }

            // If we got here, assume no problems
            return true;
        }

        /// <summary>
        /// Returns false on a failure confirmation, a timeout or an exception, and otherwise
        /// returns true. With no usable port nothing is sent and true is returned.
        /// </summary>
        private Boolean SendArmToController(Boolean enable)
        {
            // A failure confirmation counts only when arming; for a disarm the reply header is
            // read but not checked. Arming sends a disarm first and then the arm message.
            if (comPort != null && comPort.hasValidComPort)
            {
                byte[] data;
                byte[] reply = new byte[10];

                Log.InfoFormat("Send PowerEnable({0}) to FireTEK Controller...", enable ? "ARM" : "DISARM");

                try
                {
                    if (enable == true)
                    {
                        // Arming clears any stale input before the preliminary disarm. The
                        // disarm's own reply is not read, and the DiscardInBuffer before the
                        // second send drops it, so the header read below belongs to the last
                        // message.
                        comPort.ComPort.DiscardInBuffer();

                        // For some reason arming doesn't really take..say 50% of the time.
                        // So we're going to Disarm, then ARM to make sure it takes
                        data = comPort.CreatePowerEnableMsg(false);
                        comPort.Send(data);
                    }
                    
                    //send correct message
                    comPort.ComPort.DiscardInBuffer();
                    // This is the requested message: arm when enable is true, and a single disarm
                    // when it is false.
                    data = comPort.CreatePowerEnableMsg(enable);
                    comPort.Send(data);

                    //Read response
                    comPort.ReadFTEKHeader(reply);
                    // A header read that times out throws TimeoutException, which is handled below
                    // by returning false.
                    if (enable == true && reply[0] == comPort.ConfirmFailed)
                    {
                        Log.Warn("ARM FAILED from Controller.");
                        return false;
                    }

                    /* The "success" message doesn't mean you're ARMED.  It just means the       */
                    /*      system knows its supposed to ARM at the end of the system check      */
                }
                catch (ThreadAbortException)
                {
                    // Looks like the application wants to unlock the coms
                    // re-throw this thread abort exception so that the finally code will execute
                    throw;
                }
                catch (TimeoutException)
                {
                    Log.Warn("ARM timed out!");
                    return false;
                }
                catch (Exception ex)
                {
                    Log.Warn("ARM - threw an exception!", ex);
                    parentForm.uiComProblems(ex);
                    return false;
                }
            }

            return true;
        }

        // For shorting matrix interrogation, return a char that represents an individual mod pin
        private string GetMatrixAChar(byte channel)
        {
            // Maps a 2-bit channel value from a MatrixShortA reply to one display character: 1
            // gives "!", 2 gives "x", 3 gives "X", and 0 gives "0".
            if (channel == 1)                       //60OHM
                return "!";
            else if (channel == 2)                  //1.5HM
                return "x";
            else if (channel == 3)                  //.5HM
                return "X";
            else
                return "0";
        }

        /// <summary>
        /// Maps a 1-bit channel value from a MatrixShortB reply: 1 gives "X" and 0 gives "0".
        /// </summary>
        private string GetMatrixBChar(byte channel)
        {
            if (channel == 1)                       //MATRIX Short
                return "X";
            else                                    //No Short
                return "0";
        }


        //
        //  SCAN COMMANDS
        //
        public void ScanModules()
        {
            // Make sure we aren't already running a long operation
            if (scanInProgress == false)
            {
                // A scan is refused while any other state, including playback or pause, is active.
                // A request made while a scan is already running is ignored without a message.
                if (currentState != FTEKStates.Waiting)
                {
                    AddLineToList(parentForm.rmGetString("STR_SystemBusyNoScan"));
                    return;
                }
                // scanInProgress is set before the state changes, so ScanModulesComplete returns
                // null from this point until the worker has finished.
                scanInProgress = true;
                SetState(FTEKStates.ScanModules);
            }
        }

        public void ScanModules(List<int> modules)
        {
            // The module list is ignored; the interrogation always covers whatever the master
            // reports.
            ScanModules();
        }

        public ScanCompare ScanModulesComplete()
        {
            // Polled by the caller until it stops returning null. The object returned is the
            // shared ModulesAndPins, which the next scan or compare resets and refills.
            if (scanInProgress == true)
            {
                return null;
            }
            else
            {
                return ModulesAndPins;
            }
        }

        public void ScriptCompare()
        {
            // Make sure we aren't already running a long operation
            if (scanInProgress == false)
            {
                if (currentState != FTEKStates.Waiting)
                {
                    AddLineToList(parentForm.rmGetString("STR_SystemBusyNoScan"));
                    return;
                }
                scanInProgress = true;
                SetState(FTEKStates.ScriptCompare);
            }
        }

        /// <summary>
        /// Same polling rule as ScanModulesComplete, returning the same shared object once the
        /// compare has run.
        /// </summary>
        public ScanCompare ScriptCompareComplete()
        {
            if (scanInProgress == true)
                return null;

            return ModulesAndPins;
        }

        public ComPortStatus TestConnection()
        {
            return ComPortStatus.COM_OK;
        }

        public void DoScanModules()
        {
            // Runs on the worker thread. The two guards post a list message and return, and DoWork
            // then clears scanInProgress as usual.
            if( comPort.hasValidComPort == false )
            {
                AddLineToList(parentForm.rmGetString("STR_ComPortNotOpen"));
                return;  // Not equiped
            }

            if (fieldMaster == null)
            {
                AddLineToList(parentForm.rmGetString("STR_FCNotInit"));
                return;  // No controller
            }

            byte[] data;
            int TotalModules = 0;
            int TotalPins = 0;

            // set internal flag for update module(s) status
            bool moduleA = false,
                moduleB = false,
                moduleC = false,
                moduleD = false;


            // An interrogation is one request followed by a stream of replies. Each reply starts
            // with a header whose byte 3 gives the message type, and the length of the rest of the
            // reply depends on that type.
            Log.Info("Send INTERROGATION to FireTEK Controller...");
            Boolean inInterrogation = true;
            try
            {
                // Set DS and STB pins for all modules on board as LOW
                ModulesAndPins.InitScan();

                // Clears bytes already waiting, such as replies to earlier messages, so they are
                // not read as the first interrogation reply.
                comPort.ComPort.DiscardInBuffer();
                data = comPort.CreateInterrogationMsg(fieldMaster.SystemState);
                comPort.Send(data);
                // The loop has no count limit. It ends only on a Nack or an InterrogationMode
                // reply, or when a read throws, for example a timeout. A reply of any other type
                // reads nothing beyond its header.
                while (inInterrogation)
                {
                    // A fresh 30-byte buffer for each reply. The longest reply, MatrixShortA,
                    // fills indexes 0 through 28.
                    byte[] status = new byte[30];

                    // Read the reply
                    comPort.ReadFTEKHeader(status);

                    // Decide what's going on
                    if (status[3] == (int)FTEKRxMsg.Nack)
                    {
                        // Report Error, Try and exit interrogation
                        comPort.ReadFully(status, 4, 3);
                        // The Nack body is three bytes at indexes 4 to 6. The first two are the
                        // error bytes, and the third is read but not used.
                        byte errA = status[4];
                        byte errB = status[5];
                        ReportError("Interrogating FireTEK Devices", errA, errB);
                        inInterrogation = false;
                    }
                    else if (status[3] == (int)FTEKRxMsg.Status)
                    {
                        // Read more of header/packet
                        comPort.ReadFully(status, 4, 6);

                        // We are looking at a device status packet
                        FTEKDeviceStatus device = new FTEKDeviceStatus();

                        // The header plus six more bytes fill indexes 0 to 9, which is the status
                        // packet that DecodeStatusReply reads.
                        device.DecodeStatusReply(status);
                        Log.InfoFormat("INTERROGATION - Found Device {0} with status: ", device.ControllerAddr);
                        ReportStatus(device);


                    }
                    else if (status[3] == (int)FTEKRxMsg.MatrixShortA)
                    {
                        // Read the rest of the packet 
                        comPort.ReadFully(status, 4, 25);

                        // The packet has 25 bytes after the header. The loop decodes every second
                        // byte from index 4, one byte per pin row, with twelve rows in all. Each
                        // byte packs four 2-bit fields, highest bits first, one field per module.
                        // For example, 0xB4 (1011 0100) gives A=2, B=3, C=1 and D=0, and the row
                        // shows "xX!0".
                        string MatrixStringA = "";
                        byte channelA;
                        byte channelB;
                        byte channelC;
                        byte channelD;

                        // The flags are reset for each packet. They stop AddModule and
                        // TotalModules from repeating for a module only within this one packet.
                        moduleA = false;
                        moduleB = false;
                        moduleC = false;
                        moduleD = false;

                        // i goes 0, 2, ..., 22, so i/2 is the 0-based pin row from 0 to 11.
                        for (int i = 0; i < 24; i += 2)
                        {
                            // Find just the 2-bit value for each channel
                            channelA = (byte)((status[4 + i] & 0xC0) >> 6);
                            channelB = (byte)((status[4 + i] & 0x30) >> 4);
                            channelC = (byte)((status[4 + i] & 0x0C) >> 2);
                            channelD = (byte)(status[4 + i] & 0x03);

                            // Init Matrix A if we need to, add the current module
                            // If this channel is needed do this once
                            if (channelA > 1)
                            {
                                // A value of 2 or 3 marks the pin as loaded. The first loaded pin
                                // of a module in this packet also adds that module with 12 pins.
                                if (moduleA == false)
                                {
                                    moduleA = true;
                                    ModulesAndPins.AddModule(1, 12);
                                    TotalModules++;
                                }

                                // Index is 0-based, so divide i by two
                                ModulesAndPins.Modules[1].SetPinStatus( (i/2), PinStatus.ScanPinStatus.PinLoaded);
                                // TotalPins counts each loaded channel decoded, so it grows again
                                // if the same pin appears in a later packet.
                                TotalPins++;
                            }


                            if (channelB > 1)
                            {
                                if (moduleB == false)
                                {
                                    moduleB = true;
                                    ModulesAndPins.AddModule(2, 12);
                                    TotalModules++;
                                }
                                // Index is 0 based, so divide i by two
                                ModulesAndPins.Modules[2].SetPinStatus((i / 2), PinStatus.ScanPinStatus.PinLoaded);
                                TotalPins++;
                            }


                            if (channelC > 1)
                            {
                                if (moduleC == false)
                                {
                                    moduleC = true;
                                    ModulesAndPins.AddModule(3, 12);
                                    TotalModules++;
                                }
                                // Index is 0 based, so divide i by two
                                ModulesAndPins.Modules[3].SetPinStatus((i / 2), PinStatus.ScanPinStatus.PinLoaded);
                                TotalPins++;
                            }


                            if (channelD > 1)
                            {
                                if (moduleD == false)
                                {
                                    moduleD = true;
                                    ModulesAndPins.AddModule(4, 12);
                                    TotalModules++;
                                }
                                // Index is 0 based, so divide i by two
                                ModulesAndPins.Modules[4].SetPinStatus((i / 2), PinStatus.ScanPinStatus.PinLoaded);
                                TotalPins++;
                            }

                            // This is the bitmap we have returned
                            MatrixStringA = MatrixStringA + GetMatrixAChar(channelA);
                            MatrixStringA = MatrixStringA + GetMatrixAChar(channelB);
                            MatrixStringA = MatrixStringA + GetMatrixAChar(channelC);
                            MatrixStringA = MatrixStringA + GetMatrixAChar(channelD);
                            // Each row adds four characters, modules A to D, and a line break, so
                            // the list entry is a 12-line grid.
                            MatrixStringA = MatrixStringA + System.Environment.NewLine;
                        }

                        // The whole grid goes to the list as one entry.
                        AddLineToList(String.Format("{0}", MatrixStringA));
                        MatrixStringA = "";
                    }
                    else if (status[3] == (int)FTEKRxMsg.MatrixShortB)
                    {
                        // Read the rest of the packet and expect a end of msg
                        comPort.ReadFully(status, 4, 13);

                        // The packet has 13 bytes after the header. Twelve of them, at indexes 4
                        // to 15, are one per pin row, and only the top four bits are used, one bit
                        // per module. For example, 0xA0 (1010 0000) gives A=1, B=0, C=1 and D=0,
                        // which displays as "X0X0".
                        string MatrixStringB = "";
                        byte channelA;
                        byte channelB;
                        byte channelC;
                        byte channelD;

                        moduleA = false;
                        moduleB = false;
                        moduleC = false;
                        moduleD = false;

                        // Unlike the A matrix, every byte is decoded here, stepping i by 1.
                        for (int i = 0; i < 12; ++i)
                        {
                            // Find just the 1-bit value for each channel
                            // Only the upper 4 bits are used, the lower 4 bits of the byte are not used
                            channelA = (byte)((status[4 + i] & 0x80) >> 7);
                            channelB = (byte)((status[4 + i] & 0x40) >> 6);
                            channelC = (byte)((status[4 + i] & 0x20) >> 5);
                            channelD = (byte)((status[4 + i] & 0x10) >> 4);

                            // Each channel here holds the single bit taken from its position in
                            // the byte.
                            if (channelA > 1)
                            {
                                if (moduleA == false)
                                {
                                    moduleA = true;
                                    ModulesAndPins.AddModule(1, 12);
                                    TotalModules++;
                                }
                                ModulesAndPins.Modules[1].SetPinStatus((i / 2), PinStatus.ScanPinStatus.PinLoaded);
                                TotalPins++;
                            }
                            if (channelB > 1)
                            {
                                if (moduleB == false)
                                {
                                    moduleB = true;
                                    ModulesAndPins.AddModule(2, 12);
                                    TotalModules++;
                                }
                                ModulesAndPins.Modules[2].SetPinStatus((i / 2), PinStatus.ScanPinStatus.PinLoaded);
                                TotalPins++;
                            }
                            if (channelC > 1)
                            {
                                if (moduleC == false)
                                {
                                    moduleC = true;
                                    ModulesAndPins.AddModule(3, 12);
                                    TotalModules++;
                                }
                                ModulesAndPins.Modules[3].SetPinStatus((i / 2), PinStatus.ScanPinStatus.PinLoaded);
                                TotalPins++;
                            }
                            if (channelD > 1)
                            {
                                if (moduleD == false)
                                {
                                    moduleD = true;
                                    ModulesAndPins.AddModule(4, 12);
                                    TotalModules++;
                                }
                                ModulesAndPins.Modules[4].SetPinStatus((i / 2), PinStatus.ScanPinStatus.PinLoaded);
                                TotalPins++;
                            }

                            // This is the bitmap we have returned
                            MatrixStringB = MatrixStringB + GetMatrixBChar(channelA);
                            MatrixStringB = MatrixStringB + GetMatrixBChar(channelB);
                            MatrixStringB = MatrixStringB + GetMatrixBChar(channelC);
                            MatrixStringB = MatrixStringB + GetMatrixBChar(channelD);
                            MatrixStringB = MatrixStringB + System.Environment.NewLine;
                        }

                        // Posted as a single multi-line list entry, like the A matrix.
                        AddLineToList(String.Format("{0}", MatrixStringB));
                        MatrixStringB = "";
                    }
                    else if (status[3] == (int)FTEKRxMsg.InterrogationMode)
                    {
                        // Read the the end of msg
                        comPort.ReadFully(status, 4, 1);

                        // We are actually done here!
                        inInterrogation = false;
                    }
                }

            }
            catch (ThreadAbortException)
            {
                // Looks like the application wants to unlock the coms
                // re-throw this thread abort exception so that the finally code will execute
                throw;
            }
            catch (TimeoutException)
            {
                // A timeout or other exception ends the scan without posting totals. Any modules
                // already added stay in ModulesAndPins.
                Log.Warn("Interrogation timed out!");
                AddLineToList(String.Format("{0} {1} {2}", parentForm.rmGetString("STR_TimeOut"), parentForm.rmGetString("STR_Querying"), parentForm.rmGetString("STR_FTMaster")));
                return;
            }
            catch (Exception ex)
            {
                Log.Warn("Interrogation - threw an exception!", ex);
                AddLineToList(String.Format("{0} {1} {2}", parentForm.rmGetString("STR_Exception"), parentForm.rmGetString("STR_Querying"), parentForm.rmGetString("STR_FTMaster")));
                AddLineToList(ex.ToString());
                parentForm.uiComProblems(ex);
                return;
            }

            // The totals are posted only after a clean end, that is a Nack or an InterrogationMode
            // reply.
            AddLineToList(string.Format("{0}: {1}", parentForm.rmGetString("STR_TotalModFound"), TotalModules));
            AddLineToList(string.Format("{0}: {1}", parentForm.rmGetString("STR_TotalPinFound"), TotalPins));
        }

        public void DoScriptCompare()
        {
            if (comPort.hasValidComPort == false)
            {
                AddLineToList(parentForm.rmGetString("STR_ComPortNotOpen"));
                return;  // Not equiped
            }

            // The bar maximum is MAX_MODULE, but the bar is advanced once per script line, and
            // both bar settings are reset when the method ends.
            parentForm.uiSetProgressBarMax(MAX_MODULE);

            // We need to just add the current script nodes/pins up
            lock (firingScriptLock)
            {
                // Runs under the script lock, so a download cannot replace firingScript while the
                // script's modules and pins are being marked.
                ModulesAndPins.InitCompare();

                for (int i = 0; firingScript != null && i < firingScript.Count; i++)
                {
                    parentForm.uiSetProgressBarIncrement(1);

                    // Fill in the matrix using the nodepin for manual activation
                    ScriptFile.BraleLioLine cmd = firingScript[i];
                    byte mod = (byte)cmd.MODULE;
                    // Script pins are 1-based and ScanCompare indexes are 0-based. For example,
                    // PIN 12 marks index 11, and PIN 0 stays at index 0.
                    byte pin = (byte)((cmd.PIN == 0) ? 0 : (cmd.PIN - 1));

                    // Modules named in the script but not found by a scan are added here with
                    // MaxPin() pins, so that they can still be marked.
                    if (ModulesAndPins.Modules.ContainsKey(mod) == false)
                    {
                        ModulesAndPins.AddModule(mod, MaxPin());
                    }
                    ModulesAndPins.Modules[mod].Status = ModuleStatus.ScanModuleStatus.ModuleInScript;
                    // SetPinScriptStatus returns false for a pin outside the module. The list
                    // message shows the module in hex and the pin as the 0-based index.
                    if (ModulesAndPins.Modules[mod].SetPinScriptStatus(pin, PinStatus.ScanScriptStatus.PinInScript) == false)
                    {
                        AddLineToList(string.Format("{0} {1:X2} {2} {3} {4}!", parentForm.rmGetString("STR_Module"), mod, parentForm.rmGetString("STR_Pin"), pin, parentForm.rmGetString("STR_OutOfRange")));
                    }
                }
            }

            parentForm.uiProgressLabel("");
            parentForm.uiSetProgressBarMax(0);
        }

        private void FireSingle(byte mod, byte pin)
        {
            // Without a port or a master the call returns silently, and nothing at all is posted
            // to the status line.
            if (comPort.hasValidComPort == false)
            {   // Not equiped
                return;
            }
            
            if (fieldMaster == null)
            {   // No controller
                return;
            }

            byte[] data;
            byte[] status;

            Log.InfoFormat("Send FireSingle({0:X2}:{1:X2}) to FireTEK Controller...", mod, pin);
            try
            {
                // Lock this for a bit
                lock (firingLock)
                {
                    // Holding firingLock pairs this send with its one-byte reply, so a cue fired
                    // at the same moment cannot take the reply.
                    status = new byte[10];

                    try
                    {
                        data = comPort.CreateManualActivationMsg(fieldMaster.ControllerAddr, mod, pin);
                        comPort.Send(data);
                        // SerialPort.Read blocks until at least one byte arrives or ReadTimeout
                        // elapses; in the second case it throws TimeoutException, which is caught
                        // below.
                        comPort.ComPort.Read(status, 0, 1);

                        // We either got an ACK or NACK
                        if (status[0] == comPort.ConfirmFailed)
                        {
                            Log.Warn("Manual Fire FAILED from Controller.");
                            parentForm.uiStatus3(String.Format("{0} {1:X2}:{2:X2}", parentForm.rmGetString("STR_Failed"), mod, pin));
                            return;
                        }
                    }
                    catch (ThreadAbortException)
                    {
                        // Looks like the application wants to unlock the coms
                        // re-throw this thread abort exception so that the finally code will execute
                        throw;
                    }
                    catch (TimeoutException)
                    {
                        Log.Warn("FIRE PIN timed out!");
                        parentForm.uiStatus3(String.Format("{0} {1:X2}:{2:X2}", parentForm.rmGetString("STR_Failed"), mod, pin));
                        return;
                    }
                }

                // Reached only when a reply byte arrived that was not ConfirmFailed. The failure
                // paths above return from inside the lock, and leaving the lock block releases the
                // lock.
                parentForm.uiStatus3(String.Format("Fired {0:X2}:{1:X2}", mod, pin));
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("!EXCEPTION: FireSingle {0:X2}:{1:X2} - {2}", mod, pin, ex.Message);
                parentForm.uiStatus3(String.Format("{0} {1:X2}:{2:X2}", parentForm.rmGetString("STR_Failed"), mod, pin));
                parentForm.uiComProblems(ex);
            }
        }

        /// <summary>
        /// Fires one script line. Hold fire and a line's lockout skip it without any message.
        /// Returns whether the cue fired.
        /// </summary>
        private Boolean FireCue(ScriptFile.BraleLioLine fdl)
        {
            if (comPort.hasValidComPort == false)
            {   // Not equiped
                return false;
            }

            // Hold fire and LOCKED lines return false before anything is sent. The callers still
            // advance past such a line, so playback skips it and does not wait on it.
            if (systemHoldFire == true) return false;
            if (fdl.LOCKED == true) return false;

            byte[] data;
            byte[] status = new byte[10];
            // MODULE and PIN go to the hardware as they are, with no conversion from 1-based to
            // 0-based.
            byte mod = (byte)fdl.MODULE;
            byte pin = (byte)fdl.PIN;

            try
            {
                // Lock this for a bit
                lock (firingLock)
                {
                    // Only the send and the reply read are under firingLock. The status text is
                    // posted after the lock has been released.
                    data = comPort.CreateManualActivationMsg(fieldMaster.ControllerAddr, mod, pin);
                    comPort.Send(data);
                    // FIRED is set once a reply byte arrives that is not a failure confirmation.
                    comPort.ComPort.Read(status, 0, 1);
                }

                // Any byte other than ConfirmFailed counts as success.
                if (status[0] == comPort.ConfirmFailed)
                {
                    parentForm.uiStatus3(String.Format("{0} {1:X2}:{2:X2}", parentForm.rmGetString("STR_Failed"), mod, pin));
                    return false;
                }

                // Status workspace variables
                fdl.FIRED = true;
                parentForm.uiStatus3(String.Format("{0} {1:X2}:{2:X2}", parentForm.rmGetString("STR_Fired"), mod, pin));
                return true;
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("!EXCEPTION: FireCue {0:X2}:{1:X2} - {2}", mod, pin, ex.Message);
                parentForm.uiStatus3(String.Format("{0} {1:X2}:{2:X2}", parentForm.rmGetString("STR_Failed"), mod, pin));
                parentForm.uiComProblems(ex);
                return false;
            }
        }

        /// <summary>
        /// Called on the worker in the Playing state. It fires every cue whose time has come and
        /// returns the wait in milliseconds until the next cue, or -1 when none is left. For
        /// example, with cues at 1000 and 1500 and the clock at 1200: the first wait is -200, so
        /// cue 1000 fires and the index moves on; the next wait is 300, which is returned. With the
        /// clock at 1600, the second wait is clamped to 0 and cue 1500 fires too.
        /// </summary>
        private int PlayNextCue()
        {
            ScriptFile.BraleLioLine nextCommand = null;
            int firingTimeMS = -1;

            // Find the next command that hasn't fired
            while (firingTimeMS <= 0)
            {
                // Only reading the current line and working out the wait are done under the script
                // lock. Firing and advancing happen after the lock is released.
                lock (firingScriptLock)
                {
                    // Set our next action to the appropriate state
                    nextCommand = GetCurrentFiringCommand();
                    // The current line is taken even if it is LOCKED. FireCue then refuses it, and
                    // the advance below moves past it.
                    if (nextCommand == null)
                    {
                        return -1;  // Done with script & macros
                    }

                    // Check to see how long to wait
                    firingTimeMS = (int)(nextCommand.MS - clock.GetTimeMS());
                }

                // Make sure we don't wait negative time (which means fire in the past)
                if (firingTimeMS <= 1)
                {
                    if (FireCue(nextCommand))
                        parentForm.uiStatus3(String.Format("{0} {1} {2}", parentForm.rmGetString("STR_Fired"), parentForm.rmGetString("STR_Cue"), nextCommand.CUE));

                    // Advancing skips LOCKED lines. At the end of the script it parks the index at
                    // Count, so the last cue is not fired on the next pass.
                    nextCommand = AdvanceToNextFiringCommand();
                    
                    // Were there any more commands for ME?
                    if (nextCommand == null)
                    {
                        return -1;
                    }
                    else
                    {
                        // A cue that is already overdue is clamped to 0, which keeps the loop
                        // running and fires it on the next pass.
                        firingTimeMS = (int)(nextCommand.MS - clock.GetTimeMS());
                        if (firingTimeMS < 0)
                            firingTimeMS = 0;
                    }
                }
                // We have to wait more
            }
            // Always at least 1 here, since the loop only ends on a positive wait, so the Playing
            // case never waits 0 ms.
            return firingTimeMS;
        }

        public string GetComPort()
        {
            // Reports the configured name only while the port is open; otherwise it shows the
            // localized "no coms" text.
            if (comPort.ComPort.IsOpen)
            {
                return comPort.cpPortName;
            }
            return parentForm.rmGetString("STR_NoComs");
        }

        public UIComportStatus GetComPortStatus()
        {
            return UIComportStatus.Closed;
        }

        public int[] GetFiredIndexes()
        {
            return null;
        }

        /// <summary>
        /// Inverts the first two bytes and ignores any others. For example, {0x0F, 0xF0} becomes
        /// {0xF0, 0x0F}.
        /// </summary>
        private byte[] FlipPinBits(byte[] data)
        {
            byte[] ret = new byte[2];
            ret[0] = (byte)(data[0] ^ 0xFF);
            ret[1] = (byte)(data[1] ^ 0xFF);
            return ret;
        }

        /// <summary>
        /// Lists the 0-based positions of the set bits, lowest first, each followed by a space. For
        /// example, 0x0005 gives "0 2 ". A negative value includes bit 15.
        /// </summary>
        private string PinStatusToPinList(short pins)
        {
            string ret = "";
            short mask;

            for (int i = 0; i < 16; i++)
            {
                mask = (short)(1 << i);
                if ((pins & mask) != 0)
                {
                    ret += i.ToString() + " ";
                }
            }

            return ret;
        }

        private string PinStatusToString(short pins)
        {
            // Convert.ToString on a short gives 16 two's-complement digits for a negative value
            // and pads nothing, so only positive values need the left-padding below. For example,
            // 5 becomes "0000000000000101".
            string ret = System.Convert.ToString(pins, 2);
            while (ret.Length < 16) ret = "0" + ret;
            return ret;
        }

        /// <summary>
        /// Inverts the two bytes, then writes each one as eight binary digits, first byte first.
        /// For example, {0xFE, 0xFF} gives "0000000100000000".
        /// </summary>
        private string PinStatusToString(byte[] data)
        {
            string ret = string.Empty;
            byte[] flippedData = FlipPinBits(data);
            string bin;

            foreach (byte hex in flippedData)
            {
                // Convert byte to 8 digit binary equavelent
                bin = Convert.ToString(hex, 2);
                while (bin.Length < 8) bin = "0" + bin;

                // Add it to the output string
                ret = ret + bin;
            }

            return ret;
        }

        /// <summary>
        /// Counts the set bits after inversion, which equals the number of zero bits in the
        /// original two bytes. For example, {0xFE, 0xFF} gives 1.
        /// </summary>
        private int PinStatusToCount(byte[] data)
        {
            int ret = 0;
            byte[] flippedData = FlipPinBits(data);
            int i;
            // Count the set bits of each byte
            foreach (byte hex in flippedData)
            {
                for (i = 0; i < 8; i++)
                {
                    if (((hex >> i) & 0x01) == 1) ret = ret + 1;
                }
            }

            return ret;
        }

        //
        // BASIC DATA ROUTINES TO/FROM COM PORT
        //
        public string[] GetSerialPorts()
        {
            return SerialPort.GetPortNames();
        }


        //
        // FIRING AND STATUS COMMANDS
        //
        // Functions to download a script
        public void DownloadScriptToController(List<ScriptFile.BraleLioLine> theScript)
        {
            // Always replaces the playback script. It programs the hardware only when a port is
            // valid and the system is not armed; otherwise it only stores the script and wakes the
            // worker.
            lock (firingScriptLock)
            {
                // Make a copy of this list since the source could be edited during the download process
                firingScript = new List<ScriptFile.BraleLioLine>(theScript);
                // Keeps the playback index valid for a shorter script by clamping it to Count,
                // which means the end. A longer script keeps the index as it was.
                if (currentFiringIndex > firingScript.Count)
                    currentFiringIndex = firingScript.Count;

                // An armed system is never reprogrammed, and scriptIsLoaded then keeps its
                // previous value.
                if (comPort.hasValidComPort == true && isARMED() == false)
                {

                    // Software has to be lock flags clear to download too..
                    scriptIsLoaded = false;

                    // First disable joinedness state
                    comPort.Send(comPort.CreateJoinMsg(false));
                    // Joining is disabled before programming. If this exchange fails, the method
                    // returns with scriptIsLoaded still false.
                    FTEKDeviceStatus device = comPort.ReceiveStatusMsg();

                    // Did our reads go OK?
                    if (device.Timeout == true || device.ErrorA > 0 || device.ErrorB > 0 || device.ReadExcept != null)
                    {
                        Log.WarnFormat("JOIN DISABLE : Had a problem starting script download to device {0}!", device.ControllerAddr);
                        AddLineToList( string.Format("{0} {1} {2}!", parentForm.rmGetString("STR_Error"), parentForm.rmGetString("STR_Downloading"), device.ControllerAddr ));
                        return;
                    }

                    // Collect up all the controllers
                    Dictionary<byte, List<ScriptFile.BraleLioLine>> Controllers = new Dictionary<byte, List<ScriptFile.BraleLioLine>>();
                    // Groups the lines by controller number, keeping each group in script order.
                    // CONTROLLER text that does not parse as a byte goes to controller 0; for
                    // example, "300" is out of byte range and becomes 0.
                    foreach (ScriptFile.BraleLioLine line in firingScript)
                    {
                        byte key;
                        // The same parse is repeated for each line below, so a line's group key
                        // and the controller byte in its message always agree.
                        if( byte.TryParse(line.CONTROLLER, out key) == false )
                        {
                            key = 0;
                        }
                        if (Controllers.ContainsKey(key) == false)
                        {
                            Controllers.Add(key, new List<ScriptFile.BraleLioLine>());
                        }

                        List<ScriptFile.BraleLioLine> script = Controllers[key];
                        script.Add(line);
                    }



                    // Start programming process per controller/slave
                    byte[] data;
                    byte[] finishData;

                    Log.Info("STARTING SCRIPT DOWNLOAD TO FIRETEK CONTROLLERS");
                    // The bar maximum is the total number of lines, and the bar is advanced once
                    // per line across all controllers.
                    parentForm.uiSetProgressBarMax(firingScript.Count());
                    foreach (KeyValuePair<byte, List<ScriptFile.BraleLioLine>> controllerLines in Controllers)
                    {
                        //send commands to master
                        foreach (ScriptFile.BraleLioLine scriptLine in controllerLines.Value)
                        {
                            parentForm.uiSetProgressBarIncrement(1);

                            byte controller;
                            if( byte.TryParse(scriptLine.CONTROLLER, out controller) == false )
                            {
                                controller = 0;
                            }

                            // Send Firing Line cmds
                            data = comPort.CreateProgrammingMsg(controller, (byte)scriptLine.MODULE, (byte)scriptLine.PIN, false, scriptLine.MS, 0x00, scriptLine.PresetLocks);
                            // Written straight to the SerialPort rather than through Send. The log
                            // below reads 13 bytes, so the programming message must be at least
                            // that long.
                            comPort.ComPort.Write(data, 0, data.Count());
                            Log.DebugFormat("SENDING PROGRAMMING : {0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2} {6:X2} {7:X2} {8:X2} {9:X2} {10:X2} {11:X2} {12:X2} for Rail/Pin {13}/{14} at {15} ms",
                                data[0],  // SOH
                                data[1],  // MessageID
                                data[2],  // NB
                                data[3],  // Controller
                                data[4],  // Rail
                                data[5],  // Pin
                                data[6],  // Match
                                data[7],  // Time_HH
                                data[8],  // Time_HL
                                data[9],  // Time_LH
                                data[10], // Time_LL
                                data[11], // Lightgates
                                data[12], // Checksum
                                scriptLine.MODULE,
                                scriptLine.PIN,
                                scriptLine.MS
                                );

                            // Each line must be acknowledged before the next is sent. The first
                            // failure stops the whole download, and controllers that come later in
                            // the grouping are not programmed.
                            device = comPort.ReceiveStatusMsg();

                            // Did our reads go OK?
                            if (device.Timeout == true || device.ErrorA > 0 || device.ErrorB > 0 || device.ReadExcept != null)
                            {
                                Log.WarnFormat("SENDING PROGRAM : Had a problem sending script to device {0}!", scriptLine.CONTROLLER);
                                AddLineToList( String.Format("{0} {1} {2}!", parentForm.rmGetString("STR_Error"), parentForm.rmGetString("STR_Downloading"), scriptLine.CONTROLLER) );
                                return;
                            }
                        }


                        // Send FinishProgramming    
                        finishData = comPort.CreateFinishProgrammingMsg(controllerLines.Key, 0x00, (byte)controllerLines.Value.Count, 0x00, 0x00, 0x00);
                        // Ends programming for this controller. Its count is the number of lines
                        // in the group, cast to a byte.
                        comPort.ComPort.Write(finishData, 0, finishData.Count());

                        Log.DebugFormat("FINISH PROGRAMMING : {0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2} {6:X2} {7:X2} {8:X2} {9:X2} {10:X2} ",
                                finishData[0],  // SOH
                                finishData[1],  // MessageID
                                finishData[2],  // NB
                                finishData[3],  // Controller
                                finishData[4],  // FinalLineNumber
                                finishData[5],  // HH
                                finishData[6],  // HL
                                finishData[7],  // LH
                                finishData[8],  // LL
                                finishData[9],  // FinalLine   
                                finishData[10]  // Checksum
                            );

                        device = comPort.ReceiveStatusMsg();

                        // Did our reads go OK?
                        if (device.Timeout == true || device.ErrorA > 0 || device.ErrorB > 0 || device.ReadExcept != null)
                        {
                            Log.WarnFormat("FINISH PROGRAM : Had a problem confirming script to device {0}!", device.ControllerAddr);
                            AddLineToList( string.Format("{0} {1} {2}!", parentForm.rmGetString("STR_Error"), parentForm.rmGetString("STR_Downloading"), device.ControllerAddr ));
                            return;
                        }

                        Log.InfoFormat("FINISH PROGRAM : Success sending script to device {0}", device.ControllerAddr);
                    }

                    // Reached only when every group was programmed and confirmed.
                    AddLineToList( String.Format("{0} {1}", parentForm.rmGetString("STR_Downloading"), parentForm.rmGetString("STR_Complete")) );
                    scriptIsLoaded = true;
                }
            }
            // Wakes the worker so that, in the Playing state, the wait is worked out again against
            // the new script. Each early return above leaves the method without this Set.
            waitHandle.Set();

        }

        //
        // FIRING SCRIPT ROUTINES
        //
        private ScriptFile.BraleLioLine GetCurrentFiringCommand()
        {
            // Returns the line at the index whether it is LOCKED or already FIRED, or null when
            // the index is at or past the end.
            if (firingScript == null)
                return null;

            ScriptFile.BraleLioLine ret = null;
            if (currentFiringIndex < firingScript.Count)
                ret = firingScript[currentFiringIndex];

            return ret;
        }

        /// <summary>
        /// Moves forward to the next line that is not locked and returns it. When none is left, it
        /// returns null and the index moves past the end, so the last cue is not fired again.
        /// </summary>
        private ScriptFile.BraleLioLine AdvanceToNextFiringCommand()
        {
            if (firingScript == null)
                return null;

            ScriptFile.BraleLioLine ret = null;
            while (currentFiringIndex < (firingScript.Count - 1))
            {
                currentFiringIndex++;
                if (firingScript[currentFiringIndex].LOCKED == false)
                {
                    ret = firingScript[currentFiringIndex];
                    break;
                }
            }
            if (ret == null)
                currentFiringIndex = firingScript.Count;

            return ret;
        }

        /// <summary>
        /// Returns the line just before the index, which is the last line after the index has been
        /// parked at Count. It returns null when the index is 0.
        /// </summary>
        private ScriptFile.BraleLioLine GetPrevFiringCommand()
        {
            if (firingScript == null)
                return null;

            ScriptFile.BraleLioLine ret = null;
            // Step back to the cue that was fired last
            if (currentFiringIndex > 0)
                ret = firingScript[currentFiringIndex - 1];

            return ret;
        }

        /// <summary>
        /// Moves the index to the first line whose MS is at or after the given time. This relies on
        /// the script being in time order. For example, with MS values 0, 500 and 1200, a time of
        /// 600 gives index 2 and a time of 1300 gives 3, the end.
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
        /// Fires the current cue.  If there are more cues, advances the index pointer.
        /// Making this happen in the same lock will help avoid lockups since the GUI
        /// should not have to wait until the mutex is free before talking to the hardware.
        /// </summary>
        private Boolean FireCueThenAdvance()
        {
            Boolean ret = false;

            // Lock the script
            lock (firingScriptLock)
            {
                ScriptFile.BraleLioLine nextCommand = GetCurrentFiringCommand();
                // Only a line whose CONTROLLER equals myName is stepped. For any other line
                // nothing changes and false is returned, so repeated calls stay on that line.
                if (nextCommand != null && nextCommand.CONTROLLER == myName)
                {
                    if (FireCue(nextCommand))
                        parentForm.uiStatus3(String.Format("{0} {1} {2}", parentForm.rmGetString("STR_Fired"), parentForm.rmGetString("STR_Cue"), nextCommand.CUE));
                    
                    // Adjust the clock to the fired cue's time
                    clock.SyncTime(nextCommand.MS);

                    // The clock is set to the fired cue's time before advancing, so the countdown
                    // to the next cue's MS starts from the cue just fired.
                    nextCommand = AdvanceToNextFiringCommand();
                    if (nextCommand != null)
                    {
                        // True means another cue is waiting. The clock's end time is set to that
                        // cue and the clock is started, which feeds CountDownToNext.
                        ret = true;
                        // Set the PlayNext timming for the next cue
                        clock.SetEndTime(nextCommand.MS);
                        clock.Start();
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Fires the line before the index again. It does not move the index or touch the clock,
        /// and the same CONTROLLER check as step firing applies.
        /// </summary>
        private void RefireCurrentCue()
        {
            lock (firingScriptLock)
            {
                ScriptFile.BraleLioLine prevCommand = GetPrevFiringCommand();
                if (prevCommand != null && prevCommand.CONTROLLER == myName)
                {
                    if (FireCue(prevCommand))
                        parentForm.uiStatus3(String.Format("{0} {1} {2}", parentForm.rmGetString("STR_Fired"), parentForm.rmGetString("STR_Cue"), prevCommand.CUE));
                }
            }
        }

        // Private functions
        private void SetState(FTEKStates newState)
        {
            // Not atomic across threads. A state set from the GUI thread while the worker is
            // restoring previousState can be overwritten, and the ScanModules check on Waiting
            // reduces that chance.
            previousState = currentState;
            currentState = newState;
            waitHandle.Set();
        }

        // Functions to script or single fire
        public void PlayScript()
        {
            // The clock is started before the state change, so the start message sent by the
            // worker carries the running time.
            clock.Start();
            SetState(FTEKStates.Play);
        }

        public void PauseScript()
        {
            // The clock stops first, so cue times worked out afterwards stay frozen. The worker
            // sends the pause message and clears any macro window.
            clock.Pause();
            SetState(FTEKStates.Pause);
        }

        public void StopScript()
        {
            // The worker sends the stop message and disarms; the index is not rewound, and
            // ClearFired does that.
            clock.Stop();
            SetState(FTEKStates.Stop);
        }

        public bool FireCueAndAdvance()
        {
            return FireCueThenAdvance();
        }

        /// <summary>
        /// Macro cues by index are not supported here; macros are handled as time windows through
        /// PlayMacro(start, end).
        /// </summary>
        public bool FireMacroCue(int index)
        {
            return false;
        }

        public void RefireCue()
        {
            RefireCurrentCue();
        }

        public void PlayMacro(int id)
        {
            
        }

        /// <summary>
        /// Only stores the window. It takes effect once the worker is in Playing, where playback
        /// runs until the clock passes end and then pauses. It does not move the index to start.
        /// </summary>
        public void PlayMacro(long start, long end)
        {
            macroStartTime = start;
            macroEndTime = end;
        }

        public long GetMacroStartTime()
        {
            return macroStartTime;
        }

        /// <summary>
        /// Module and pin are cast to bytes and passed to FireSingle, with no range check.
        /// </summary>
        public void SetFirePin(UInt16 module, UInt16 pin)
        {
            FireSingle((byte)module, (byte)pin);
        }

        public bool isComPortOpen()
        {
            return comPort.ComPort.IsOpen;
        }

        public bool OpenComPort()
        {
            return InitComms();
        }

        public void CloseComPort()
        {
            // Closes the port but leaves the heartbeat timer enabled; the timer skips its ticks
            // while the port is not valid.
            comPort.Close();
        }

        public void SetHoldFire(bool hold)
        {
            systemHoldFire = hold;
        }

        public bool isHoldingFire()
        {
            return systemHoldFire;
        }

        /// <summary>
        /// systemARMED is cleared first, so it only ends up true when arming and
        /// SendArmToController returns true.
        /// </summary>
        public void SetArmed(bool armed)
        {
            // A failed call always posts the "arm system failed" message, even for a disarm. With
            // no usable port, SendArmToController returns true, so the flag simply follows the
            // request.
            systemARMED = false;
            if(SendArmToController(armed))
            {
                systemARMED = armed;
                return;
            }

            AddLineToList(String.Format("{0} {1}!", parentForm.rmGetString("STR_ArmSystem"), parentForm.rmGetString("STR_Failed")));
        }

        public bool isARMED()
        {
            return systemARMED;
        }

        public void PowerUp()
        {
        }

        public bool isPoweredUp()
        {
            // Power-up is not a separate step here, so this reports the armed flag.
            return systemARMED;
        }

        public bool isScriptFileLoaded()
        {
            return scriptIsLoaded;
        }

        // Clock Functions
        public string GetClockStringFromMS(long ms)
        {
            return ScriptFile.GetClockFromMS(ms);
        }

        public long GetClockMS()
        {
            return clock.GetTimeMS();
        }

        public void SetClockSync(long milliseconds)
        {
            // Moves both the clock and the playback index, so playback goes on from the first cue
            // at or after this time.
            clock.SyncTime(milliseconds);
            SetFiringIndexByTime(milliseconds);
        }

        public long CountDownToNext()
        {
            return clock.CountDownToNext();
        }

        // Firing Status
        public void ClearFired()
        {
            // Resets every line's FIRED flag and rewinds the index to the first line. Lockouts
            // stay as they were.
            if (firingScript == null)
                return;

            foreach (ScriptFile.BraleLioLine scriptLine in firingScript)
            {
                scriptLine.FIRED = false;
            }

            // The index goes back to 0 even if the first line is LOCKED. FireCue skips such a line
            // when it comes up.
            currentFiringIndex = 0;
        }

        // Firing lockouts
        public void SetPosLock(string pos, bool enable)
        {
            int targetPos = 0;

            Log.InfoFormat("Sending FireTEK Position Lock msg: {0} ({1}) - {2}", pos, targetPos, enable);
            byte[] data = comPort.CreateLockPosition((byte)targetPos, enable);
            comPort.Send(data);
        }

        public void SetModuleLock(string module, bool enable)
        {
            // Not in use
        }

        /// <summary>
        /// The mask byte is sent to the hardware unchanged, and no reply is read.
        /// </summary>
        public void SetPresetLock(byte mask)
        {
            Log.InfoFormat("Sending FireTEK Preset Lock msg: {0}", mask);
            byte[] data = comPort.CreateLockPresets(mask);
            comPort.Send(data);
        }

        public void ClearLockouts()
        {
            // Clears the software LOCKED flag on every line, which FireCue and
            // AdvanceToNextFiringCommand check. Nothing is sent to the hardware.
            if (firingScript == null)
                return;

            foreach (ScriptFile.BraleLioLine scriptLine in firingScript)
            {
                scriptLine.LOCKED = false;
            }
        }

        public void SetLockout(int index, bool enable)
        {
            // The index is not checked. An index outside the script throws from the List indexer,
            // and a null script throws as well.
            firingScript[index].LOCKED = enable;
        }

    }
}
