/*
 * Plays a firing script on a DMX-style output through OpenDMXComms, writing channel values at cue
 * times and running per-channel timers, fades and delayed starts. The constructor starts a
 * BackgroundWorker whose DoWork loop runs a small state machine (Play, Pause, Stop, ScanModules,
 * ScriptCompare, Cancel). On every pass it also services DeviceDurations, then sleeps on an
 * AutoResetEvent until the next cue or timer is due. Calls from the form either switch state
 * through SetState or fire cues directly, and each device handler that adds or clears a timed
 * channel sets that event so the worker recomputes its sleep. Cue lines are dispatched by TYPE
 * either to built-in device handlers that write fixed channel offsets from the line's MODULE, or
 * to a channel map the form supplies. Fired line indexes collect under a lock until the form
 * drains them, and a comms failure reported through ProgressChanged disarms and replaces the port
 * object.
 */
using System;
using System.Timers;
using System.Threading;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.Concurrent;
using log4net;

namespace BraleLio
{
    /// <summary>
    /// Members are reached from two threads: the caller's, through the public methods, and the
    /// worker's DoWork loop. firingScript and firedIndexes are guarded by locks, while the state
    /// fields, flags and cursor are plain fields written from both sides.
    /// </summary>
    class OpenDMXFieldController : IFieldController
    {
        ILog Log;
        Form1 parentForm;               // handle to the main form so we can call back with data
        string myName;

        /// <summary>
        /// Set by SetArmed and cleared by OpenDMXComms_ProgressChanged on a comms failure;
        /// disarming also stops all timed channels and switches to Stop.
        /// </summary>
        bool systemARMED = false;
        /// <summary>
        /// While true, FireCueLine returns before sending anything and without marking the line
        /// fired.
        /// </summary>
        bool systemHoldFire = false;
        /// <summary>
        /// Set by ScanModules and ScriptCompare before switching state, cleared by DoWork once the
        /// work has run; the ...Complete methods return null while it is true.
        /// </summary>
        bool scanInProgress = false;
        /// <summary>
        /// Reported as the port state by isComPortOpen only when the form is in com test mode;
        /// OpenComPort sets it and CloseComPort clears it.
        /// </summary>
        bool testComOpen = false;

        FCTypes comType;

        OpenDMXComms comPort;
        /// <summary>
        /// Last status reported through ProgressChanged; GetComPortStatus and TestConnection read
        /// it.
        /// </summary>
        FT_STATUS comPortStatus;

        /// <summary>
        /// Script time source; PlayCurrentCue compares each cue's MS against clock.GetTimeMS().
        /// </summary>
        Clock clock;
        List<ScriptFile.BraleLioLine> firingScript;
        /// <summary>
        /// Position in firingScript of the next cue to fire; a value equal to Count means past the
        /// end. AdvanceToNextFiringCommand, SetFiringIndexByTime and ClearFired move it, and
        /// DownloadScriptToController clamps it.
        /// </summary>
        int currentFiringIndex;
        /// <summary>
        /// INDEX values of lines fired since the last GetFiredIndexes call; every access locks on
        /// the list itself.
        /// </summary>
        List<int> firedIndexes;

        /// <summary>
        /// Result holder handed to the form by ScanModulesComplete and ScriptCompareComplete.
        /// </summary>
        ScanCompare ModulesAndPins = new ScanCompare();

        BackgroundWorker bgWorkerThread;
        /// <summary>
        /// The worker sleeps on this event, and Set wakes it early so a new state or timer takes
        /// effect at once. As an AutoResetEvent, a Set made while the worker is busy stays
        /// signalled, so the next WaitOne returns immediately.
        /// </summary>
        AutoResetEvent waitHandle = new AutoResetEvent(false);
        /// <summary>
        /// Written by SetState from caller threads and by DoWork itself when a one-shot state
        /// finishes.
        /// </summary>
        OpenDMXStates currentState;
        /// <summary>
        /// State current before the last SetState; ScanModules and ScriptCompare return to it after
        /// running.
        /// </summary>
        OpenDMXStates previousState;

        /// <summary>
        /// Per-channel timers keyed by DMX channel. DoWork reads them on every pass, and after two
        /// failing passes in a row it replaces this instance with a new one.
        /// </summary>
        DeviceDurations deviceDurations = new DeviceDurations();

        /// <summary>
        /// The worker is started here, so DoWork is already running before any script is
        /// downloaded; the port object is created but only opened later by OpenComPort.
        /// </summary>
        public OpenDMXFieldController(Form1 form, ILog log, FCTypes ctrlType)
        {
            myName = "";
            parentForm = form;
            Log = log;

            comType = ctrlType;
            clock = new Clock();

            firingScript = new List<ScriptFile.BraleLioLine>();
            firedIndexes = new List<int>();

            comPort = new OpenDMXComms(Log, comType);
            comPort.ProgressChanged += new ProgressChangedEventHandler(OpenDMXComms_ProgressChanged);

            bgWorkerThread = new BackgroundWorker();
            bgWorkerThread.DoWork += new DoWorkEventHandler(DoWork);
            bgWorkerThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(RunWorkerCompleted);
            bgWorkerThread.WorkerSupportsCancellation = true;

            // From here DoWork runs on a pool thread until the Cancel state is set or cancellation
            // is requested.
            bgWorkerThread.RunWorkerAsync(this);
        }

        /// <summary>
        /// Closes the port if neither CloseWorkThread nor RunWorkerCompleted already did; each of
        /// the three nulls the field after Close so a later one skips it.
        /// </summary>
        ~OpenDMXFieldController()
        {
            if (comPort != null)
            {
                comPort.Close();
                comPort = null;
            }
        }

        /// <summary>
        /// SetState(Cancel) also sets waitHandle, so the worker re-checks its loop condition now
        /// instead of after its current wait; CancelAsync raises CancellationPending, the loop's
        /// other exit condition.
        /// </summary>
        public void CloseWorkThread()
        {
            if (comPort != null)
            {
                comPort.Close();
                comPort = null;
            }
            SetState(OpenDMXStates.Cancel);
            bgWorkerThread.CancelAsync();
        }

        #region OpenDMXComms ProgressUpdate method

        /// <summary>
        /// Acts only when the reported status differs from the one stored, so repeated reports of
        /// the same status are logged and handled once.
        /// </summary>
        public void OpenDMXComms_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if ((FT_STATUS)e.UserState != comPortStatus)
            {
                comPortStatus = (FT_STATUS)e.UserState;
                LogError("OpenDMXComms failure, status = {0}", comPortStatus);
                // The port name shown to the user is read from the object that raised the event.
                parentForm.uiComProblem("COMPORT " + (sender as OpenDMXComms).cpPortName);
                if (comPort != null)
                {
                    comPort.Close();
                    comPort = null;
                }
                // A failed port leaves the system disarmed and out of hold fire.
                systemARMED = false;
                systemHoldFire = false;
                // The replacement object is not opened here, so isComPortOpen and the Fire paths
                // see an unopened port until OpenComPort runs; the handler is reattached so the
                // next failure is reported too.
                comPort = new OpenDMXComms(Log, comType);
                comPort.ProgressChanged += new ProgressChangedEventHandler(OpenDMXComms_ProgressChanged);
            }
        }

        #endregion

        #region controller properties

        /// <summary>
        /// Capability answers read by the form; scanning is reported as unsupported, and
        /// DoScanModules only resets the scan result.
        /// </summary>
        public bool doesSupportScanModules() { return false; }
        public bool doesSupportModulePowerUp() { return false; }
        public bool doesSupportCustomLocks() { return true; }
        public bool doesSupportModuleLocks() { return true; }
        public bool doesSupportPosLocks() { return true; }
        public bool doesSupportSoftwareLocks() { return true; }
        public bool doesSupportMacros() { return true; }
        public bool doesSupportHoldFire() { return true; }
        public bool doesSupportHardwareScriptExecution() { return false; } // controller does it's own clock, so SDC only has to ask for firing
        public bool isHexAddressed() { return false; }

        #endregion

        #region State Machine methods

        /// <summary>
        /// Records the old state for the one-shot states to return to, then wakes the worker so the
        /// new state is acted on without waiting for the current sleep to end.
        /// </summary>
        void SetState(OpenDMXStates newState)
        {
            LogInfo("OpenDMXFC: Setting State to {0}", newState);
            previousState = currentState;
            currentState = newState;
            waitHandle.Set();
        }

