using System;
using System.Collections.Generic;

namespace BraleLio
{
    /// <summary>
    /// What a controller's last module scan found, and how it compares with the script's
    /// modules and pins. Modules are keyed by module number.
    /// </summary>
    public class ScanCompare
    {
        public SortedDictionary<int, ModuleStatus> Modules = new SortedDictionary<int, ModuleStatus>();
        private bool comparing = false;

        /// <summary>
        /// Adding a module that is already known keeps what is known about it. One added during a
        /// comparison (in the script, not found by the scan) has its pins not in the script until marked.
        /// </summary>
        public void AddModule(int module, int pinCount)
        {
            if (!Modules.ContainsKey(module))
            {
                Modules.Add(module, new ModuleStatus(pinCount));
                if (comparing)
                    Modules[module].listPins.ForEach(ps => ps.scriptStatus = PinStatus.ScanScriptStatus.PinNotInScript);
            }
        }

        public void InitScan()
        {
            comparing = false;
            Modules.Clear();
        }

        /// <summary>
        /// Starts a comparison: every pin counts as not in the script until marked.
        /// </summary>
        public void InitCompare()
        {
            comparing = true;
            foreach (ModuleStatus ms in Modules.Values)
            {
                ms.Status = ModuleStatus.ScanModuleStatus.ModuleFound;
                foreach (PinStatus ps in ms.listPins)
                    ps.scriptStatus = PinStatus.ScanScriptStatus.PinNotInScript;
            }
        }
    }

    public class ModuleStatus
    {
        public enum ScanModuleStatus
        {
            ModuleFound,
            ModuleInScript
        }

        public ScanModuleStatus Status = ScanModuleStatus.ModuleFound;
        public List<PinStatus> listPins = new List<PinStatus>();

        public ModuleStatus(int pinCount)
        {
            for (int p = 0; p < pinCount; p++)
                listPins.Add(new PinStatus());
        }

        public bool SetPinStatus(int pin, PinStatus.ScanPinStatus status)
        {
            if (pin < 0 || pin >= listPins.Count)
                return false;
            listPins[pin].pinStatus = status;
            return true;
        }

        public bool SetPinScriptStatus(int pin, PinStatus.ScanScriptStatus status)
        {
            if (pin < 0 || pin >= listPins.Count)
                return false;
            listPins[pin].scriptStatus = status;
            return true;
        }
    }

    public class PinStatus
    {
        public enum ScanPinStatus
        {
            NoPin,
            EmptyPin,
            PinLoaded,
            PinWeakSignal
        }

        public enum ScanScriptStatus
        {
            NoCompare,
            PinNotInScript,
            PinInScript
        }

        public enum ScanCompareStatus
        {
            NoCompare,
            EmptyPinNotInScript,
            LoadedPinMatchesScript,
            EmptyPinMatchesScript,
            LoadedPinNotInScript
        }

        public ScanPinStatus pinStatus = ScanPinStatus.NoPin;
        public ScanScriptStatus scriptStatus = ScanScriptStatus.NoCompare;

        /// <summary>
        /// Loaded counts a weak signal as loaded; empty counts a pin never seen as empty.
        /// </summary>
        public ScanCompareStatus compareStatus
        {
            get
            {
                if (scriptStatus == ScanScriptStatus.NoCompare)
                    return ScanCompareStatus.NoCompare;
                bool loaded = (pinStatus == ScanPinStatus.PinLoaded || pinStatus == ScanPinStatus.PinWeakSignal);
                if (scriptStatus == ScanScriptStatus.PinInScript)
                    return loaded ? ScanCompareStatus.LoadedPinMatchesScript : ScanCompareStatus.EmptyPinMatchesScript;
                return loaded ? ScanCompareStatus.LoadedPinNotInScript : ScanCompareStatus.EmptyPinNotInScript;
            }
        }
    }
}
