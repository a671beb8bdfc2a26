/*
 * Holds the main window's shared state, along with its startup, shutdown, status and language
 * logic. The constructor hooks a resolver for embedded DLLs, reads the INI file and applies the
 * saved language before it builds the designer controls. Form1_Load then captures the default
 * colors, starts the blink and clock timers and sets up each tab, and it sets formLoaded last so
 * that change handlers fired during setup skip their INI writes. UpdateStatus1 turns the ARMED,
 * PLAY, PAUSE and HOLD FIRE flags into status text and a blink flag, which BlinkingItems acts on
 * every 500 ms. WndProc turns WM_COPYDATA messages into SyncPlay, SyncPause and SyncStop calls and
 * feeds the heartbeat flags that SDHeartbeatElapsed checks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;
using BraleLio.Properties;

namespace BraleLio
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Logger handed in by the constructor and assigned before anything else there, since the
        /// startup banner and FDUtilities both use it.
        /// </summary>
        private log4net.ILog Log;

        /// <summary>
        /// Ticks every 500 ms once Form1_Load starts it, calling BlinkingItems to flash the status
        /// label or beep; Form1_Closing stops it.
        /// </summary>
        Timer blinkingText;
        /// <summary>
        /// Ticks every 100 ms, calling UpdateClockWork to refresh the show clock and the next-shot
        /// countdown.
        /// </summary>
        Timer clockDisplay;

        /**********************************************************************************************/
        /* TESTING HOOK - indicate if we are running in the COM Port Tester mode                      */
        public bool isComTestMode()
        {
            // Always false here, so Form1_Load skips the non-production warning box.
            return false;
        }
        /// <summary>
        /// Starts true and is then replaced by the INI FirstTimeWiz value. That value counts as on
        /// only when it is exactly the text True, and a missing language setting forces it back on.
        /// </summary>
        private bool _isFirstTimeWiz = true;

        /**********************************************************************************************/
        /* CLOCK                                                                                      */
        /**********************************************************************************************/
        bool blinkStatus1;          // when playing blink the text in the status1 field
        /// <summary>
        /// Flips on every blink tick, so each visual or audible state lasts 500 ms and a full blink
        /// cycle takes one second.
        /// </summary>
        bool blinkToggle;
        /// <summary>
        /// BlinkingItems post-decrements this, so it beeps while the count reads 5, 4, 3, 2 and 1,
        /// then drops to 0 and below and stays silent.
        /// </summary>
        int beepArmed = 5;          // Only beep 5 times when first Armed
        /// <summary>
        /// Show clock. UpdateClockWork reads its elapsed time and its countdown to the next shot.
        /// </summary>
        private Clock clock;
        /// <summary>
        /// A separate Clock instance for macros, created alongside the show clock in the
        /// constructor.
        /// </summary>
        private Clock macroClock;

        /**********************************************************************************************/
        private bool _isARMED;             // track the device ARMing state
        private bool _isHOLDFIRE;          // track the device HOLD FIRE state
        /// <summary>
        /// _isPlaying and _isPausing feed UpdateStatus1, where pausing takes priority over playing
        /// when both are set.
        /// </summary>
        private bool _isPlaying;           // track if we are in PLAY mode
        private bool _isPausing;           // track if we are in PAUSE mode
        /// <summary>
        /// Language name as shown in comboLanguages, such as English or Spanish; SetLanguage turns
        /// it into a culture code.
        /// </summary>
        private string _language;
        private bool _isInterlockPressed;
        /// <summary>
        /// Gates the armed beeps in BlinkingItems; no beep sounds while this is false.
        /// </summary>
        private bool _playSounds;
        private int _midiAudioOutputID;
        private int _midiKeypadInputID;
        private int _midiKeypadOutputID;

        // handy, thorough, explanation here: http://msdn.microsoft.com/en-us/library/41y35afc.aspx
        private System.Resources.ResourceManager RM;
        /// <summary>
        /// Culture that RefreshResources applies to each control; SetLanguage sets it only after
        /// the form has loaded.
        /// </summary>
        private System.Globalization.CultureInfo             CurrentLocale;
        /// <summary>
        /// Background color per tab page, read by gradientTab1_DrawItem. Every page that is drawn
        /// needs an entry or the lookup throws, so Form1_Load registers all six tabs.
        /// </summary>
        private Dictionary<TabPage, Color> TabBackColors = new Dictionary<TabPage, Color>();

        /// <summary>
        /// True while a sync source counts as active. The play messages in WndProc set it; the stop
        /// message and switching to manual or auto playback clear it.
        /// </summary>
        bool lookingForSeenHeartbeats;
        /// <summary>
        /// Each play message in WndProc sets this and SDHeartbeatElapsed clears it. If it is still
        /// false on the next check, no message arrived during a full interval.
        /// </summary>
        bool hasSeenHeartbeat;

        /// <summary>
        /// The standard Windows message number for WM_COPYDATA, which another process uses to pass
        /// a COPYDATASTRUCT to this window.
        /// </summary>
        private int WM_COPYDATA = 0x4a;                    // Custom Message
        /// <summary>
        /// False until the very end of Form1_Load and again from the start of Form1_Closing.
        /// Handlers check it so that events raised while controls are filled or torn down do not
        /// write the INI file or rebuild resources.
        /// </summary>
        private bool formLoaded = false;

        /// <summary>
        /// Handles INI access and sounds; created in the constructor before the INI file is read.
        /// </summary>
        public FDUtilities utils;

        /// <summary>
        /// Default colors captured from the designer controls in Form1_Load, kept so later code can
        /// restore a control's normal look.
        /// </summary>
        Color btnBackColor;
        Color btnForeColor;
        Color lblBackColor;
        Color lblForeColor;
        Color tabBackColor;

        /// <summary>
        /// colorClock is the clock box's original back color. status1ForeColor and status1BackColor
        /// hold the colors UpdateStatus1 last chose, which BlinkingItems restores when the label is
        /// not blinking.
        /// </summary>
        Color colorClock;
        Color status1ForeColor;
        Color status1BackColor;
        Color viewBackColor;

        /**********************************************************************************************/
        /* Form controls                                                                              */
        /**********************************************************************************************/
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Controls created by InitializeComponent. None of them exist until the constructor calls
        /// it, so no code may touch them before that.
        /// </summary>
        private System.Windows.Forms.Button btnOpenComport;
        private GradientTabControl.GradientTab gradientTab1;
        private System.Windows.Forms.TabPage tabSystem;
        private System.Windows.Forms.TabPage tabShow;
        private System.Windows.Forms.TabPage tabSetting;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.TextBox textFirePIN;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.Button btnSTOP;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.Button btnPause;
        private System.Windows.Forms.Button btnPlay;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.RadioButton radioPlaybackAuto;
        private System.Windows.Forms.RadioButton radioPlaybackManual;
        private System.Windows.Forms.RadioButton radioPlaybackSync;
        private System.Windows.Forms.CheckBox checkAutoLoadScript;
        private System.Windows.Forms.GroupBox groupBox4;
        private System.Windows.Forms.Button btnHoldFire;
        private System.Windows.Forms.CheckBox checkPauseIfLooseSync;
        private System.Windows.Forms.TextBox textClock;
        /// <summary>
        /// Flicker-free list view type, used here for the script view, the macro view and the macro
        /// list.
        /// </summary>
        private FileWatcherDemo.ListViewNoFlicker listViewScript;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.TextBox textFiringMode;
        private System.Windows.Forms.TabPage tabLockOuts;
        private System.Windows.Forms.CheckedListBox listboxPOSLocks;
        private System.Windows.Forms.Label label17;
        private System.Windows.Forms.TextBox textHeartbeatMS;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.Label label19;
        private System.Windows.Forms.TextBox textRefreshRate;
        private System.Windows.Forms.Label label18;
        private System.Windows.Forms.Button btnClearFiredList;
        private System.Windows.Forms.CheckBox checkAllPOS;
        private System.Windows.Forms.Button btnFileOpen;
        private System.Windows.Forms.TextBox textScriptPath;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
        private System.Windows.Forms.Button btnLock1;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.Button btnLock2;
        private System.Windows.Forms.Button btnLock3;
        private System.Windows.Forms.Button btnLock4;
        private System.Windows.Forms.Button btnLock5;
        private System.Windows.Forms.Button btnLock6;
        private System.Windows.Forms.Button btnLock7;
        private System.Windows.Forms.Button btnLock8;
        private System.Windows.Forms.TabPage tabMacros;
        private System.Windows.Forms.Label labelMacro;
        private System.Windows.Forms.Label labelAddNewFC;
        private System.Windows.Forms.ComboBox comboFCTypes;
        private System.Windows.Forms.TreeView systemFCView;
        private System.Windows.Forms.Label labelMS;
        private System.Windows.Forms.TextBox textReadTimeout;
        private System.Windows.Forms.ComboBox cboHandshake;
        private System.Windows.Forms.ComboBox cboParity;
        private System.Windows.Forms.ComboBox cboStopBits;
        private System.Windows.Forms.ComboBox cboDataBits;
        private System.Windows.Forms.ComboBox cboBaudRate;
        private System.Windows.Forms.ComboBox cboComPorts;
        private System.Windows.Forms.Label labelTimeout;
        private System.Windows.Forms.Label labelDataBits;
        private System.Windows.Forms.Label labelParity;
        private System.Windows.Forms.Label labelStopBits;
        private System.Windows.Forms.Label labelBaud;
        private System.Windows.Forms.Label labelHandshake;
        private System.Windows.Forms.Label labelCOM;
        private System.Windows.Forms.ComboBox comboFCNames;
        private System.Windows.Forms.Button btnScanComports;
        private System.Windows.Forms.TabPage tabFireControl;
        private System.Windows.Forms.TreeView viewCtrlModPin;
        private System.Windows.Forms.ImageList imageListSystem;
        private System.Windows.Forms.Button btnPowerUp;
        private System.Windows.Forms.Button btnEnableFire;
        private System.Windows.Forms.Button btnDownload;
        private System.Windows.Forms.Button btnCompareToScript;
        private System.Windows.Forms.Button btnScan;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.ComboBox comboLanguages;
        private System.Windows.Forms.ListBox listMessages;
        private System.Windows.Forms.Button btnReloadScript;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Label labelProgress1;
        private System.Windows.Forms.Label labelStatus3;
        private System.Windows.Forms.Label labelStatus2;
        private System.Windows.Forms.Label labelStatus1;
        private System.Windows.Forms.Label label20;
        private System.Windows.Forms.Label labelMod;
        private System.Windows.Forms.Button btnPrevPin;
        private System.Windows.Forms.Button btnPrevModule;
        private System.Windows.Forms.Button btnNextModule;
        private System.Windows.Forms.TextBox textModule;
        private System.Windows.Forms.Button btnNextPin;
        private System.Windows.Forms.Button btnFire;
        private System.Windows.Forms.TextBox textPin;
        private System.Windows.Forms.Panel panelButtons;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox textNextShotClock;
        private System.Windows.Forms.ComboBox comboManualFireFC;
        private System.Windows.Forms.Button btnStopMacro;
        private System.Windows.Forms.Button btnPauseMacro;
        private System.Windows.Forms.Button btnPlayMacro;
        private System.Windows.Forms.CheckBox chkFirstTime;
        private System.Windows.Forms.Button btnInterlock;
        private System.Windows.Forms.CheckBox chkPlaySounds;
        private FileWatcherDemo.ListViewNoFlicker listViewMacro;
        private System.Windows.Forms.Button btnHelp;
        private System.Windows.Forms.Button btnMidiSetup;
        private System.Windows.Forms.Button btnMapMidiMacro;
        private System.Windows.Forms.Button btnMapMidiLock;
        private FileWatcherDemo.ListViewNoFlicker listMacros;
        private System.Windows.Forms.RadioButton radioModuleLock;
        private System.Windows.Forms.RadioButton radioPosLock;
        private System.Windows.Forms.CheckedListBox listboxMODLocks;
        private System.Windows.Forms.Button btnCreateDMXDevice;
        private System.Windows.Forms.Button btnAbout;

        // Lockout checkbox value changes
        //----------------------------------------
        private Dictionary<int, bool> lockChanges = new Dictionary<int, bool>();
        /// <summary>
        /// Starts at 1, matching btnLock1; the lock buttons run from 1 through 8.
        /// </summary>
        private int lastLockClicked = 1;
        private bool customLock1;
        private bool customLock2;
        private bool customLock3;
        private bool customLock4;
        private bool customLock5;
        private bool customLock6;
        private bool customLock7;
        private bool customLock8;
        private bool mappingLockMidi;

        // Macros
        //----------------------------------------
        // thread synchronization lock, protect all playing and scriptFile access with this lock
        private Object macroScriptLock = new Object();           // thread synchronization lock, to check listScript add/remove

        /**********************************************************************************************/
        /* Show Thread Variables                                                                      */
        /**********************************************************************************************/
        private Timer bgMacroWorkerTimer;
        private MacroStates macroCurrState;
        private int macroCurrFiringIndex;
        /// <summary>
        /// The macro indexes start at -1, a value no list row can have, so nothing matches until a
        /// macro is chosen or fired.
        /// </summary>
        private int macroId = -1;
        private int macroPlayIndex = -1;
        private int lastFiredMacroIndex = -1;
        private bool isMacroPlaying = false;
        private bool isMacroPaused = false;
        private bool mappingMacroMidi = false;

        /**********************************************************************************************/
        /* SHOW LIBRARY                                                                               */
        /**********************************************************************************************/
        // show playback            
        private PLAYBACK_MODE  playbackMode = PLAYBACK_MODE.PLAYBACK_MANUAL;

        /**********************************************************************************************/
        /* SETTINGS LIBRARY                                                                           */
        /**********************************************************************************************/
        public string tbiFilePath;
        // random controller variables
        // UI dispaly object variables
        private ScriptFile scriptFile = new ScriptFile();
        private List<ScriptFile.SDScriptRow> listScript;
        private int listRefreshRate = 500;                  // how often we poll the system state to update the list UI
        private bool forceScriptLoad;                       // true if the initial script load and verify means we cannot accept the show script
        private int lastFiredIndex = -1;                    // indicator of last index of any script line fired

        // random MIDI and DMX controller variabls
        private bool mappingMidi = false;

        /**********************************************************************************************/
        /* SHOW LIBRARY                                                                               */
        /**********************************************************************************************/
        private List<int> firedIndexes = new List<int>();   // the backlog of show lines fired during this show

        private System.Windows.Forms.Timer sdHeartbeat;

        private Object showScriptLock = new Object();           // thread synchronization lock, to check listScript add/remove

        /// <summary>
        /// MIDI keypad used by the form; Form1_Closing closes it and sets it to null.
        /// </summary>
        public IMidiKeypad midiKeypad;
        public DMXDevices dmxDevices = null;                // we need to create one of these if DMX script lines encountered, or configured MIDI to DMX mapping

        /**********************************************************************************************/
        /* SETTINGS LIBRARY                                                                           */
        /**********************************************************************************************/
        private System.Windows.Forms.Timer scriptRefresh;       // how often we refresh the show file list
        private bool refreshInProgress = false;                 // indicator that we haven't returned from the SyncScriptSave yet

        private System.Windows.Forms.Timer bgShowWorkerTimer;   // the background show thread that first opens all comports and waits for them to open
        private ShowStates showCurrState = ShowStates.Waiting;
        private int showCurrFiringIndex;        // current line actually firing, FIRE-PIN->SDFC->SIC->ARM->FIRE->FIRED
        public Dictionary<String, ScanCompare> FCScanStatus = new Dictionary<String, ScanCompare>();     // keep track of scanned modules vs. last downloaded
        private string _selectedSystemFC;
        private string _selectedCtrlFC;
        private bool scanInProgress;                        // only allow one scan at a time
        /// <summary>
        /// Field controllers by name. isARMED and Form1_Closing walk its values and skip null
        /// entries.
        /// </summary>
        private Dictionary<string, IFieldController> FCNames = new Dictionary<string, IFieldController>(); // local controller names and reference
        private string rmString;

        /// <summary>
        /// Builds the form in a fixed order. The assembly resolver comes first so later loads can
        /// find embedded DLLs, then logging, utilities and clocks, then the INI language and
        /// first-time flags. SetLanguage runs next so the thread culture is already set when
        /// InitializeComponent loads the designer's localized resources. Because formLoaded is
        /// still false here, SetLanguage only changes the thread culture.
        /// </summary>
        public Form1(log4net.ILog log)
        {
            Log = log;
            // load our MIDI assemblies
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
                                                       {
                                                           // our assembly compiled uses static strings, so we will use a resource name element that ends with our file name
                                                           var resourceName = new AssemblyName(args.Name).Name + ".dll";
                                                           // Finds the first embedded resource whose name ends
                                                           // with the requested simple name plus .dll. A
                                                           // request for Foo.Core yields Foo.Core.dll, so a
                                                           // resource named BraleLio.Foo.Core.dll matches.
                                                           var resource = System.Array.Find(GetType().Assembly.GetManifestResourceNames(), element => element.EndsWith(resourceName));
                                                           // Returning null tells the runtime this handler
                                                           // cannot supply the assembly, so the normal load
                                                           // failure follows.
                                                           if (resource == null)
                                                               return null;

                                                           using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                                                           {
                                                               // Copies the whole resource into memory and loads
                                                               // the assembly from those bytes rather than from a
                                                               // file on disk.
                                                               var block = new byte[stream.Length];
                                                               stream.Read(block, 0, block.Length);
                                                               return Assembly.Load(block);
                                                           }
                                                       };

            Log.Info("================================================================================");
            Log.Info(String.Format("Show Director Control Startup at UTC:{0}", DateTime.UtcNow.ToString()));
            Log.Info("================================================================================");
            
            // Created before LoadIniFile, since every INI read and update below goes through it.
            utils = new FDUtilities(Log);
            clock = new Clock();
            macroClock = new Clock();

            // LOAD INI FILE
            utils.LoadIniFile();
            _language = utils.IniGetValue(FDUtilities.IniKeys.Language);

            // Any stored value other than exactly True, including an empty one, leaves the wizard
            // off.
            _isFirstTimeWiz = utils.IniGetValue(FDUtilities.IniKeys.FirstTimeWiz) =="True" ? true : false;
            // No saved language counts as a first run. English is stored, and every first-time
            // flag, both overall and per tab, is written as True so each tab's wizard shows again.
            if (string.IsNullOrEmpty(_language))
            {
                Log.Info("First Time Wizard on because _language was null or empty");
                _language = "English";
                utils.IniUpdate(FDUtilities.IniKeys.Language, _language);
                _isFirstTimeWiz = true;
                utils.IniUpdate(FDUtilities.IniKeys.FirstTimeWiz, "True");
                utils.IniUpdate(FDUtilities.IniKeys.FirstTimeSettings, "True");
                utils.IniUpdate(FDUtilities.IniKeys.FirstTimeSystem, "True");
                utils.IniUpdate(FDUtilities.IniKeys.FirstTimeFireControl, "True");
                utils.IniUpdate(FDUtilities.IniKeys.FirstTimeShow, "True");
                utils.IniUpdate(FDUtilities.IniKeys.FirstTimeMacros, "True");
                utils.IniUpdate(FDUtilities.IniKeys.FirstTimeLockouts, "True");
            }

            // Must run before InitializeComponent so the controls are created under the chosen
            // culture.
            SetLanguage(_language);

            InitializeComponent();
            // Owner drawing hands tab painting to gradientTab1_DrawItem, which colors each tab
            // from TabBackColors.
            gradientTab1.DrawMode = TabDrawMode.OwnerDrawFixed;
            gradientTab1.DrawItem += new DrawItemEventHandler(gradientTab1_DrawItem);
        }
        /// <summary>
        /// Runs after the controls exist. It captures the default colors before any state change
        /// can alter them, then starts the timers and sets up every tab. formLoaded is set only at
        /// the end so handlers fired while controls fill skip their INI writes.
        /// </summary>
        private void Form1_Load(Object sender, EventArgs e)
        {
            // If setting the text raises comboLanguages_SelectedIndexChanged, formLoaded is still
            // false, so the language is neither saved nor reapplied.
            comboLanguages.Text = _language;

            // RM stays null until here, so UpdateStatus1 and any other code reading strings
            // through it must not run earlier.
            RM = new System.Resources.ResourceManager("BraleLio.WinFormStrings", typeof(Form1).Assembly);

            colorClock = textClock.BackColor;
            btnBackColor = btnEnableFire.BackColor;
            btnForeColor = btnEnableFire.ForeColor;
            lblBackColor = labelStatus1.BackColor;
            lblForeColor = labelStatus1.ForeColor;

            status1ForeColor = labelStatus1.ForeColor;
            status1BackColor = labelStatus1.BackColor;
            viewBackColor = listViewScript.BackColor;

            // The first tab's color becomes the default for all six tabs. btnReloadScript_Click
            // later uses the same value to reset the settings tab.
            tabBackColor = gradientTab1.TabPages[0].BackColor;
            SetTabColor(tabSetting, tabBackColor);
            SetTabColor(tabSystem, tabBackColor);
            SetTabColor(tabFireControl, tabBackColor);
            SetTabColor(tabShow, tabBackColor);
            SetTabColor(tabMacros, tabBackColor);
            SetTabColor(tabLockOuts, tabBackColor);

            // Clears the status labels, the progress label and the progress bar before any tab
            // setup writes to them.
            uiStatus1("");
            uiStatus2("");
            uiStatus3("");
            uiProgressLabel("");
            uiSetProgressBarMax(0);

            // Both timers are Windows Forms timers, so their ticks run on the UI thread and can
            // touch controls directly.
            this.blinkingText = new System.Windows.Forms.Timer();
            this.blinkingText.Tick += new EventHandler(BlinkingItems);
            this.blinkingText.Interval = 500;
            this.blinkingText.Enabled = true;
            this.blinkingText.Start();

            this.clockDisplay = new System.Windows.Forms.Timer();
            this.clockDisplay.Tick += new EventHandler(UpdateClockWork);
            this.clockDisplay.Interval = 100;            // a tenth a second
            this.clockDisplay.Enabled = true;
            this.clockDisplay.Start();

            // Every tab is initialized before any is enabled. An exception stops the remaining
            // steps and is logged and shown, but the form still finishes loading.
            try
            {
                InitSettingsTab();
                InitSystemTab();
                InitFireControlTab();
                InitShowTab();
                InitMacrosTab();
                InitLocksTab();       // init the Lockouts tab where we need to communicate with the hardware
                EnableSettingsTab();
                EnableSystemTab();
                EnableFireControlTab();
                UpdateShowButtons();
                InitMidiKeypad(true);
                EnableMacrosTab();
                EnableLocksTab();
            }
            catch (Exception ex)
            {
                Log.Error("Form1 Init threw exception : ", ex);
                MessageBox.Show("BraleLio threw exception on startup! exception = " + ex);
            }
            // Opens on the settings tab once setup is done, whatever tab the steps above may have
            // selected.
            gradientTab1.SelectedTab = tabSetting;

            // First status text, now that RM and the default label colors exist.
            UpdateStatus1();

            // if this is a COM test build of the control, then nag about it!
            if (this.isComTestMode())
                MessageBox.Show("Sam has this running in COM Test mode.  This is NON-PRODUCTION code and will not work correctly.  Please get and install a proper production version of Show Director Control.",
                                "NON-PRODUCTION TESTING VERSION");

            ShowFirstTimeWiz(0);

            this.formLoaded = true;
        }

        /// <summary>
        /// Clears formLoaded first so handlers raised during teardown skip their INI writes. It
        /// then stops the controller work threads before the tabs close, stops the two display
        /// timers, closes each tab in the order they were set up, and finally closes and drops the
        /// MIDI keypad.
        /// </summary>
        private void Form1_Closing(Object sender, System.ComponentModel.CancelEventArgs e)
        {
            Log.Info("Closing main form...");

            formLoaded = false;

            // to prevent error logs we must close the work threads of any controllers here
            foreach (var fc in FCNames.Values)
            {
                if (fc != null)
                {
                    Log.Info("Closing controller " + fc.GetName());
                    fc.CloseWorkThread();
                }
            }

            // terminate our UI updater
            blinkingText.Stop();
            clockDisplay.Stop();

            CloseSettingsTab();         // close the settings tab
            CloseSystemTab();
            CloseFireControlTab();
            CloseShowTab();
            CloseMacrosTab();
            CloseLocksTab();

            if (midiKeypad != null)
            {
                midiKeypad.Close();
                midiKeypad = null;
            }
        }

        /**********************************************************************************************/
        /* UI utilities                                                                               */
        /**********************************************************************************************/

        private void UpdateStatus1()
        {
            // BUILD THE STATUS 1 STRING
            string rmString = "";
            // Builds the label from up to three parts: an Armed prefix, then Pause, Firing or
            // Ready, then a Holding suffix. Armed, playing and holding fire gives
            // Armed:Firing:Holding with white text on red and blinking on. Disarmed and idle gives
            // Ready in the default colors with no blink.
            string label;
            Color labelBack, labelFore;
            
            if (_isARMED)
            {
                label = RM.GetString("STR_Armed") + ":";
                labelBack = Color.Red;
                labelFore = Color.White;
            }
            else
            {
                label = "";
                labelBack = lblBackColor;
                labelFore = lblForeColor;
            }
            // Blinking is worked out afresh on each call, so it stops as soon as no paused,
            // playing or hold-fire state remains.
            blinkStatus1 = false;

            if (_isPausing)
            {
                rmString = "STR_Pause";
                blinkStatus1 = true;
            }
            else if (_isPlaying)
            {
                rmString = "STR_Firing";
                blinkStatus1 = true;
            }
            else
            {
                rmString = "STR_Ready";
            }
            label += RM.GetString(rmString);
            if (_isHOLDFIRE)
            {
                label += ":" + RM.GetString("STR_Holding");
                blinkStatus1 = true;
            }

            // Stored so BlinkingItems can restore these colors on ticks when the label is not
            // blinking.
            status1ForeColor = labelFore;
            status1BackColor = labelBack;
            uiStatus1(label, status1ForeColor, status1BackColor);
        }

        /// <summary>
        /// Runs every 500 ms. A blinking label alternates between white text on red and black text
        /// on yellow. Otherwise, when armed, every other tick may beep; otherwise the label is
        /// redrawn in its stored colors. The branches exclude each other, so no armed beep sounds
        /// while the label blinks.
        /// </summary>
        private void BlinkingItems(object sender, EventArgs e)
        {
            if (blinkStatus1)
            {
                if (blinkToggle)
                    uiSetLabelColors(labelStatus1, Color.White, Color.Red);
                else
                    uiSetLabelColors(labelStatus1, Color.Black, Color.Yellow);
            }
            else if(_isARMED)
            {
                if (blinkToggle && _playSounds)
                {
                    // Starting from 5, this beeps at 5, 4, 3, 2 and 1 and then stops. Beeps fall
                    // only on true toggles, one per second, so the run takes about five seconds.
                    if (beepArmed-- > 0)
                        utils.Exclamation();
                }
            }
            else
                uiSetLabelColors(labelStatus1, status1ForeColor, status1BackColor);

            blinkToggle = !blinkToggle;
        }

        // if our heartbeat does not update every X milliseconds, then we might be in a screensaver or out of sync with the heartbeat
        // sending player : if checkPauseIfLooseSync.Checked && !gotHeartbeat then => statusStrip2.Text = "Playback paused because heartbeat is not syncrhonized."
        private void SDHeartbeatElapsed(object sender, EventArgs e)
        {
            // if we are in SD SYNC mode  ***and*** we have seen a heartbeat since we toggled sync mode, then pause
            if (playbackMode == PLAYBACK_MODE.PLAYBACK_SDSYNC &&
                checkPauseIfLooseSync.Checked && 
                lookingForSeenHeartbeats)
            {
                // we have not seen a heartbeat over the last X milliseconds from the SD, so pause!
                if (hasSeenHeartbeat)
                    hasSeenHeartbeat = false;
                else
                    SyncPause();
            }
        }

        /**********************************************************************************************
         **********************************************************************************************
         *                                     ONSCREEN UTILITIES                                     *
         **********************************************************************************************
         **********************************************************************************************/
        private void SetLanguage(String lang)
        {
            // Unknown or empty names fall back to en, so an unrecognized INI value gives English
            // rather than an error.
            String sLang = "en";
            try
            {
                switch(lang)
                {
                    case "Spanish":   sLang = "es"; break;
                    case "Italian":   sLang = "it"; break;
                    case "French":    sLang = "fr"; break;
                    case "German":    sLang = "de"; break;
                    case "Japanese":  sLang = "ja"; break;
                    case "Chinese":   sLang = "zh"; break;
                    default:          sLang = "en"; break;
                }

                // Both cultures are set on the calling thread: CurrentCulture for number and date
                // formatting, CurrentUICulture for which resource strings load.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(sLang);
                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(sLang);

                // Before load only the thread culture changes. After load the controls' resources
                // are reapplied in place, so the new language shows without a restart.
                if (this.formLoaded)
                {
                    // A maximized window is first returned to a normal, sizable one, because
                    // reapplying the form's own resources next sets the properties the designer
                    // stored for it, which can include its size.
                    if (this.WindowState == FormWindowState.Maximized)
                    {
                        this.FormBorderStyle = FormBorderStyle.Sizable;
                        this.WindowState = FormWindowState.Normal;
                    }
                    CurrentLocale = new System.Globalization.CultureInfo(sLang);
                    // Reads the localized resources stored for Form1; $this is the key the
                    // designer uses for the form itself.
                    System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
                    resources.ApplyResources(this, "$this");
                    // Only the top-level controls are listed here; RefreshResources walks down
                    // into each one's children.
                    foreach (Control c in Controls)
                        RefreshResources(c, resources);
                }
                
            }
            catch (Exception ex)
            {
                this.Log.Error("Set Language Error : ", ex);
            }
        }

        // http://stackoverflow.com/questions/1011421/custom-language-in-net
        // "How bad is it that I didn't see this code for 5 years?" Seriously you need these sort of folks to write presentations to show how bad designers get it completely wrong
        private void RefreshResources(Control ctrl, System.ComponentModel.ComponentResourceManager res)
        {
            // Applies resources depth-first with layout suspended on each control while its
            // properties change. ResumeLayout(false) resumes without forcing an immediate layout
            // pass.
            ctrl.SuspendLayout();
            // Looks up entries by the control's Name, so a control whose Name has no matching
            // resource entries keeps its current text.
            res.ApplyResources(ctrl, ctrl.Name, CurrentLocale);
            foreach (Control c in ctrl.Controls)
                RefreshResources(c, res);
            ctrl.ResumeLayout(false);
        }

        /// <summary>
        /// _language always follows the box, but it is saved and applied only after load, so the
        /// startup assignment in Form1_Load neither rewrites the INI file nor rebuilds resources.
        /// </summary>
        private void comboLanguages_SelectedIndexChanged(object sender, EventArgs e)
        {
            _language = comboLanguages.Text;

            if (this.formLoaded)
            {
                utils.IniUpdate(FDUtilities.IniKeys.Language, _language);
                this.SetLanguage(_language);
            }
        }

        // since metro doesn't have a gradient on icon option or maybe some way to define the background image for button that I can't find
        // I could not get this to work in the GUI designer so made my own away
        private void EnableGradientButton(Button btn, bool enable, string text = "", ButtonColors color = ButtonColors.Gold)
        {
            // A disabled button always gets the gray image, whatever color was asked for. Empty
            // text leaves the current caption, and an unlisted color falls back to gold.
            btn.Enabled = enable;

            if (!String.IsNullOrEmpty(text))
                btn.Text = text;

            if (enable)
            {
                switch (color)
                {
                    case ButtonColors.Gray:
                        btn.BackgroundImage = BraleLio.Properties.Resources.metalic_grey_gradient;
                        break;
                    case ButtonColors.Green:
                        btn.BackgroundImage = BraleLio.Properties.Resources.metalic_green_gradient;
                        break;
                    case ButtonColors.Red:
                        btn.BackgroundImage = BraleLio.Properties.Resources.metalic_red_gradient;
                        break;
                    case ButtonColors.Yellow:
                        btn.BackgroundImage = BraleLio.Properties.Resources.metalic_yellow_gradient;
                        break;
                    case ButtonColors.Gold:
                    default:
                        btn.BackgroundImage = BraleLio.Properties.Resources.metalic_gold_gradient;
                        break;
                }
            }
            else
            {
                btn.BackgroundImage = BraleLio.Properties.Resources.metalic_grey_gradient;
            }
        }

        /// <summary>
        /// Unlike EnableGradientButton, these five setters change only the image and the optional
        /// caption and leave Enabled as it is.
        /// </summary>
        private void SetGradientButtonGray(Button btn, string text = "")
        {
            btn.BackgroundImage = BraleLio.Properties.Resources.metalic_grey_gradient;

            if (!String.IsNullOrEmpty(text))
                btn.Text = text;
        }
        private void SetGradientButtonGold(Button btn, string text = "")
        {
            btn.BackgroundImage = BraleLio.Properties.Resources.metalic_gold_gradient;

            if (!String.IsNullOrEmpty(text))
                btn.Text = text;
        }
        private void SetGradientButtonRed(Button btn, string text = "")
        {
            btn.BackgroundImage = BraleLio.Properties.Resources.metalic_red_gradient;

            if (!String.IsNullOrEmpty(text))
                btn.Text = text;
        }
        private void SetGradientButtonGreen(Button btn, string text = "")
        {
            btn.BackgroundImage = BraleLio.Properties.Resources.metalic_green_gradient;

            if (!String.IsNullOrEmpty(text))
                btn.Text = text;
        }
        private void SetGradientButtonYellow(Button btn, string text = "")
        {
            btn.BackgroundImage = BraleLio.Properties.Resources.metalic_yellow_gradient;

            if (!String.IsNullOrEmpty(text))
                btn.Text = text;
        }

        /// <summary>
        /// Invalidate makes the tab strip repaint, so the new color appears through
        /// gradientTab1_DrawItem on the next paint.
        /// </summary>
        private void SetTabColor(TabPage page, Color color)
        {
            TabBackColors[page] = color;

            gradientTab1.Invalidate();
        }

        private void gradientTab1_DrawItem(Object sender, DrawItemEventArgs e)
        {
            // Throws KeyNotFoundException for any tab page that has no entry in TabBackColors.
            using (SolidBrush br = new SolidBrush(TabBackColors[gradientTab1.TabPages[e.Index]]))
            {
                // Fill the bounds with the corresponding backcolor
                e.Graphics.FillRectangle(br, e.Bounds);

                // Draw the tab text
                SizeF sz = e.Graphics.MeasureString(gradientTab1.TabPages[e.Index].Text, e.Font);
                // Centers the text: for bounds 100 wide and text 60 wide, the x offset is 20. The
                // extra 1 pixel nudges the text down.
                e.Graphics.DrawString(gradientTab1.TabPages[e.Index].Text,
                                      e.Font,
                                      Brushes.Black,
                                      e.Bounds.Left + (e.Bounds.Width - sz.Width) / 2,
                                      e.Bounds.Top + (e.Bounds.Height - sz.Height) / 2 + 1);

                // Draw 3d box
                Rectangle rc = e.Bounds;
                // Offset moves the box down 1, and Inflate(0, -1) then shrinks it by 1 at top and
                // bottom. For bounds at y = 0 with height 20, the box starts at y = 2 with height
                // 18 and ends on the original bottom edge.
                rc.Offset(0, 1);
                rc.Inflate(0, -1);
                e.Graphics.DrawRectangle(System.Drawing.Pens.DarkGray, rc);

                // Draw the focus rectangle around the selected tab
                e.DrawFocusRectangle();
            }
        }

        /**********************************************************************************************
         **********************************************************************************************
         *                                     SETTINGS UTILITIES                                     *
         **********************************************************************************************
         **********************************************************************************************/
        private bool isHoldFire()
        {
            return _isHOLDFIRE;
        }

        /// determine if any FC class shows ARMING, if one shows armed then assume armed
        public bool isARMED()
        {
            // Recomputes the flag on each call and caches it in _isARMED, which UpdateStatus1 and
            // BlinkingItems read. With no controllers, or only null entries, the result is false.
            _isARMED = false;
            foreach (var fc in FCNames.Values)
            {
                if (fc == null)
                    continue;

                if (fc.isARMED())
                {
                    _isARMED = true;
                    break;
                }
            }
            return _isARMED;
        }

        public bool isScriptFileLoaded()
        {
            // A script object with no raw lines counts as not loaded.
            if (scriptFile == null)
                return false;
            return scriptFile.RawScript.Count > 0;
        }

        /**********************************************************************************************
         **********************************************************************************************
         *                                         CLOCK UTILITIES                                    *
         **********************************************************************************************
         **********************************************************************************************/
        public void UpdateClockWork(Object sender, EventArgs e)
        {
            // Manual mode leaves textClock alone. Once the countdown reaches zero or below, it
            // turns btnPlay green while keeping its current Enabled state. Other modes show the
            // elapsed show time. The next-shot countdown shows in every mode, and any exception is
            // swallowed so it does not escape the timer tick.
            try
            {
                if (playbackMode == PLAYBACK_MODE.PLAYBACK_MANUAL)
                {
                    // Enable fire key if our time is reached to remind we have fired, but didn't process it. Flash button!
                    long timeToNext = clock.CountDownToNext();
                    if (timeToNext <= 0)
                    {
                        uiEnableGradientButton(btnPlay, btnPlay.Enabled, "", ButtonColors.Green);
                    }
                }
                else
                    uiSetClock(textClock, clock.GetTimeMS());

                uiSetClock(textNextShotClock, clock.CountDownToNext());
            }
            catch(Exception)
            { }
        }

        /**********************************************************************************************
         **********************************************************************************************
         *                                      MIDI UTILITIES                                        *
         **********************************************************************************************
         **********************************************************************************************/
         protected override void WndProc(ref Message m)
        {
            // Acts only on WM_COPYDATA. Every message, including that one, still reaches
            // base.WndProc in the finally block, and exceptions are swallowed so the window keeps
            // processing messages such as close.
            try
            {

                       // Trap WM_COPYDATA.
                       if (m.Msg == WM_COPYDATA)
                       {
                           // Get the COPYDATASTRUCT.
                           COPYDATASTRUCT cds = (COPYDATASTRUCT)
                               m.GetLParam(typeof(COPYDATASTRUCT));

                           // dwData packs two values: the low 8 bits pick the action and the
                           // remaining bits carry milliseconds. For dwData 0x1F416, type is 0x16
                           // and heartbeatMS is 0x1F4, which is 500.
                           int heartbeatMS = cds.dwData.ToInt32() >> 8;
                           int type = cds.dwData.ToInt32() & 0xFF;

                           // Type 0x0F starts sync play from 0, while 0x16 and 0x28 start it from
                           // heartbeatMS. Each of the three marks a heartbeat as seen and turns
                           // watching on.
                           if (type == 0x0F)
                           {
                              lookingForSeenHeartbeats = true;
                              hasSeenHeartbeat = true;
                              SyncPlay(0);
                           }
                           else if (type == 0x10)
                           {
                              // Pausing leaves both heartbeat flags as they are.
                              SyncPause();
                           }
                           else if (type == 0x13)
                           {
                              // Watching ends before the stop, so SDHeartbeatElapsed no longer
                              // pauses a stopped show.
                              lookingForSeenHeartbeats = false;
                              SyncStop();
                           }
                           else if (type == 0x16)
                           {
                              lookingForSeenHeartbeats = true;
                              hasSeenHeartbeat = true;
                              SyncPlay(heartbeatMS);
                           }
                           else if (type == 0x28)
                           {
                              lookingForSeenHeartbeats = true;
                              hasSeenHeartbeat = true;
                              SyncPlay(heartbeatMS);
                           }
                       }
            }

            // http://stackoverflow.com/questions/370496/form-close-button-x-disabled-after-kicking-off-a-backgroundworker
            catch
            { }

            finally
            {
                // forward on everything, regardless hopefully not breaking anything!
                base.WndProc(ref m);
            }
        }

        /**********************************************************************************************
         **********************************************************************************************
         *                                    Settings Tab EVENTS                                     *
         **********************************************************************************************
         **********************************************************************************************/
        private void btnFileOpen_Click(Object sender, EventArgs e)
        {
            // The handlers in these event regions either forward to the tab code with the same
            // sender and arguments or save a setting to the INI file.
            SettingsFileOpenClick(sender, e);
        }

        private void textHeartbeatMS_TextChanged(Object sender, EventArgs e)
        {
            // Writes on every text change, including changes raised before formLoaded is true,
            // since this handler has no load check. The two check box handlers below behave the
            // same way.
            utils.IniUpdate(FDUtilities.IniKeys.HeartbeatMS, textHeartbeatMS.Text);
        }

        private void checkPauseIfLooseSync_CheckedChanged(Object sender, EventArgs e)
        {
            utils.IniUpdate(FDUtilities.IniKeys.PauseOnLooseSync, checkPauseIfLooseSync.Checked.ToString());
        }

        private void radioPlaybackManual_CheckedChanged(Object sender, EventArgs e)
        {
            // The mode is assigned whenever this button's Checked state changes, including when it
            // becomes unchecked. Logging, the fire-mode display and the INI write happen only
            // after load and only for the button that is now checked.
            playbackMode = PLAYBACK_MODE.PLAYBACK_MANUAL;
            // Leaving sync for manual or auto stops heartbeat watching. The sync handler below
            // does not touch this flag, so watching resumes only with the next play message.
            lookingForSeenHeartbeats = false;
            if (formLoaded && radioPlaybackManual.Checked)
            {
                Log.Info("Changing firing mode to MANUAL");
                uiSetFireMode(playbackMode);
                utils.IniUpdate(FDUtilities.IniKeys.PlaybackMode, PLAYBACK_MODE.PLAYBACK_MANUAL.ToString());
            }
        }

        private void radioPlaybackSync_CheckedChanged(Object sender, EventArgs e)
        {
            playbackMode = PLAYBACK_MODE.PLAYBACK_SDSYNC;
            if (formLoaded && radioPlaybackSync.Checked)
            {
                Log.Info("Changing firing mode to SDSYNC");
                uiSetFireMode(playbackMode);
                // The INI stores the enum name, such as PLAYBACK_SDSYNC.
                utils.IniUpdate(FDUtilities.IniKeys.PlaybackMode, PLAYBACK_MODE.PLAYBACK_SDSYNC.ToString());
            }
        }

        private void radioPlaybackAuto_CheckedChanged(Object sender, EventArgs e)
        {
            playbackMode = PLAYBACK_MODE.PLAYBACK_AUTO;
            lookingForSeenHeartbeats = false;
            if (formLoaded && radioPlaybackAuto.Checked)
            {
                Log.Info("Changing firing mode to AUTO");
                uiSetFireMode(playbackMode);
                utils.IniUpdate(FDUtilities.IniKeys.PlaybackMode, PLAYBACK_MODE.PLAYBACK_AUTO.ToString());
            }
        }

        // reload a changed script file from disk, verify it and reload it while maintaining current position in the show
        private void btnReloadScript_Click(Object sender, EventArgs e)
        {
            // Needs a script object with a known path; otherwise the click does nothing.
            if (scriptFile != null && scriptFile.scriptFilePath != null)
            {
                // Restores the button's gold image and the settings tab's default color before
                // reloading.
                SetGradientButtonGold(btnReloadScript);
                SetTabColor(tabSetting, tabBackColor);

                ReloadScript();
            }
        }

        private void textRefreshRate_TextChanged(Object sender, EventArgs e)
        {
            SettingsRefreshRateTextChanged(sender, e);
        }

        private void checkAutoLoadScript_CheckedChanged(Object sender, EventArgs e)
        {
            utils.IniUpdate(FDUtilities.IniKeys.AutoLoadScript, checkAutoLoadScript.Checked.ToString());
        }

        /// <summary>
        /// Guarded by formLoaded, unlike the heartbeat and check box handlers, so filling the box
        /// at startup does not rewrite the stored PIN.
        /// </summary>
        private void textFirePIN_TextChanged(Object sender, EventArgs e)
        {

            // could be triggered before form load
            if (formLoaded)
                utils.IniUpdate(FDUtilities.IniKeys.FirePIN, textFirePIN.Text);
        }

        
        /**********************************************************************************************
         **********************************************************************************************
         *                                  System Tab EVENTS                                         *
         **********************************************************************************************
         **********************************************************************************************/
        private void systemFCView_DrawNode(Object sender, DrawTreeNodeEventArgs e)
        {
            // Tree view events pass straight to the System tab code with their original sender and
            // event args.
            SystemViewDrawNode(sender, e);
        }

        private void systemFCView_BeforeSelect(Object sender, TreeViewCancelEventArgs e)
        {
            SystemViewBeforeSelect(sender, e);
        }

        private void systemFCView_AfterSelect(Object sender, TreeViewEventArgs e)
        {
            SystemViewAfterSelect(sender, e);
        }

        private void systemFCView_KeyDown(Object sender, KeyEventArgs e)
        {
            SystemViewKeyDown(sender, e);
        }

        private void btnOpenPort_Click(Object sender, EventArgs e)
        {
            SystemOpenPort(sender, e);
        }

        /**********************************************************************************************
         **********************************************************************************************
         *                                  Fire Control Tab EVENTS                                   *
         **********************************************************************************************
         **********************************************************************************************/
        private void btnPowerUp_Click(Object sender, EventArgs e)
        {
            // The Fire Control buttons forward the same way, so their behaviour lives entirely in
            // the FireCtrl methods.
            FireCtrlPowerUpClick(sender, e);
        }

        private void btnEnableFire_Click(Object sender, EventArgs e)
        {
            FireCtrlEnableFireClick(sender, e);
        }

        private void btnDownload_Click(Object sender, EventArgs e)
        {
            FireCtrlDownloadClick(sender, e);
        }
    }
}