        /// <summary>
        /// Each pass runs one step of the current state, services the device timers, then sleeps
        /// for the shorter of the cue wait and the timer wait.
        /// </summary>
        public void DoWork(object sender, DoWorkEventArgs e)
        {
            // work is performed after calling bgWorkerThread.RunWorkerAsync( ... ) and terminates when bgWorkerThread.CancelAsync() is called
            // work is complete if Cancel State is set or if the thread is cancelled.
            previousState = OpenDMXStates.Waiting;

            BackgroundWorker worker = (BackgroundWorker)sender;

            // Set by the catch below so the next pass can treat every device as expired; it is
            // declared outside the loop so that it lasts into that next pass.
            bool retryDurations = false;

            // The loop ends on the Cancel state or on CancelAsync, whichever is seen first at the
            // top of a pass.
            while ((currentState != OpenDMXStates.Cancel) && (!worker.CancellationPending))
            {
                TimeSpan remaining;

                // Int32.MaxValue marks "nothing scheduled"; WaitOne with it lasts about 24.8 days,
                // so in practice only waitHandle.Set wakes the worker.
                int fire_wait = System.Int32.MaxValue;
                int ctrl_wait = System.Int32.MaxValue;
                int wait_ms = System.Int32.MaxValue;

                switch (currentState)
                {
                    // ScanModules and ScriptCompare are only entered from Waiting (see the public
                    // ScanModules and ScriptCompare), so they normally return to Waiting.
                    case OpenDMXStates.ScanModules:
                        DoScanModules();
                        scanInProgress = false;
                        // Scan and compare are one-shot states: after running once the loop
                        // returns to the state that was current before SetState switched to them,
                        // unless a new state was set meanwhile.
                        if (currentState == OpenDMXStates.ScanModules)
                            currentState = previousState;
                        break;
                    case OpenDMXStates.ScriptCompare:
                        DoScriptCompare();
                        scanInProgress = false;
                        if (currentState == OpenDMXStates.ScriptCompare)
                            currentState = previousState;
                        break;
                    // The state stays Play, so every wake calls PlayCurrentCue again, and its
                    // return value sets the sleep until the next cue.
                    case OpenDMXStates.Play:
                        fire_wait = PlayCurrentCue();
                        if (fire_wait < 0)
                        {
                            LogInfo("OpenDMXFC : Done, setting state to STOP");
                            currentState = OpenDMXStates.Stop;
                            fire_wait = System.Int32.MaxValue;
                        }
                        break;
                    // Stop lasts one pass: the clock is stopped and the loop drops back to
                    // Waiting.
                    case OpenDMXStates.Stop:
                        {
                            clock.Stop();
                            currentState = OpenDMXStates.Waiting;
                        }
                        break;
                    // The clock is paused again on each pass while in Pause; fire_wait stays at
                    // MaxValue, so only timers or a Set wake the worker.
                    case OpenDMXStates.Pause:
                        clock.Pause();
                        break;
                    default:
                        break;
                }

                // Timers are serviced in every state, Waiting included, so timed channels end even
                // when no script is playing.
                if (deviceDurations.HasDevices())
                {
                    try
                    {
                        // Entries are read from the dictionary GetCopyDevices returns and removed
                        // through deviceDurations.Clear.
                        ConcurrentDictionary<UInt16, DeviceData> devs = deviceDurations.GetCopyDevices();

                        UInt16 durData;

                        foreach (var dev in devs)
                        {
                            // On a retry pass after an exception, every entry is treated as
                            // expired, so each channel gets its end value written and its entry
                            // removed.
                            if (retryDurations || DateTime.Now > dev.Value.expireTime)
                            {
                                LogDebug("Time Expired on duration for channel {0}, setting to {1}", dev.Key, dev.Value.endValue);

                                // An endValue of 1 is written as 0; any other endValue is written
                                // as it is.
                                if (dev.Value.endValue == 1)
                                {
                                    comPort.Send(dev.Key, 0);
                                }
                                else
                                {
                                    comPort.Send(dev.Key, dev.Value.endValue);
                                }

                                deviceDurations.Clear(dev.Key);
                            }

                            // Before its start time an entry is only polled, every 50 ms, with
                            // nothing written to its channel.
                            if (DateTime.Now < dev.Value.startTime)
                            {
                                LogDebug("Delay Start for channel {0}, setting to {1}", dev.Key, dev.Value.startTime.ToString());
                                if (50 < ctrl_wait)
                                {
                                    ctrl_wait = 50;
                                }
                            }
                            else if (dev.Value.endValue > 0)
                            {
                                // Fade branch: nothing is sent while the stored data value already
                                // equals endValue, otherwise data is taken as the start level.
                                durData = dev.Value.endValue;

                                if (dev.Value.data != dev.Value.endValue)
                                {
                                    // factor is the fraction of the span between startTime and
                                    // expireTime still to run, from 1 at the start down to 0 at
                                    // expiry, clamped to that range when the clock lies outside
                                    // the span.
                                    TimeSpan totalTime = dev.Value.expireTime - dev.Value.startTime;
                                    remaining = dev.Value.expireTime - DateTime.Now;
                                    double total = totalTime.TotalMilliseconds;
                                    double remain = remaining.TotalMilliseconds;
                                    double factor = remain / total;

                                    if (factor < 0.0) { factor = 0.0; }
                                    if (factor > 1.0) { factor = 1.0; }

                                    double startVal = dev.Value.data;
                                    double endVal = dev.Value.endValue;

                                    // Falling fade example: start 200, end 50, 1000 ms total with
                                    // 400 ms left gives factor 0.4, 150 × 0.4 = 60, and 50 + 60 =
                                    // 110 is sent.
                                    if (startVal > endVal)
                                    {
                                        double diffVal = startVal - endVal;
                                        double tempVal = diffVal * factor;
                                        durData = (UInt16)(endVal + tempVal);
                                    }
                                    else
                                    {
                                        // Rising fade example: start 0, end 100, 1000 ms total
                                        // with 250 ms left gives factor 0.25, and 100 − 25 = 75 is
                                        // sent.
                                        double diffVal = endVal - startVal;
                                        double tempVal = diffVal * factor;
                                        durData = (UInt16)(endVal - tempVal);
                                    }

                                    LogDebug("Fade for channel {0}, setting to {1} ({2} - {3})", dev.Key, durData, dev.Value.data, dev.Value.endValue);

                                    comPort.Send(dev.Key, durData);

                                    // A running fade caps the sleep at 50 ms, so its channel is
                                    // rewritten about 20 times a second.
                                    if (50 < ctrl_wait)
                                    {
                                        ctrl_wait = 50;
                                    }
                                }
                            }
                            else
                            {
                                // Plain timer: the worker sleeps until the earliest expiry. For
                                // example, two timers with 300 ms and 1200 ms left give ctrl_wait
                                // 300.
                                remaining = dev.Value.expireTime - DateTime.Now;

                                if (remaining.TotalMilliseconds < ctrl_wait)
                                {
                                    ctrl_wait = (int)remaining.TotalMilliseconds;
                                }
                            }
                        }

                        // A pass that got through every entry ends any retry.
                        retryDurations = false;
                    }
                    catch (Exception exc)
                    {
                        LogWarnEx("RunDuration had exception. Clearing out all devices!", exc);

                        // Two failures in a row drop every timer by replacing the container, and
                        // the worker then waits for a Set.
                        if (retryDurations)
                        {
                            LogWarn("This is a second exception so we are newing up a fresh DeviceDurations.");
                            retryDurations = false;
                            ctrl_wait = System.Int32.MaxValue;

                            deviceDurations = new DeviceDurations();
                        }
                        else
                        {
                            // After a first failure the worker comes back in 10 ms for a pass that
                            // expires everything.
                            retryDurations = true;
                            ctrl_wait = 10;
                        }

                    }

                    // An expiry that has already passed gives a negative remaining time, and
                    // WaitOne throws on negatives other than -1 (which would wait forever), so it
                    // is clamped to an immediate return.
                    if (ctrl_wait < 0)
                    {
                        ctrl_wait = 0;
                    }
                }

                // Example: next cue in 400 ms while a fade is running gives min(400, 50) = 50 ms.
                wait_ms = ((fire_wait < ctrl_wait) ? fire_wait : ctrl_wait); // determine min sleep duration

                waitHandle.WaitOne(wait_ms);

            }   // end of bgWorkerThread While loop
        }

        /// <summary>
        /// Runs once DoWork has returned or thrown, and repeats the shutdown steps in case
        /// CloseWorkThread was never called. e.Error holds any exception that escaped DoWork, and
        /// it is only logged.
        /// </summary>
        public void RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (comPort != null)
            {
                comPort.Close();
                comPort = null;
            }
            SetState(OpenDMXStates.Cancel);

