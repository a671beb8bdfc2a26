/*
 * Implements IFieldController for the PyroLEDA controller type without any hardware link. Every
 * capability query and isHexAddressed return false, and the port is reported as closed with the
 * localized no-coms text. The pin range is 0–31 and the module range is 0–99, while most action
 * methods do nothing. Both scan and compare hand back the single ScanCompare built in the
 * constructor, so callers polling for a non-null result finish on the first poll. The constructor
 * starts a background worker that sets the form's status text and then blocks on an event.
 * CloseWorkThread cancels the worker and wakes it so that it can exit.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using log4net;


namespace BraleLio
{
    class PyroLEDAFieldController : IFieldController
    {
        private ILog Log;
        private Form1 parentForm;
#pragma warning disable 169,414
        private string myName;
        private Clock clock;
        /// <summary>
        /// This one object is created in the constructor and returned by both ScanModulesComplete
        /// and ScriptCompareComplete.
        /// </summary>
        private ScanCompare ModulesAndPins;

        private BackgroundWorker bgWorkerThread;
        /// <summary>
        /// The worker loop blocks on this event. In the code here, only CloseWorkThread signals it.
        /// </summary>
        private AutoResetEvent waitHandle = new AutoResetEvent(false);
#pragma warning restore 169
        
        private PLStates currentState;
        private PLStates previousState;

        public PyroLEDAFieldController(Form1 form, ILog log)
        {
            ModulesAndPins = new ScanCompare();

            parentForm = form;
            Log = log;
            clock = new Clock();

            bgWorkerThread = new BackgroundWorker();
            bgWorkerThread.DoWork += DoWork;
            bgWorkerThread.RunWorkerCompleted += RunWorkerCompleted;
            bgWorkerThread.WorkerSupportsCancellation = true;
            // The worker starts during construction, so DoWork begins as soon as the object
            // exists.
            bgWorkerThread.RunWorkerAsync(this);
        }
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
        /// <summary>
        /// Returning false means ScanModules parses any typed module numbers as decimal, not hex.
        /// </summary>
        public bool isHexAddressed()
        {
            return false;
        }

        public void DoWork(object sender, DoWorkEventArgs e)
        {
            parentForm.uiStatus1(parentForm.rmGetString("STR_Ready"));
            parentForm.uiStatus3("");

            previousState = PLStates.Waiting;
            BackgroundWorker worker = (BackgroundWorker)sender;

            // Each pass sleeps until the event is set, then copies currentState into previousState
            // and checks again. The loop ends when the state is Cancel or cancellation has been
            // requested.
            while (currentState != PLStates.Cancel && !worker.CancellationPending)
            {
                waitHandle.WaitOne(Timeout.Infinite);
                previousState = currentState;
            }
        }
        /// <summary>
        /// This runs after DoWork returns. If DoWork threw, the exception message is shown in a
        /// message box.
        /// </summary>
        public void RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                // display error somewhere
                System.Windows.Forms.MessageBox.Show(e.Error.Message);
            }
        }
        public void CloseWorkThread()
        {
            // The order matters here. CancelAsync first sets CancellationPending, and then Set
            // releases the WaitOne so the loop can see the flag and leave. Without the Set call,
            // the worker would stay blocked.
            bgWorkerThread.CancelAsync();
            waitHandle.Set();
        }
        public FCTypes GetFCType()
        {
            return FCTypes.PyroLEDA;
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
            return 0;
        }
        public int MaxPin()
        {
            return 31;
        }
        public int MinModule()
        {
            return 0;
        }
        public int MaxModule()
        {
            return 99;
        }
        public bool isComPortOpen()
        {
            return false;
        }
        public bool OpenComPort()
        {
            return false;
        }
        public void CloseComPort()
        {
        }
        /// <summary>
        /// Instead of a port name, this returns the localized text from the form's resources.
        /// </summary>
        public string GetComPort()
        {
            return parentForm.rmGetString("STR_NoComs");
        }

        public UIComportStatus GetComPortStatus()
        {
            return UIComportStatus.Closed;
        }

        /// <summary>
        /// This reports COM_OK even though there is no port to test.
        /// </summary>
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
        /// <summary>
        /// The same non-null object is returned on every call, so the polling loop in ScanModules
        /// never has to wait.
        /// </summary>
        public ScanCompare ScanModulesComplete()
        {
            return ModulesAndPins;
        }
        public void ScriptCompare()
        {
        }
        public ScanCompare ScriptCompareComplete()
        {
            return ModulesAndPins;
        }
        public void SetArmed(bool armed)
        {
        }
        public bool isARMED()
        {
            return false;
        }
        public void PowerUp()
        {
        }
        /// <summary>
        /// This always reports powered up, while isARMED always reports false.
        /// </summary>
        public bool isPoweredUp()
        {
            return true;
        }
        public void DownloadScriptToController(List<ScriptFile.BraleLioLine> theScript)
        {
        }
        public bool isScriptFileLoaded()
        {
            return false;
        }
        public void PlayScript()
        {
        }
        public void PauseScript()
        {
        }
        public void StopScript()
        {
        }
        public bool FireCueAndAdvance()
        {
            return false;
        }
        public bool FireMacroCue(int index)
        {
            return false;
        }
        public void RefireCue()
        {
        }
        public void SetFirePin(ushort mod, ushort pin)
        {
        }
        /// <summary>
        /// This returns null, not an empty array, so callers must handle null.
        /// </summary>
        public int[] GetFiredIndexes()
        {
            return null;
        }
        public long GetClockMS()
        {
            return 0;
        }
        public void SetClockSync(long milliseconds)
        {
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
