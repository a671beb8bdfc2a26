/*
 * Simulates a field controller that has no hardware. The constructor starts a BackgroundWorker
 * that walks a copied firing script in clock order, marking each due, unlocked cue as fired and
 * logging it instead of sending anything. Public calls such as PlayScript, PauseScript, StopScript
 * and SetArmed change a shared state and signal an AutoResetEvent. The worker loop either sleeps
 * until that signal or, while playing, sleeps only until the next cue is due. The script position
 * is kept in currentFiringIndex, which survives new downloads, pauses and stops. Most capability
 * and hardware methods return fixed values or do nothing.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace BraleLio
{
    class BGWTestFieldController : IFieldController
    {
        private ILog Log;
        private Form1 parentForm;
        private string myName;
        private bool systemARMED;
        private Clock clock;
        /// <summary>
        /// Null until DownloadScriptToController runs, and after that always a new list built from
        /// the one passed in. The line objects are shared with the caller, so FIRED flags set here
        /// show up on the caller's lines.
        /// </summary>
        private List<ScriptFile.BraleLioLine> firingScript = null;
        /// <summary>
        /// Index of the cue the worker looks at next. It starts at 0 and changes only when
        /// GetNextFiringCommand moves it forward or DownloadScriptToController clamps it.
        /// </summary>
        private int currentFiringIndex;
        private BackgroundWorker bgWorkerThread;
        /// <summary>
        /// Auto-reset, so each Set releases a single WaitOne. A Set made while the worker is busy
        /// is kept, and the worker's next wait then returns at once.
        /// </summary>
        private System.Threading.AutoResetEvent waitHandle = new System.Threading.AutoResetEvent(false);
        /// <summary>
        /// Written by SetState on the calling thread and read by DoWork on the worker thread.
        /// </summary>
        private BGWStates currentState;
        private BGWStates previousState;

        ///////////////////////////////////////////////////////////////////////////
        /// INITIALIZATION

        public BGWTestFieldController(Form1 form, ILog log)
        {
            this.parentForm = form;
            this.Log = log;

            this.systemARMED = false;
            this.clock = new Clock();

            bgWorkerThread = new BackgroundWorker();
            bgWorkerThread.DoWork += new DoWorkEventHandler(DoWork);
            bgWorkerThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(RunWorkerCompleted);
            bgWorkerThread.WorkerSupportsCancellation = true;
            // The worker starts at once, before any script is downloaded or any state is set.
            bgWorkerThread.RunWorkerAsync(this);
        }

        ~BGWTestFieldController()
        {
        }

        ///////////////////////////////////////////////////////////////////////////

        public bool doesSupportScanModules()
        {
            return false; 
        }

        public bool doesSupportModulePowerUp()
        {
            return false;
        }
        public bool doesSupportCustomLocks()
        {
            return false;
        }

        public bool doesSupportModuleLocks()
        {
            return false;
        }
        public bool doesSupportPosLocks()
        {
            return false;
        }

        public bool doesSupportSoftwareLocks()
        {
            return false;
        }

        public bool doesSupportMacros()
        {
            return false;
        }

        public bool doesSupportHoldFire()
        {
            return false;
        }

        public bool doesSupportHardwareScriptExecution()
        {
            return false;
        }

        public bool isHexAddressed()
        {
            return false;
        }

        /////////////////
        // Communication Thread

        private void SetState(BGWStates newState)
        {
            Log.InfoFormat("OpenDMXFC: Setting State to {0}", newState);

            previousState = currentState;
            currentState = newState;
            // Without this signal, a state change made while the worker is parked in the default
            // branch would never be seen, because that wait has no timeout.
            waitHandle.Set();
        }

        public void DoWork(object sender, DoWorkEventArgs e)
        {
            parentForm.uiStatus1(parentForm.rmGetString("STR_Ready"));
            parentForm.uiStatus3("");

            previousState = BGWStates.Waiting;

            BackgroundWorker worker = (BackgroundWorker)sender;
            Log.Info("BGWTest is ready to begin");

            // The loop runs until a Cancel state or a CancelAsync request; CloseWorkThread also
            // signals the handle, so the request is seen without waiting for the current wait to
            // end.
            while (currentState != BGWStates.Cancel && !worker.CancellationPending)
            {
                switch (currentState)
                {
                    case BGWStates.Play:
                        // Gets -1 when the script is used up, or else the milliseconds until the
                        // next cue.
                        int wait = PlayCurrentCue();

                        if (wait < 0)
                        {
                            // No cues are left, so the state drops to Stop. SetState's own signal
                            // makes the next default-branch wait return at once, and the loop then
                            // parks on the following pass.
                            SetState(BGWStates.Stop);
                        }
                        else
                        {
                            // Sleeps until the next cue is due, but any SetState, download or
                            // close wakes it early. The loop then re-reads the state and
                            // recomputes the wait from the clock, so an early wake costs only one
                            // extra pass.
                            waitHandle.WaitOne(wait);
                        }
                        break;

                    default:
                        // Any state other than Play parks the worker until SetState,
                        // DownloadScriptToController or CloseWorkThread signals the handle.
                        waitHandle.WaitOne(System.Threading.Timeout.Infinite);
                        break;
                }
            }
        }

        public void RunWorkerCompleted(object sender,
            RunWorkerCompletedEventArgs e)
        {
            Log.Info("BGWTest Complete.");
            // An exception thrown out of DoWork ends the loop and arrives here as e.Error.
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message);
            }
        }

        public void CloseWorkThread()
        {
            bgWorkerThread.CancelAsync();
            // CancelAsync only sets CancellationPending. This Set is what wakes a parked worker so
            // the while condition gets checked.
            waitHandle.Set();
        }

        public void OpenDMXComms_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            Log.InfoFormat("BGWTest OpenDMXComms ProgressChanged to {0}", (FT_STATUS)e.UserState);
        }

        /// <summary>
        /// Fires every cue that is due and returns the milliseconds to wait for the next one, or -1
        /// when none is left. A cue counts as due when it is at most 1 ms ahead of the clock.
        /// Example: with the clock at 1000 and the current cue at 1001, the wait is 1, so the cue
        /// fires. If the next unlocked cue is at 980, its wait is clamped to 0 and the loop fires
        /// it too. If it is at 1500, the method returns 500.
        /// </summary>
        private int PlayCurrentCue()
        {
            int waitForMS = -1;
            ScriptFile.BraleLioLine fdl = null;

            while (waitForMS <= 0)
            {
                fdl = GetCurrentFiringCommand();

                if (fdl == null)
                {
                    return -1;
                }

                // The long difference is cast to int, which holds gaps up to about 24 days.
                waitForMS = (int)(fdl.MS - clock.GetTimeMS());

                if (waitForMS <= 1)
                {
                    DateTime startFire = DateTime.Now;
                    // The current line is passed on even when it is locked. FireCueLine returns
                    // early for such a line, and GetNextFiringCommand then moves past it.
                    FireCueLine(fdl);
                    TimeSpan compTime = DateTime.Now - startFire;

                    Log.InfoFormat("BGWTest => FireCueLine delta time is {0} ms", compTime.TotalMilliseconds);

                    fdl = GetNextFiringCommand();

                    if (fdl == null)
                    {
                        return -1;
                    }
                    waitForMS = (int)(fdl.MS - clock.GetTimeMS());
                    waitForMS = (waitForMS < 0) ? 0 : waitForMS;
                }
            }

            return waitForMS;
        }

        /// <summary>
        /// Marks a cue as fired without touching hardware. Locked cues and cues with a blank TYPE
        /// stay unfired. In com test mode, the cue is marked fired before the TYPE check and
        /// without the log line.
        /// </summary>
        private void FireCueLine(ScriptFile.BraleLioLine fdl)
        {
            // ignore cues that are locked out
            if (fdl.LOCKED) return;

            // pretend execute when in test mode
            if (parentForm.isComTestMode())
            {
                fdl.FIRED = true;
                return;
            }

            string theType = fdl.TYPE;
            if (String.IsNullOrWhiteSpace(theType)) return;
            ushort thisModule = fdl.MODULE;
            ushort thisPin = fdl.PIN;

            try
            {
                Log.InfoFormat("BGWTest SimpleDMXTrigger : Sending command: {0} @ {1} : {2} (clock was {3})", thisModule, thisPin, fdl.MS, clock.GetTimeMS());

                // no hardware here, so mark the cue as fired
                fdl.FIRED = true;
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("!EXCEPTION: FireCue {0:X2}:{1:X2} - {2}", thisModule, thisPin, ex.Message);
                // Module and pin are shown as two-digit hex, so module 10 and pin 3 appear as
                // 0A:03.
                parentForm.uiStatus3(String.Format("{0} {1:X2}:{2:X2}", parentForm.rmGetString("STR_Failed"), thisModule, thisPin));
                this.parentForm.uiComProblems(ex);
            }
        }

        public int[] GetFiredIndexes()
        {
            return null;
        }

        /// <summary>
        /// Returns the line at the current index, whether locked or not. Returns null when no
        /// script is loaded or the index has reached Count.
        /// </summary>
        private ScriptFile.BraleLioLine GetCurrentFiringCommand()
        {
            ScriptFile.BraleLioLine theCurrentScriptLine = null;

            if (firingScript != null && currentFiringIndex < firingScript.Count)
            {
                theCurrentScriptLine = firingScript[currentFiringIndex];
            }

            return theCurrentScriptLine;
        }

        private ScriptFile.BraleLioLine GetNextFiringCommand()
        {
            // no script specified, so just return empty
            if (firingScript == null)
            {
                return null;
            }

            ScriptFile.BraleLioLine nextUnlockedLine = null;

            while (currentFiringIndex < firingScript.Count - 1)
            {
                currentFiringIndex++;
                if (!firingScript[currentFiringIndex].LOCKED)
                {
                    nextUnlockedLine = firingScript[currentFiringIndex];
                    break;
                }
            }

            return nextUnlockedLine;
        }

        ///////////////////////////////////////////////////////////////////////////

        public int MinPin()
        {
            return 0;
        }

        public int MaxPin()
        {
            return 16;
        }

        // value representing 0 is a local comm fire
        public int MinModule()
        {
            return 0;
        }

        // value representing 127 is for all
        public int MaxModule()
        {
            return 127;
        }

        public FCTypes GetFCType()
        {
            return FCTypes.None;
        }

        public void SetName(string name)
        {
            myName = name;
        }

        public string GetName()
        {
            return myName;
        }

        public bool isComPortOpen()
        {
            Log.Info("BGWTest isComPortOpen.");
            return true;
        }

        public bool OpenComPort()
        {
            Log.Info("BGWTest OpenComPort.");
            return true;
        }

        public void CloseComPort()
        {
            Log.Info("BGWTest CloseComPort.");
        }

        public string GetComPort()
        {
            return parentForm.rmGetString("STR_NoComs");
        }

        public UIComportStatus GetComPortStatus()
        {
            return UIComportStatus.Closed;
        }

        public ComPortStatus TestConnection()
        {
            return ComPortStatus.COM_OK;
        }

        public void ScanModules()
        {
        }

       public void ScanModules(List<int> modules)
        {
        }

        public ScanCompare ScanModulesComplete()
        {
            return new ScanCompare();
        }

        public void ScriptCompare()
        {
        }

        public ScanCompare ScriptCompareComplete()
        {
            return new ScanCompare();
        }

        public void SetArmed(bool armed)
        {
            Log.Info("BGWTest SetArmed.");
            this.systemARMED = armed;
            if (!systemARMED)
            {
                // Disarming parks the worker in Stop but leaves the clock untouched. Arming does
                // not start playback by itself.
                SetState(BGWStates.Stop);
            }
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
            return true;
        }

        public void DownloadScriptToController(List<ScriptFile.BraleLioLine> theScript)
        {
            // A new script keeps currentFiringIndex, so playback carries on at the same position
            // in the new list.
            this.firingScript = new List<ScriptFile.BraleLioLine>(theScript);

            // keep our current place in the script
            if (currentFiringIndex > firingScript.Count)
            {
                // An index past the end is pulled back to Count, where GetCurrentFiringCommand
                // returns null. Example: index 10 with a new 4-line script becomes 4.
                currentFiringIndex = firingScript.Count;
            }

            // Wakes a parked worker. While in Play, this makes it recompute the next wait against
            // the new script at once.
            waitHandle.Set();
        }

        public bool isScriptFileLoaded()
        {
            if (firingScript == null)
            {
                return false;
            }

            return firingScript.Count > 0;
        }

        public void PlayScript()
        {
            Log.Info("BGWTest PlayScript.");
            // Clock.Start resumes from the elapsed time that Pause kept, so pausing and then
            // playing continues where it left off.
            clock.Start();
            SetState(BGWStates.Play);
        }

        public void PauseScript()
        {
            Log.Info("BGWTest PauseScript.");
            clock.Pause();
            SetState(BGWStates.Pause);
        }

        public void StopScript()
        {
            Log.Info("BGWTest StopScript.");
            // Resets the clock to zero but not currentFiringIndex. A later PlayScript therefore
            // resumes from the same cue with the clock starting over.
            clock.Stop();
            SetState(BGWStates.Stop);
        }

        public bool FireCueAndAdvance()
        {
            Log.Info("BGWTest FireCue.");
            return true;
        }

        public bool FireMacroCue(int index)
        {
            Log.Info("BGWTest FireMacroCue.");
            return true;
        }

        public void RefireCue()
        {
        }

        public void SetFirePin(ushort mod, ushort pin)
        {
        }

        public long GetClockMS()
        {
            return clock.GetTimeMS();
        }
  
        public void SetClockSync(long milliseconds)
        {
            Log.Info("BGWTest SetClockSync");
            // The worker sees the new time only at its next wake, because this call does not
            // signal the handle.
            clock.SyncTime(milliseconds);
        }

        public void ClearFired()
        {
        }

        public void SetHoldFire(bool hold)
        {
        }

        public bool isHoldingFire()
        {
            return false;
        }

        public void PlayMacro(long start, long end)
        {
        }

        public void PlayMacro(int id)
        {
        }
        public void ClearLockouts()
        {
        }

        public void SetLockout(int index, bool enable)
        {
        }

        public void SetPosLock(string pos, bool enable)
        {
        }


        public void SetModuleLock(string module, bool enable)
        {
        }

        public void SetPresetLock(byte mask)
        {
        }


        public bool SetJoinEnable(bool enable)
        {
            return false;
        }
    }
}