            if (e.Error != null)
            {
                LogWarn(e.Error.Message);
            }
        }

        #endregion

        #region State Action implementation

        /// <summary>
        /// Fires every cue that is due and returns the milliseconds until the next one, or -1 when
        /// the script is exhausted (DoWork then switches to Stop).
        /// </summary>
        int PlayCurrentCue()
        {
            int toWaitMS = -1;    // how long caller should wait until it comes back

            ScriptFile.BraleLioLine fdl = null;

            // toWaitMS starts at -1, so the body runs at least once.
            while (toWaitMS <= 0)
            {
                LogDebug("PlayCurrentCue : Getting CurrentFiringCommand");
                fdl = GetCurrentFiringCommand();

                if (fdl == null)                                                    // no more cues
                {
                    return -1;
                }

                toWaitMS = (int)(fdl.MS - clock.GetTimeMS());

                // A cue up to 1 ms ahead fires now instead of costing a sleep. Example: clock 1000
                // and cue at 1001 gives 1, so it fires; a cue at 1050 gives 50, which is returned
                // unfired.
                if (toWaitMS <= 1)
                {
                    LogDebug("PlayCurrentCue : Firing cue {0} @ {1} (actual clock is {2})", fdl.CUE, fdl.MS, clock.GetTimeMS());
                    FireCueLine(fdl);

                    LogDebug("PlayCurrentCue : Getting Next Firing Time");
                    // find out when to fire next cue
                    fdl = AdvanceToNextFiringCommand();
                    if (fdl == null)
                    {
                        return -1;
                    }

                    toWaitMS = (int)(fdl.MS - clock.GetTimeMS());

                    LogDebug("PlayCurrentCue : Time until next cue is {0} ms", toWaitMS);

                    // A next cue that is already due becomes 0, which keeps the loop going so it
                    // fires in this same call; cues sharing one timestamp therefore fire back to
                    // back.
                    if (toWaitMS < 0)
                    {
                        toWaitMS = 0;
                    }
                }
            }

            return toWaitMS;
        }

        /// <summary>
        /// Sends a raw channel value outside the script. In com test mode the port check is skipped
        /// and the send is still attempted; any exception is logged and reported as false.
        /// </summary>
        bool FireSingle(UInt16 mod, UInt16 pin)
        {
            if (!parentForm.isComTestMode() && !comPort.hasValidComPort)
            {
                return false;
            }
            try
            {
                // The cast keeps only the low eight bits of pin, so 260 is sent as 4.
                comPort.Send(mod, (byte)pin);
                return true;
            }
            catch (Exception exc)
            {
                LogError("!EXCEPTION: FireSingle {0:X2}:{1:X2} - {2}", mod, pin, exc.Message);
            }

            return false;
        }

        /// <summary>
        /// Checks run in order: hold fire, then lock, then test mode, then an empty type. Only the
        /// test-mode exit marks the line fired.
        /// </summary>
        void FireCueLine(ScriptFile.BraleLioLine fdl)
        {
            if (systemHoldFire)
            {
                return;
            }

            if (fdl.LOCKED == true)
            {
                LogWarn("Index {0} was locked!", fdl.INDEX);
                return;
            }

            // Test mode records the cue as fired without writing to any channel.
            if (parentForm.isComTestMode())
            {
                fdl.FIRED = true;
                lock (firedIndexes) firedIndexes.Add(fdl.INDEX);
                return;
            }

            string type = fdl.TYPE;
            if (string.IsNullOrWhiteSpace(type))
            {
                return;
            }

            Int64 dur = fdl.DUR;
            UInt16 mod = fdl.MODULE;
            UInt16 pin = fdl.PIN;
            // QTY is the fade target handed to the handlers; a value of 0 or less means no fade.
            Int32 fadeto = (Int32)fdl.QTY;
            // The handlers treat negative channel values (-1 in CRGBLight) as "no value", so these
            // results decide which channels get written.
            short pan = FDUtilities.GetValidChannelData(fdl.PAN);
            short tilt = FDUtilities.GetValidChannelData(fdl.TILT);
            short refer = FDUtilities.GetValidChannelData(fdl.REF);

            short red, green, blue;
            // The red, green and blue values are parsed from the line's DESCRIPTION text.
            FDUtilities.GetRGBfromHex(fdl.DESCRIPTION, out red, out green, out blue);

            short cust2 = FDUtilities.GetValidChannelData(fdl.CUSTOM2);
            short cust3 = FDUtilities.GetValidChannelData(fdl.CUSTOM3);
            short cust4 = FDUtilities.GetValidChannelData(fdl.CUSTOM4);
            short cust5 = FDUtilities.GetValidChannelData(fdl.CUSTOM5);
            short cust6 = FDUtilities.GetValidChannelData(fdl.CUSTOM6);
            short cust7 = FDUtilities.GetValidChannelData(fdl.CUSTOM7);
            short cust8 = FDUtilities.GetValidChannelData(fdl.CUSTOM8);

            try
            {
                OpenDMXDevices devType;
                // A TYPE naming an OpenDMXDevices member goes to a built-in handler, and anything
                // else is looked up as a custom map. The SafetyOff and SafetyOn cases pass 0 or 1
                // as the dur argument, which the safety handlers read as off or on.
                if (Enum.TryParse(type, out devType))
                {
                    switch (devType)
                    {
                        case OpenDMXDevices.SimpleDMX:
                            SimpleDMXTrigger(mod, pin, dur, fadeto);
                            break;
                        case OpenDMXDevices.CRGBLight:
                            CRGBLight(mod, pin, dur, fadeto, red, green, blue);
                            break;
                        case OpenDMXDevices.PanTiltWRGBCYMLight:
                            PanTiltWRGBCYM(mod, pin, dur, fadeto, pan, tilt, cust2, red, green, blue);
                            break;
                        case OpenDMXDevices.GFlameSafetyOff:
                            GFlameSafety(mod, 0);
                            break;
                        case OpenDMXDevices.GFlameSafetyOn:
                            GFlameSafety(mod, 1);
                            break;
                        case OpenDMXDevices.GFlameTrigger:
                            GFlameTrigger(mod, dur);
                            break;
                        case OpenDMXDevices.SalamanderSafetyOff:
                            SalamanderSafety(mod, 0);
                            break;
                        case OpenDMXDevices.SalamanderSafetyOn:
                            SalamanderSafety(mod, 1);
                            break;
                        case OpenDMXDevices.SalamanderTrigger:
                            SalamanderTrigger(mod, dur);
                            break;
                        case OpenDMXDevices.X2WaveSafetyOff:
                            X2WaveSafety(mod, 0);
                            break;
                        case OpenDMXDevices.X2WaveSafetyOn:
                            X2WaveSafety(mod, 1);
                            break;
                        case OpenDMXDevices.X2WaveTrigger:
                            X2WaveTrigger(mod, dur, tilt, cust2);
                            break;
                        case OpenDMXDevices.X2WaveSeq:
                            X2WaveSequence(mod, (UInt16)refer);
                            break;
                        case OpenDMXDevices.FlameJetSafetyOff:
                            FlameJetSafety(mod, 0);
                            break;
                        case OpenDMXDevices.FlameJetSafetyOn:
                            FlameJetSafety(mod, 1);
                            break;
                        case OpenDMXDevices.FlameJetTrigger:
                            FlameJetTrigger(mod, dur);
                            break;
                    }

                    // Reached only when the handler returned without throwing; a throw jumps to
                    // the catch and leaves FIRED unchanged.
                    fdl.FIRED = true;
                    lock (firedIndexes) firedIndexes.Add(fdl.INDEX);
                }
                else
                {
                    // Every column value is packed so that the custom map can route any of them to
                    // any channel.
                    DMXArgs args = new DMXArgs();
                    args.mod = (short)mod;
                    args.pin = (short)pin;
                    args.dur = dur;
                    args.pan = pan;
                    args.tilt = tilt;
                    args.reference = refer;
                    args.red = red;
                    args.green = green;
                    args.blue = blue;
                    args.cust2 = cust2;
                    args.cust3 = cust3;
                    args.cust4 = cust4;
                    args.cust5 = cust5;
                    args.cust6 = cust6;
                    args.cust7 = cust7;
                    args.cust8 = cust8;

                    // The line counts as fired only if the form has a map for this type, even if
                    // the map sends nothing.
                    if (CustomDMXDevice(type, args))
                    {
                        fdl.FIRED = true;
                        lock (firedIndexes) firedIndexes.Add(fdl.INDEX);
                    }
                }
            }
            catch (Exception exc)
            {
                LogError("!EXCEPTION: FireCue {0:X2}:{1:X2} - {2}", mod, pin, exc.Message);
            }
        }

        /// <summary>
        /// The line's PIN is the value written to channel mod.
        /// </summary>
        void SimpleDMXTrigger(UInt16 mod, UInt16 value, Int64 dur, Int32 fadeto)
        {
            // This is intended for Devices with no Safey and a single DMX input
            // from an SDC perspective that is BOTH hardware and software device,
            // thus Fire is bringing DMX channel to value and Safety is Arm there.

            DateTime end;
            // Timed example: value 200, fadeto 40, dur 3000 writes 200 now and DoWork fades the
            // channel toward 40 over the entry's span; without a fade target DoWork writes the
            // entry's end value when the timer expires.
            if (dur > 0)
            {
                DateTime now = DateTime.Now;
                end = now.AddMilliseconds(dur);
                comPort.Send(mod, value);
                
                if (fadeto > 0)
                {
                    LogDebug("SimpleDMXTrigger : Sending fade command: {0} @ {1} to {2} dur {3}", mod, value, fadeto, end.ToString("hh:mm:ss.fff"));

                    // Fade targets are limited to one DMX byte: a QTY of 300 fades to 255.
                    if (fadeto > byte.MaxValue) { fadeto = byte.MaxValue; }

                    deviceDurations.AddFade(mod, end, value, (UInt16)fadeto);
                 }
                else
                {
                    LogDebug("SimpleDMXTrigger : Sending command: {0} @ {1} dur {2}", mod, value, end.ToString("hh:mm:ss.fff"));

                    deviceDurations.Add(mod, end);
                }
            }
            else
            {
                LogDebug("SimpleDMXTrigger : Sending command: {0} @ {1}", mod, value);
                comPort.Send(mod, value);
                // An untimed non-zero value gets a timer that never expires, so it stays in
                // deviceDurations where StopAll and hold fire can reach it; writing 0 removes the
                // channel's entry.
                if (value > 0)
                {
                    end = System.DateTime.MaxValue;
                    deviceDurations.Add(mod, end);
                }
                else
                {
                    deviceDurations.Clear(mod);
                }
            }

            waitHandle.Set();   // in case the work thread is sleeping with not right values!
        }

        /// <summary>
        /// Writes value to channel mod and red, green, blue to mod+1 to mod+3. Only channel mod is
        /// timed, so the colour channels keep their values after expiry.
        /// </summary>
        void CRGBLight(UInt16 mod, UInt16 value, Int64 dur, Int32 fadeto, short red, short green, short blue)
        {
            // This is intended for a color wheel (C) RGBLight and sets the "strobe" value and 
            // target R, G and B.
            DateTime end;
            if (dur > 0)
            {
                DateTime now = DateTime.Now;
                end = now.AddMilliseconds(dur);

                comPort.Send(mod, value);

                // A colour of -1 means "leave unchanged", here and in the no-duration branch
                // below.
                if (red != -1)
                { comPort.Send((UInt16)(mod + 1), (UInt16)red); }
                if (green != -1)
                { comPort.Send((UInt16)(mod + 2), (UInt16)green); }
                if (blue != -1)
                { comPort.Send((UInt16)(mod + 3), (UInt16)blue); }

                if (fadeto > 0)
                {
                    LogDebug("CRGBLight : Sending command: {0} @ {1} {2} {3} {4} {5} dur {6}", mod, value, fadeto, red, green, blue, end.ToString("hh:mm:ss.fff"));

                    if (fadeto > byte.MaxValue) { fadeto = byte.MaxValue; }

                    deviceDurations.AddFade(mod, end, value, (UInt16)fadeto);
                }
                else
                {
                    LogDebug("CRGBLight : Sending command: {0} @ {1} {2} {3} {4} dur {5}", mod, value, red, green, blue, end.ToString("hh:mm:ss.fff"));

                    deviceDurations.Add(mod, end);
                }
            }
            else
            {
                LogDebug("CRGBLight : Sending command: {0} @ {1} {2} {3} {4}", mod, value, red, green, blue);

                comPort.Send(mod, value);
                if (red != -1)
                { comPort.Send((UInt16)(mod + 1), (UInt16)red); }
                if (green != -1)
                { comPort.Send((UInt16)(mod + 2), (UInt16)green); }
                if (blue != -1)
                { comPort.Send((UInt16)(mod + 3), (UInt16)blue); }
                if (value > 0)
                {
                    end = System.DateTime.MaxValue;
                    deviceDurations.Add(mod, end);
                }
                else
                {
                    deviceDurations.Clear(mod);
                }
            }

            waitHandle.Set();   // in case the work thread is sleeping with not right values!
        }

        /// <summary>
        /// Fixture layout from mod: pan at +0, tilt at +2, speed at +4, value at +5 (the timed
        /// channel), colour at +7. Negative arguments leave their channel unwritten.
        /// </summary>
        void PanTiltWRGBCYM(UInt16 mod, UInt16 value, Int64 dur, Int32 fadeto, short pan, short tilt, short speed, short red, short green, short blue)
        {
            // Speed is inverted: 55 is sent as 200, and 0 as 255.
            if (speed >= 0)
            {
                speed = (short)(255 - speed);        // reverse because higher value is slower
                comPort.Send((UInt16)(mod + 4), (UInt16)speed);
            }

            // Pan is limited to 360 and scaled by 360/540 before DegToByte. For example, 270
            // becomes 180 degrees first; a pan of 0 skips the scaling and is sent as 0.
            if (pan >= 0)
            {
                if (pan > 360) { pan = 360; }

                if (pan > 0)
                {
                    const double max = 360;
                    const double device = 540;
                    double degrees = pan;
                    degrees *= (max / device);
                    pan = FDUtilities.DegToByte((short)degrees);
                }
            }
            // Tilt is limited to 180, offset by 20 and scaled by 1.275, then truncated: 90 → 110 →
            // 140, 0 → 20 → 25, 180 → 200 → 255.
            if (tilt >= 0)
            {
                if(tilt > 180) { tilt = 180; }
                if(tilt < 0) { tilt = 0; }
                tilt += 20;
                tilt = (short)(tilt * 1.275);
            }

            if (pan >= 0)
            {
                comPort.Send(mod, (UInt16)pan);
            }
            if (tilt >= 0)
            {
                comPort.Send((UInt16)(mod + 2), (UInt16)tilt);
            }
            
            // A colour is chosen only when all three components are given. The first test that
            // matches wins, going by the index 1, 2 or 3 that MAX3 and then MIN3 return, and if
            // none matches 0 is sent. The literals are decimal in C#, so 0010 is ten.
            if ((red >= 0) && (green >= 0) && (blue >= 0))
            {
                UInt16 color = 0000;
                // Color values from 0 to 255
                // White 0000
                // Red 0010
                // Orange 0020
                // Yellow 0030
                // Green 1010
                // Blue 1020
                // Purple 1030

                if (FDUtilities.SIMILAR3(red, green, blue, 10))
                {
                    color = 0000;
                }
                else if (1 == FDUtilities.MAX3(red, green, blue, 10))   // red is max
                {
                    color = 0010;
                }
                else if (2 == FDUtilities.MAX3(red, green, blue, 10))   // green is max
                {
                    color = 0020;
                }
                else if (3 == FDUtilities.MAX3(red, green, blue, 10))   // blue is max
                {
                    color = 0030;
                }
                else if (1 == FDUtilities.MIN3(red, green, blue, 10))   // blue is mid (cyan)
                {
                    color = 0060;
                }
                else if (2 == FDUtilities.MIN3(red, green, blue, 10))   // red is min (pink)
                {
                    color = 0070;
                }
                else if (3 == FDUtilities.MIN3(red, green, blue, 10))   // green is mid (yellow)
                {
                    color = 0040;
                }

                comPort.Send((UInt16)(mod + 7), color);
            }

            // The value channel is written whether or not a duration is given.
            comPort.Send((UInt16)(mod + 5), value);

            DateTime end;

            // Timers and fades for this fixture are keyed on mod+5, the value channel, and not on
            // mod.
            if (dur > 0)
            {
                DateTime now = DateTime.Now;
                end = now.AddMilliseconds(dur);

                LogDebug("PanTiltWRGBCYMStrobe : Sending command: {0} @ {1} {2} {3} {4} {5} {6} dur {7}", mod, value, pan, tilt, red, green, blue, end.ToString("hh:mm:ss.fff"));

                if (fadeto > 0)
                {
                    if (fadeto > byte.MaxValue) { fadeto = byte.MaxValue; }

                    deviceDurations.AddFade((UInt16)(mod + 5), end, value, (UInt16)fadeto);
                }
                else
                {
                    deviceDurations.Add((UInt16)(mod + 5), end);
                }
            }
            else
            {
                LogDebug("PanTiltWRGBCYMStrobe : Sending command: {0} @ {1} {2} {3} {4} {5} {6}", mod, value, pan, tilt, red, green, blue);

                if (value > 0)
                {
                    end = System.DateTime.MaxValue;
                    deviceDurations.Add((UInt16)(mod + 5), end);
                }
                else
                {
                    deviceDurations.Clear((UInt16)(mod + 5));
                }
            }

            waitHandle.Set();   // in case the work thread is sleeping with not right values!
        }

        /// <summary>
        /// Writes 255 to mod and times it. The duration is capped at 25 s, so a dur of 60000 ms
        /// runs for 25000. A dur of 0 or less writes 0 and drops any timer at once.
        /// </summary>
        void GFlameTrigger(UInt16 mod, Int64 dur)
        {
            if (dur > 0)
            {
                comPort.Send(mod, 255);    // Trigger Flame on!!
                if (dur > (25*1000))
                {
                    dur = 25*1000;              // limit this 25 seconds
                }
                DateTime now = DateTime.Now;
                DateTime end = now.AddMilliseconds(dur);
                deviceDurations.Add(mod, end);
                LogDebug("Adding GFlame device to duration queue: {0} @ {1}", mod, end.ToString("hh:mm:ss.fff"));
            }
            else
            {
                comPort.Send(mod, 0);
                deviceDurations.Clear(mod);
                LogDebug("Clearing GFlame device to duration queue: {0}", mod);
            }

            waitHandle.Set();   // in case the work thread is sleeping with not right values!
        }

        /// <summary>
        /// dur is an on/off flag here (FireCueLine passes 0 or 1): any positive value writes the
        /// arm value and 0 writes 0. No timer is set.
        /// </summary>
        void GFlameSafety(UInt16 mod, Int64 dur)
        {
            if (dur > 0)
            {
                UInt16 val = 176;
                comPort.Send(mod, val);    // arm GFlame with minimum amount of fuel
                LogDebug("Setting safety on GFlame device {0} to on ({1})", mod, val);
            }
            else
            {
                comPort.Send(mod, 0);
                LogDebug("Setting safety on GFlame device {0} to off ({1})", mod, 0);
            }
        }

        /// <summary>
        /// Same pattern as GFlameTrigger: 255 written to mod, a 25 s cap, and 0 with the timer
        /// cleared when dur is 0 or less.
        /// </summary>
        void SalamanderTrigger(UInt16 mod, Int64 dur)
        {
            if (dur > 0)
            {
                comPort.Send(mod, 255);    // Trigger Salamander valve to flow (default flow rate is set via switches on Salamander board)
                if (dur > (25 * 1000))
                {
                    dur = 25 * 1000;              // limit this 25 seconds
                }
                DateTime now = DateTime.Now;
                DateTime end = now.AddMilliseconds(dur);
                deviceDurations.Add(mod, end);
                LogDebug("Adding Salamander device to duration queue: {0} @ {1}", mod, end.ToString("hh:mm:ss.fff"));
            }
            else
            {
                comPort.Send(mod, 0);
                deviceDurations.Clear(mod);
                LogDebug("Clearing Salamander device to duration queue: {0}", mod);
            }
            waitHandle.Set();   // in case the work thread is sleeping with not right values!
        }

        /// <summary>
        /// On writes 255 and off writes 0 to channel mod, with no timer.
        /// </summary>
        void SalamanderSafety(UInt16 mod, Int64 dur)
        {
            if (dur > 0)
            {
                UInt16 val = 255;
                comPort.Send(mod, val);    // set salamander to max!
                LogDebug("Setting safety on Salamander device {0} to on ({1})", mod, val);
            }
            else
            {
                comPort.Send(mod, 0);
                LogDebug("Setting safety on Salamander device {0} to off ({1})", mod, 0);
            }
        }

        /// <summary>
        /// Channel layout from mod: angle at +0, speed at +1, trigger at +2. Only the trigger
        /// channel is timed.
        /// </summary>
        void X2WaveTrigger(UInt16 mod, Int64 dur, short angle, short speed)
        {
            //Needed functions for BraleLio: (take note of max/min)
            //1. Set speed
            //2. Set angle
            //3. Set trigger.

                UInt16 chan;
               
                    if (angle >= 0)
                    {
                        if (angle < 0) { angle += 360; }
                        // The angle is mirrored around 90, clamped to ±105 and mapped onto 0–255
                        // (Math.Round rounds halves to even). For example: 0° gives 90 → 127.5 +
                        // 109.3 → 237; 90° gives 0 → 127.5 → 128; 300° gives −210, clamped to −105
                        // → 0.
                        short changle = (short)((angle - 90) * -1);
                        if (changle < -105)
                        {
                            changle = -105;
                        }
                        else if (changle > 105)
                        {
                            changle = 105;
                        }

                        // this map to a -105 to 105 change for the motor (an 8:1 gear ratio)
                        changle = (short)(Math.Round(127.5 + (changle * 1.2143)));
                        chan = mod;
                        comPort.Send(chan, (UInt16)changle);
                    }
                    // A speed of 0 or a missing (negative) speed is sent as 255.
                    if (speed <= 0)
                    {
                        speed = 255;
                    }
                    chan = (UInt16)(mod + 1);
                    comPort.Send(chan, (UInt16)speed);
                
              
              //Figuring timing pulse
                    // 128 is the base safety.  channel mod + 2 will be the 
                    // AND value the device will look for.
                chan = (UInt16)(mod + 2);
                // The trigger is capped at 2500 ms, so a dur of 4000 runs 2500 ms; a dur of 0 or
                // less writes 0 and drops the timer.
                if (dur > 0)                 
                {
                    comPort.Send(chan, 255);    // stop or start timer

                    if (dur > (500 * 5))
                    {
                        dur = 500 * 5;              // limit this 2.5 seconds
                    }
                    DateTime now = DateTime.Now;
                    DateTime end = now.AddMilliseconds(dur);
                    deviceDurations.Add(chan, end);
                    LogDebug("Adding X2Wave device {0} to duration queue: {1} @ {2}", mod, chan, end.ToString("hh:mm:ss.fff"));
                }
                else
                {
                    comPort.Send(chan, 0);
                    deviceDurations.Clear(chan);
                    LogDebug("Clearing X2Wave device {0} from duration queue", mod);
                }
                waitHandle.Set();   // in case the work thread is sleeping with not right values!
            }

        /// <summary>
        /// On writes 128 to both mod+5 and mod; off writes 0 to mod+5 only and leaves mod as it
        /// was.
        /// </summary>
        void X2WaveSafety(UInt16 mod, Int64 dur)
        {
            UInt16 chan = (UInt16)(mod + 5);        // MUST BE BOTH DEVICES!
            if (dur > 0)
            {
                UInt16 armSpeed = 128;
                comPort.Send(chan, armSpeed);    // arm Spinning Jet with a speed
                chan = mod;
                comPort.Send(chan, armSpeed);
                LogDebug("Setting safety on X2Wave device {0} to on", mod);
            }
            else
            {
                comPort.Send(chan, 0);
                LogDebug("Setting safety on X2Wave device {0} to off", mod);
            }
        }

        /// <summary>
        /// seq is scaled by 2.55 and rounded before being written to mod+4; for example 40 becomes
        /// 102.
        /// </summary>
        void X2WaveSequence(UInt16 mod, UInt16 seq)
        {
            UInt16 chan = (UInt16)(mod + 4);
            UInt16 correctedSeq = (UInt16)(Math.Round(seq * 2.55));
            comPort.Send(chan, correctedSeq);
            // The sequence channel is held for 8 s and then reset by DoWork like any timer.
            DateTime expireTime = DateTime.Now.AddMilliseconds(8000);
            deviceDurations.Add(chan, expireTime);    // Add in duration seq will run.
                                                      //Wait One Cycle
            LogDebug("Firing X2Wave sequence {0} on device: {1} ({2})", seq, mod, chan);

            chan = (UInt16)(mod + 2);
            // The trigger channel mod+2 gets an entry that shares the 8 s expiry but starts one
            // DMX cycle plus 20 ms from now, with end value 255; until that start time DoWork only
            // polls it every 50 ms.
            deviceDurations.Add(chan, expireTime, DateTime.Now.AddMilliseconds(comPort.DMX_CYCLE_MS + 20), 255);
            LogDebug("Adding X2Wave device {0} to start in one cycle", mod);

            waitHandle.Set();   // in case the work thread is sleeping with not right values!
        }

        /// <summary>
        /// Same pattern as GFlameTrigger but capped at 10 s: a dur of 15000 ms runs 10000.
        /// </summary>
        void FlameJetTrigger(UInt16 mod, Int64 dur)
        {
            if (dur > 0)
            {
                comPort.Send(mod, 255);    // Trigger FlameJet on!!
                if (dur > (10 * 1000))
                {
                    dur = 10 * 1000;              // limit this 10 seconds
                }
                DateTime now = DateTime.Now;
                DateTime end = now.AddMilliseconds(dur);
                deviceDurations.Add(mod, end);
                LogDebug("Adding FlameJet device to duration queue: {0} @ {1}", mod, end.ToString("hh:mm:ss.fff"));
            }
            else
            {
                comPort.Send(mod, 0);
                deviceDurations.Clear(mod);
                LogDebug("Clearing FlameJet device to duration queue: {0}", mod);
            }

            waitHandle.Set();   // in case the work thread is sleeping with not right values!
        }

        /// <summary>
        /// On writes 255 and off writes 0 to channel mod, with no timer.
        /// </summary>
        void FlameJetSafety(UInt16 mod, Int64 dur)
        {
            if (dur > 0)
            {
                UInt16 val = 255;
                comPort.Send(mod, val);    // arm FlameJet 
                LogDebug("Setting safety on FlameJet device {0} to on ({1})", mod, val);
            }
            else
            {
                comPort.Send(mod, 0);
                LogDebug("Setting safety on FlameJet device {0} to off ({0})", mod, 0);
            }
        }

        /// <summary>
        /// Data-driven device: map.Map[i + 1] (the dialog's channel i + 1) says which script
        /// column feeds channel mod+i for the first 15 channels. Columns without a value (-1)
        /// leave their channel untouched. The channel holding map.DurationChannel is the one
        /// timed or cleared.
        /// </summary>
        bool CustomDMXDevice(string devType, DMXArgs args)
        {
            // The map is looked up by the TYPE string. No map means false, and FireCueLine then
            // leaves the line unfired.
            dmx_devicemap map = parentForm.dmxDevices.GetMap(devType);
            if (map != null)
            {
                short durSlot = -1;
                for(short i = 0; i < dmx_devicemap.MaxChannel; i++)
                {
                    DMXSDColumns mapdata = map.Map[i + 1];
                    short value = -1;
                    switch (mapdata)
                    {
                        case DMXSDColumns.MODULE:
                            value = args.mod;
                            break;
                        case DMXSDColumns.PIN:
                            value = args.pin;
                            break;
                        case DMXSDColumns.DUR:
                            // The duration is cast to short before being used as a channel value.
                            value = (short)args.dur;
                            break;
                        case DMXSDColumns.PAN:
                            value = args.pan;
                            break;
                        case DMXSDColumns.TILT:
                            value = args.tilt;
                            break;
                        case DMXSDColumns.EffectDescRED:
                            value = args.red;
                            break;
                        case DMXSDColumns.EffectDescGREEN:
                            value = args.green;
                            break;
                        case DMXSDColumns.EffectDescBLUE:
                            value = args.blue;
                            break;
                        case DMXSDColumns.CUSTOM2:
                            value = args.cust2;
                            break;
                        case DMXSDColumns.CUSTOM3:
                            value = args.cust3;
                            break;
                        case DMXSDColumns.CUSTOM4:
                            value = args.cust4;
                            break;
                        case DMXSDColumns.CUSTOM5:
                            value = args.cust5;
                            break;
                        case DMXSDColumns.CUSTOM6:
                            value = args.cust6;
                            break;
                        case DMXSDColumns.CUSTOM7:
                            value = args.cust7;
                            break;
                        case DMXSDColumns.CUSTOM8:
                            value = args.cust8;
                            break;
                    }

                    // A negative value (unmapped slot or missing column) leaves channel mod+i
                    // unwritten.
                    if (value >= 0)
                    {
                        UInt16 chann = (UInt16)(args.mod + i);
                        comPort.Send(chann, (UInt16)value);
                    }

                    // If several slots use the duration column, the last one wins.
                    if (mapdata == map.DurationChannel)
                    {
                        durSlot = i;
                    }
                }

                // If DurationChannel is not NONE but does not occur in the first 15 slots,
                // durSlot stays -1 and the timer lands on mod-1.
                if ((args.dur > 0) && (map.DurationChannel != DMXSDColumns.NONE))
                {
                    DateTime now = DateTime.Now;
                    DateTime end = now.AddMilliseconds(args.dur);

                    // Example: with the timer column in Map[3], durSlot is 2, so a dur of 5000
                    // times channel mod+2 for 5 s; a dur of 0 or less clears that channel's timer
                    // instead.
                    UInt16 chann = (UInt16)(args.mod + durSlot);
                    deviceDurations.Add(chann, end);
                    LogDebug("Adding CustomType {0} device to duration queue: @ {1}", devType, end.ToString("hh:mm:ss.fff"));
                }
                else if (map.DurationChannel != DMXSDColumns.NONE)
                {
                    UInt16 chann = (UInt16)(args.mod + durSlot);
                    deviceDurations.Clear(chann);
                    LogDebug("Clearing CustomType {0} device to duration queue", devType);
                }

                waitHandle.Set();   // in case the work thread is sleeping with not right values!

                return true;
            }
            return false;
        }


        #endregion

        #region Timeline and Script processing methods

        /// <summary>
        /// Points the cursor at the first line in list order whose MS is at least ms − 100. Syncing
        /// to 5000 selects a cue at 4950, so a cue just behind the new time still fires; if no line
        /// qualifies the cursor goes to Count.
        /// </summary>
        void SetFiringIndexByTime(Int64 ms)
        {
            if (firingScript == null) { return; }

            int i;

            lock (firingScript)
            {
                for (i = 0; i < firingScript.Count; i++)
                {
                    if (firingScript[i].MS >= (ms - 100))
                    {
                        currentFiringIndex = i;
                        return;
                    }
                }
                currentFiringIndex = firingScript.Count;
            }

        }

        /// <summary>
        /// Returns null once the cursor has reached Count, which PlayCurrentCue reads as the end of
        /// the script.
        /// </summary>
        ScriptFile.BraleLioLine GetCurrentFiringCommand()
        {
            ScriptFile.BraleLioLine fdl = null;

            lock (firingScript)
            {
                if ((firingScript != null) && (currentFiringIndex < firingScript.Count))
                {
                    fdl = firingScript[currentFiringIndex];
                }
            }

            return fdl;
        }

        /// <summary>
        /// Matches the line's INDEX field, not its list position, and returns the first match or
        /// null; the cursor is left untouched.
        /// </summary>
        ScriptFile.BraleLioLine GetFiringCommandAt(int index)
        {
            ScriptFile.BraleLioLine fdl = null;

            lock (firingScript)
            {
                for (var i = 0; i < firingScript.Count; i++)
                {
                    if (firingScript[i].INDEX == index)
                    {
                        fdl = firingScript[i];
                        break;
                    }
                }
            }

            return fdl;
        }

        /// <summary>
        /// Moves to the next cue and returns it, or returns null from the last one, leaving the
        /// cursor at Count, past the end.
        /// </summary>
        ScriptFile.BraleLioLine AdvanceToNextFiringCommand()
        {
            if (firingScript == null) { return null; }

            ScriptFile.BraleLioLine fdl = null;

            lock (firingScript)
            {
                while (currentFiringIndex < firingScript.Count)
                {
                    ++currentFiringIndex;

                    if (currentFiringIndex < firingScript.Count)
                        fdl = firingScript[currentFiringIndex];
                    break;
                }
            }

            return fdl;
        }

        #endregion

        #region private methods

        /// <summary>
        /// Scanning is not supported, so with an open port this only resets the scan result;
        /// without one it posts a message to the form's list.
        /// </summary>
        void DoScanModules()
        {
            if (!comPort.hasValidComPort)
            {
                AddLineToList(parentForm.rmGetString("STR_ComPortNotOpen"));
                return;
            }

            // Do nothing! Nobody home...
            ModulesAndPins.InitScan();
        }

        /// <summary>
        /// Registers every module and pin the script uses in ModulesAndPins, advancing the form's
        /// progress bar once per line, and posts an out-of-range message for each pin the module
        /// rejects.
        /// </summary>
        void DoScriptCompare()
        {
            if (firingScript == null)
            {
                AddLineToList(parentForm.rmGetString("STR_WarnNoScriptForController"));
                return;
            }

            ModulesAndPins.InitCompare();
            parentForm.uiSetProgressBarMax(firingScript.Count);

            lock (firingScript)
            {
                ModulesAndPins.InitCompare();
                for (var i = 0; i < firingScript.Count; i++)
                {
                    parentForm.uiSetProgressBarIncrement(1);
                    ScriptFile.BraleLioLine fdl = firingScript[i];
                    UInt16 mod = fdl.MODULE;
                    byte pin = (byte)fdl.PIN;

                    // check for new module 
                    if (!ModulesAndPins.Modules.ContainsKey(mod))
                    {
                        ModulesAndPins.AddModule(mod, MaxPin());
                    }
                    ModulesAndPins.Modules[mod].Status = ModuleStatus.ScanModuleStatus.ModuleInScript;

                    // set pin usage
                    bool res = ModulesAndPins.Modules[mod].SetPinScriptStatus(pin, PinStatus.ScanScriptStatus.PinInScript);
                    if (!res)
                    {
                        AddLineToList(string.Format("{0} {1:X2} {2} {3} {4}!", parentForm.rmGetString("STR_Module"), mod, parentForm.rmGetString("STR_Pin"), pin, parentForm.rmGetString("STR_OutOfRange")));
                    }
                }
            }
        }

        /// <summary>
        /// Manual step: fires the cue at the cursor, jumps the clock to that cue's time and
        /// advances the cursor. Only when another cue follows is the clock given that cue's time as
        /// end time and started, and only then is true returned.
        /// </summary>
        bool FireCueThenAdvance()
        {
            LogDebug("FireCueThenAdvance");
            bool status = false;
            ScriptFile.BraleLioLine fdl = GetCurrentFiringCommand();

            if (fdl != null)
            {
                LogInfo("FireCueThenAdvance : Firing cue {0} @ {1} (actual clock is {2})", fdl.CUE, fdl.MS, clock.GetTimeMS());
                FireCueLine(fdl);

                Int64 lastms = fdl.MS;
                clock.SyncTime(lastms);

                // find out when to fire next cue
                fdl = AdvanceToNextFiringCommand();
                if (fdl != null)
                {
                    status = true;
                    clock.SetEndTime(fdl.MS);
                    clock.Start();
                }
            }

            return status;
        }

        /// <summary>
        /// Fires a line by its INDEX field, out of script order; the cursor and clock are left as
        /// they are.
        /// </summary>
        bool FireMacroCueAt(int index)
        {
            LogDebug("FireMacroCueAt {0}", index);
            bool status = false;
            ScriptFile.BraleLioLine fdl = GetFiringCommandAt(index);

            if (fdl != null)
            {
                LogInfo("FireMacroCueAt : Firing cue {0} @ {1} (actual clock is {2})", fdl.CUE, fdl.MS, clock.GetTimeMS());
                FireCueLine(fdl);
                status = true;
            }

            return status;
        }

        /// <summary>
        /// Fires again the line just before the cursor, which is the one most recently fired by
        /// stepping or playing.
        /// </summary>
        void RefireCurrentCue()
        {
            ScriptFile.BraleLioLine fdl = GetPrevFiringCommand();

            if (fdl != null)
            {
                    LogInfo("RefireCurrentCue : Firing cue {0} @ {1} (actual clock is {2})", fdl.CUE, fdl.MS, clock.GetTimeMS());
                    FireCueLine(fdl);
            }
        }

        ScriptFile.BraleLioLine GetPrevFiringCommand()
        {
            if (firingScript == null) { return null; }

            ScriptFile.BraleLioLine fdl = null;

            lock (firingScript)
            {
                // Returns the cue before the cursor, so nothing is refired before the first cue.
                if (currentFiringIndex > 0)
                {
                    fdl = firingScript[currentFiringIndex - 1];
                }
            }

            return fdl;
        }

        //------------------------------------

        public int MinPin() { return 0; }
        /// <summary>
        /// Modules and pins both span 0 to 255, and DoScriptCompare uses MaxPin as the pin limit
        /// for each new module.
        /// </summary>
        public int MaxPin() { return 255; }
        public int MinModule() { return 0; }
        public int MaxModule() { return 255; }


        #endregion

        public FCTypes GetFCType() { return comType; }
        public void SetName(string name) { myName = name; }
        public string GetName() { return myName; }

        /// <summary>
        /// In com test mode the answer comes from the flag that OpenComPort and CloseComPort set,
        /// not from the port.
        /// </summary>
        public bool isComPortOpen()
        {
            if (parentForm.isComTestMode())
            { return testComOpen; }

            return comPort.hasValidComPort;
        }

        /// <summary>
        /// The test flag is set before the open is attempted, so test mode reports open even when
        /// the name is blank or the open fails.
        /// </summary>
        public bool OpenComPort()
        {
            testComOpen = true;

            // The port name comes from the form's ini settings; a blank name returns false without
            // opening anything.
            comPort.cpPortName = parentForm.utils.IniGetValue(FDUtilities.IniKeys.PortName);
            if (string.IsNullOrEmpty(comPort.cpPortName.Trim()))
            {
                return false;
            }

            return comPort.Open();
        }

        public void CloseComPort()
        {
            testComOpen = false;
            comPort.Close();
        }

        /// <summary>
        /// Outside test mode the port name is shown only while the port is valid, and a localized
        /// "no coms" string is shown otherwise.
        /// </summary>
        public string GetComPort()
        {
            if (parentForm.isComTestMode())
            { return comPort.cpPortName; }
            else
            {
                if (comPort.hasValidComPort)
                {
                    return comPort.cpPortName;
                }
            }
            return parentForm.rmGetString("STR_NoComs");
        }

        /// <summary>
        /// Open means a valid port whose last reported status was FT_OK; a valid port with any
        /// other last status is Error.
        /// </summary>
        public UIComportStatus GetComPortStatus()
        {
            if (comPort.hasValidComPort)
            {
                if (comPortStatus == FT_STATUS.FT_OK)
                {
                    return UIComportStatus.Open;
                }
                else
                {
                    return UIComportStatus.Error;
                }
            }
            return UIComportStatus.Closed;
        }

        /// <summary>
        /// Reflects only the last status stored by ProgressChanged; no traffic is sent to test the
        /// link.
        /// </summary>
        public ComPortStatus TestConnection()
        {
            if (this.comPortStatus == FT_STATUS.FT_OK)
            {
                return ComPortStatus.COM_OK;
            }
            else
            {
                return ComPortStatus.COM_INVALID;
            }
        }

        /// <summary>
        /// Accepted only from Waiting, and a request made while a scan or compare is pending is
        /// dropped silently. DoWork clears scanInProgress after running the work, which is when
        /// ScanModulesComplete starts returning a result.
        /// </summary>
        public void ScanModules()
        {
            if (!scanInProgress)
            {
                if (currentState != OpenDMXStates.Waiting)
                {
                    AddLineToList(parentForm.rmGetString("STR_SystemBusyNoScan"));
                    return;
                }
                scanInProgress = true;
                SetState(OpenDMXStates.ScanModules);
            }
        }

        /// <summary>
        /// Runs the same scan as the parameterless overload.
        /// </summary>
        public void ScanModules(List<int> modules)
        {
            ScanModules();
        }

        /// <summary>
        /// Null while a scan or compare is pending; the form polls this until it gets the result.
        /// </summary>
        public ScanCompare ScanModulesComplete()
        {
            if (scanInProgress) { return null; }

            return ModulesAndPins;
        }

        public void ScriptCompare()
        {
            if (!scanInProgress)
            {
                if (currentState != OpenDMXStates.Waiting)
                {
                    AddLineToList(parentForm.rmGetString("STR_SystemBusyNoScan"));
                    return;
                }
                scanInProgress = true;
                SetState(OpenDMXStates.ScriptCompare);
            }
        }

        public ScanCompare ScriptCompareComplete()
        {
            if (scanInProgress) { return null; }

            return ModulesAndPins;
        }

        /// <summary>
        /// Arming only sets the flag. Disarming stops every timed channel, wakes the worker and
        /// moves to Stop, which stops the clock.
        /// </summary>
        public void SetArmed(bool armed)
        {
            systemARMED = armed;
            if (!systemARMED)
            {
                deviceDurations.StopAll();
                waitHandle.Set();
                SetState(OpenDMXStates.Stop);
            }
        }

        public bool isARMED()
        {
            return systemARMED;
        }

        /// <summary>
        /// Power-up is reported as unsupported, so this does nothing.
        /// </summary>
        public void PowerUp()
        {
        }

        /// <summary>
        /// Reported as powered only while the port is valid.
        /// </summary>
        public bool isPoweredUp()
        {
            return comPort.hasValidComPort;
        }

        /// <summary>
        /// The list is new but the line objects are the caller's, so FIRED and LOCKED changes made
        /// here are visible to the caller. The cursor is kept unless it would lie past the new end.
        /// </summary>
        public void DownloadScriptToController(List<ScriptFile.BraleLioLine> theScript)
        {
            lock (firingScript)
            {
                firingScript = new List<ScriptFile.BraleLioLine>(theScript);  // copy
                if (currentFiringIndex > firingScript.Count)
                {
                    currentFiringIndex = firingScript.Count;       // point to end to avoid crash
                }
            }
            AddLineToList(string.Format("{0} {1}", parentForm.rmGetString("STR_Downloading"), parentForm.rmGetString("STR_Complete")));
            waitHandle.Set();   // in case the work thread is sleeping with not right values!
        }

        /// <summary>
        /// Outside test mode a valid port is required; an empty script counts as not loaded.
        /// </summary>
        public bool isScriptFileLoaded()
        {
            if (!parentForm.isComTestMode() && !comPort.hasValidComPort)
            {
                return false;
            }

            if (firingScript == null)
            {
                return false;
            }

            return (firingScript.Count > 0);
        }


        /// <summary>
        /// The clock is started before the state switch, so the first PlayCurrentCue already sees
        /// running time.
        /// </summary>
        public void PlayScript()
        {
            clock.Start();
            SetState(OpenDMXStates.Play);
        }

        public void PauseScript()
        {
            clock.Pause();
            SetState(OpenDMXStates.Pause);
        }

        public void StopScript()
        {
            clock.Stop();
            SetState(OpenDMXStates.Stop);
        }

        public bool FireCueAndAdvance()
        {
            return FireCueThenAdvance();
        }

        public bool FireMacroCue(int index)
        {
            return FireMacroCueAt(index);
        }

        public void RefireCue()
        {
            RefireCurrentCue();
        }

        public void SetFirePin(ushort mod, ushort pin)
        {
            FireSingle(mod, pin);
        }

        public long GetClockMS()
        {
            return clock.GetTimeMS();
        }

        /// <summary>
        /// Moves the clock and the cursor together; for example, syncing to 30000 ms makes the
        /// first line at 29900 ms or later the next cue.
        /// </summary>
        public void SetClockSync(Int64 milliseconds)
        {
            clock.SyncTime(milliseconds);
            SetFiringIndexByTime(milliseconds);
        }

        /// <summary>
        /// Resets every FIRED flag and rewinds the cursor to the first line; indexes not yet
        /// collected by GetFiredIndexes are kept.
        /// </summary>
        public void ClearFired()
        {
            if (firingScript == null) { return; }

            foreach (ScriptFile.BraleLioLine fdl in firingScript)
            {
                fdl.FIRED = false;
            }
            currentFiringIndex = 0;
        }

        /// <summary>
        /// Hands over the indexes fired since the last call and empties the list. The array is
        /// sized under the same lock as the adds, so none is lost between the copy and the clear.
        /// </summary>
        public int[] GetFiredIndexes()
        {
            int[] indexes;

            try
            {
                lock (firedIndexes)
                {
                    indexes = new int[firedIndexes.Count];
                    firedIndexes.CopyTo(indexes);
                    firedIndexes.Clear();
                }
            }
            catch (Exception)
            {
                return null;
            }

            return indexes;
        }

        /// <summary>
        /// Holding blocks the caller, polling every 10 ms, until the worker has emptied
        /// deviceDurations after StopAll. The port's HoldFire is told only after that.
        /// </summary>
        public void SetHoldFire(bool hold)
        {
            systemHoldFire = hold;
            if (hold)
            {
                deviceDurations.StopAll();
                waitHandle.Set();
                while (deviceDurations.HasDevices())
                {
                    Thread.Sleep(10);
                }
            }

            comPort.HoldFire(hold);
        }

        public bool isHoldingFire()
        {
            return systemHoldFire;
        }

        #region LockOut and Macro methods

        public void PlayMacro(long start, long end)
        {
            // Do nothing! Not currently supported.
        }

        public void PlayMacro(int id)
        {
            // Do nothing! Not currently supported.
        }

        /// <summary>
        /// Unlocks every line, whatever lock source set it.
        /// </summary>
        public void ClearLockouts()
        {
            if (firingScript == null) { return; }

            foreach (ScriptFile.BraleLioLine fdl in firingScript)
            {
                fdl.LOCKED = false;
            }
        }

        /// <summary>
        /// index is a list position, not the INDEX field; a position outside the list throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public void SetLockout(int index, bool enable)
        {
            if (firingScript == null) { return; }
            firingScript[index].LOCKED = enable;
        }

        /// <summary>
        /// POS is compared with ==, so the match is exact and case-sensitive.
        /// </summary>
        public void SetPosLock(string pos, bool enable)
        {
            if (firingScript == null) { return; }
            foreach (ScriptFile.BraleLioLine fdl in firingScript)
            {
                if (fdl.POS == pos)
                {
                    fdl.LOCKED = enable;
                }
            }
        }

        /// <summary>
        /// A module string that does not parse leaves mod at 0, so the lines for module 0 are
        /// changed. For example "12" affects module 12, and "x" affects module 0.
        /// </summary>
        public void SetModuleLock(string module, bool enable)
        {
            if (firingScript == null) { return; }
            UInt16 mod = 0;
            UInt16.TryParse(module, out mod);
            foreach (ScriptFile.BraleLioLine fdl in firingScript)
            {
                if (fdl.MODULE == mod)
                {
                    fdl.LOCKED = enable;
                }
            }
        }

        /// <summary>
        /// Any shared bit locks a line and no shared bit unlocks it, overriding earlier locks.
        /// Example: mask 0x05 locks a line with PresetLocks 0x04 and unlocks one with 0x02.
        /// </summary>
        public void SetPresetLock(byte mask)
        {
            if (firingScript == null) { return; }

            foreach (ScriptFile.BraleLioLine fdl in firingScript)
            {
                if ((fdl.PresetLocks & mask) == 0)
                {
                    fdl.LOCKED = false;
                }
                else
                {
                    fdl.LOCKED = true;
                }
            }
        }

        /// <summary>
        /// The enable request is ignored and true is returned.
        /// </summary>
        public bool SetJoinEnable(bool enable)
        {
            return true;
        }

        #endregion

        #region logging methods

        /// <summary>
        /// Every list line and log entry is prefixed with the controller's name from SetName.
        /// </summary>
        void AddLineToList(string line)
        {
            parentForm.uiListAddLine(string.Format("{0}: {1}", myName, line));
        }

        /// <summary>
        /// The message is formatted first and then prefixed with the name; with no logger every
        /// helper returns at once.
        /// </summary>
        void LogDebug(string format, params object[] args)
        {
            if (Log == null) { return; }
            string str = string.Format(format, args);
            Log.DebugFormat("{0} {1}", myName, str);
        }

        void LogDebugEx(string str, Exception ex)
        {
            if (Log == null) { return; }
            Log.Debug(string.Format("{0} {1}", myName, str), ex);
        }

        void LogInfo(string format, params object[] args)
        {
            if (Log == null) { return; }
            string str = string.Format(format, args);
            Log.InfoFormat("{0} {1}", myName, str);
        }

        void LogInfoEx(string str, Exception ex)
        {
            if (Log == null) { return; }
            Log.Info(string.Format("{0} {1}", myName, str), ex);
        }

        void LogWarn(string format, params object[] args)
        {
            if (Log == null) { return; }
            string str = string.Format(format, args);
            Log.WarnFormat("{0} {1}", myName, str);
        }

        void LogWarnEx(string str, Exception ex)
        {
            if (Log == null) { return; }
            Log.Warn(string.Format("{0} {1}", myName, str), ex);
        }

        void LogError(string format, params object[] args)
        {
            if (Log == null) { return; }
            string str = string.Format(format, args);
            Log.ErrorFormat("{0} {1}", myName, str);
        }

        void LogErrorEx(string str, Exception ex)
        {
            if (Log == null) { return; }
            Log.Error(string.Format("{0} {1}", myName, str), ex);
        }

        #endregion
    }
}
