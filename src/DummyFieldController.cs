/*
 * Stands in for a field controller when no hardware is attached. Every capability query reports
 * false, and commands do nothing. Queries return fixed values. The constructor starts a background
 * worker that posts a ready status and then blocks on an auto-reset event. It ends only after
 * CloseWorkThread requests cancellation and signals the event.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using log4net;

using System.ComponentModel;
using System.Threading;

using System.Xml.Serialization;
using System.IO.Ports;


namespace BraleLio
{
    class DummyFieldController : IFieldController
    {
        private ILog Log;
        private Form1 parentForm;
        private string myName;
        private Clock clock;

        BackgroundWorker bgWorkerThread;
        /// <summary>
        /// Starts unsignalled, so the worker blocks on its first wait. It resets after releasing
        /// one waiter, so each Set wakes the loop for one pass.
        /// </summary>
        private AutoResetEvent waitHandle = new AutoResetEvent(false);
        enum DummyStates { Waiting, Cancel }
        DummyStates currentState;
        DummyStates previousState;


        /// <summary>
        /// The worker starts before the constructor returns; without a later CloseWorkThread call
        /// it stays blocked on the wait handle.
        /// </summary>
        public DummyFieldController(Form1 form, ILog log)
        {
            parentForm = form;
            Log = log;
            clock = new Clock();

              // Initialize the background worker.
            bgWorkerThread = new BackgroundWorker();
            bgWorkerThread.DoWork += DoWork;
            bgWorkerThread.RunWorkerCompleted += RunWorkerCompleted;
             // CloseWorkThread relies on this, since CancelAsync throws InvalidOperationException
             // when cancellation is not supported.
             bgWorkerThread.WorkerSupportsCancellation = true;
              // Start the background workers
              bgWorkerThread.RunWorkerAsync(this);

        }

        /// <summary>
        /// Each capability query below answers false.
        /// </summary>
        public bool doesSupportScanModules(){return false;}
        public bool doesSupportModulePowerUp() {return false;}
        public bool doesSupportCustomLocks(){return false;}
        public bool doesSupportModuleLocks(){return false;}
        public bool doesSupportPosLocks(){return false;}
        public bool doesSupportSoftwareLocks(){return false;}
        public bool doesSupportMacros(){return false;}
        public bool doesSupportHoldFire(){return false;}
        public bool doesSupportHardwareScriptExecution(){return false;}
        public bool isHexAddressed() { return false;}


        // The background thread.
        public void DoWork(object sender, DoWorkEventArgs e)
        {
            parentForm.uiStatus1(parentForm.rmGetString("STR_Ready"), null,null);
            parentForm.uiStatus3("", null, null);
            previousState = DummyStates.Waiting;

            BackgroundWorker worker = (BackgroundWorker)sender;
            // Both conditions are re-checked only after a wake-up; between signals the infinite
            // WaitOne keeps the thread idle.
            while ((currentState != DummyStates.Cancel) && (!worker.CancellationPending))
            {
                waitHandle.WaitOne(Timeout.Infinite);
                previousState = currentState;
            }
        }
        public void RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An exception thrown inside DoWork arrives here in e.Error and is shown in a message
            // box; a normal end shows nothing.
            if (e.Error != null)
                MessageBox.Show(e.Error.Message);
        }
        public void CloseWorkThread()
        {
            bgWorkerThread.CancelAsync();
            // Cancellation is requested before the event is set so the woken loop sees
            // CancellationPending as true. In the reverse order the loop could re-check too early
            // and block again.
            waitHandle.Set();
        }



        // Terminal Specific
        public int MinPin() { return 0; }
        /// <summary>
        /// The reported ranges are fixed: pins 0 to 16 and modules 0 to 127.
        /// </summary>
        public int MaxPin() { return 16; }
        public int MinModule() { return 0; }
        public int MaxModule() { return 127; }
        public FCTypes GetFCType() { return FCTypes.None; }

        public void SetName(string name)
        {
            myName = name;
        }
        public string GetName()
        {
            return myName;
        }


        //COM specific commands
        public bool isComPortOpen() { return false;}
        public bool OpenComPort() { return false; }
        public void CloseComPort() { }
                
        public string GetComPort() { return parentForm.rmGetString("STR_NoComs"); }
        public UIComportStatus GetComPortStatus() {return UIComportStatus.Closed; }
        /// <summary>
        /// Reports COM_OK even though isComPortOpen says no port is open.
        /// </summary>
        public ComPortStatus TestConnection() { return ComPortStatus.COM_OK; }
        public void ScanModules() { }
        public void ScanModules(List<int> modules) { }

        
        /// <summary>
        /// Each call returns a new default ScanCompare, since no scan takes place.
        /// </summary>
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
        
        public void SetArmed(bool armed) { }
        public bool isARMED() { return false; }

        public void PowerUp() { }
        public bool isPoweredUp() { return true; }

        public void DownloadScriptToController(List<ScriptFile.BraleLioLine> theScript) {    }
        public bool isScriptFileLoaded() { return false; }

        public void PlayScript() { }
        public void PauseScript() { }
        public void StopScript() { }

        public bool FireCueAndAdvance() { return false; }
        public bool FireMacroCue(int index) { return false; }
        public void RefireCue() { }
        public void SetFirePin(ushort mod, ushort pin) { }
        /// <summary>
        /// Returns null rather than an empty array, so callers must check before iterating.
        /// </summary>
        public int[] GetFiredIndexes() { return null; }
        /// <summary>
        /// The clock stays at zero; SetClockSync does not change it.
        /// </summary>
        public long GetClockMS() { return 0; }
        public void SetClockSync(long milliseconds) { }
        public void ClearFired() { }

        public void SetHoldFire(bool hold) { }
        public bool isHoldingFire() { return false; }

        public void PlayMacro(long start, long end) {}
        public void PlayMacro(int id) { }

        public void ClearLockouts() { }
        public void SetLockout(int index, bool enable) { }
        public void SetPosLock(string pos, bool enable) { }
        public void SetModuleLock(string module, bool enable) { }
        public void SetPresetLock(byte mask) { }

        public bool SetJoinEnable(bool enable) { return false; }
    }
}
