namespace BraleLio {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class WinFormStrings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal WinFormStrings() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("BraleLio.WinFormStrings", typeof(WinFormStrings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string STR_Armed {
            get {
                return ResourceManager.GetString("STR_Armed", resourceCulture);
            }
        }
        
        internal static string STR_ArmFC {
            get {
                return ResourceManager.GetString("STR_ArmFC", resourceCulture);
            }
        }

        internal static string STR_ArmSystem {
            get {
                return ResourceManager.GetString("STR_ArmSystem", resourceCulture);
            }
        }

        internal static string STR_AutoFire {
            get {
                return ResourceManager.GetString("STR_AutoFire", resourceCulture);
            }
        }
        
        internal static string STR_Blank {
            get {
                return ResourceManager.GetString("STR_Blank", resourceCulture);
            }
        }
        
        internal static string STR_CollectingData {
            get {
                return ResourceManager.GetString("STR_CollectingData", resourceCulture);
            }
        }
        
        internal static string STR_Comparing {
            get {
                return ResourceManager.GetString("STR_Comparing", resourceCulture);
            }
        }
        
        internal static string STR_Complete {
            get {
                return ResourceManager.GetString("STR_Complete", resourceCulture);
            }
        }
        
        internal static string STR_ComPortNotOpen {
            get {
                return ResourceManager.GetString("STR_ComPortNotOpen", resourceCulture);
            }
        }
        
        internal static string STR_Cue {
            get {
                return ResourceManager.GetString("STR_Cue", resourceCulture);
            }
        }
        
        internal static string STR_Device {
            get {
                return ResourceManager.GetString("STR_Device", resourceCulture);
            }
        }
        
        internal static string STR_DisarmFC {
            get {
                return ResourceManager.GetString("STR_DisarmFC", resourceCulture);
            }
        }
        
        internal static string STR_DoesNotSupport {
            get {
                return ResourceManager.GetString("STR_DoesNotSupport", resourceCulture);
            }
        }
        
        internal static string STR_Done {
            get {
                return ResourceManager.GetString("STR_Done", resourceCulture);
            }
        }
        
        internal static string STR_Downloading {
            get {
                return ResourceManager.GetString("STR_Downloading", resourceCulture);
            }
        }
        
        internal static string STR_Error {
            get {
                return ResourceManager.GetString("STR_Error", resourceCulture);
            }
        }
        
        internal static string STR_ErrSelectFCType {
            get {
                return ResourceManager.GetString("STR_ErrSelectFCType", resourceCulture);
            }
        }
        
        internal static string STR_Exception {
            get {
                return ResourceManager.GetString("STR_Exception", resourceCulture);
            }
        }
        
        internal static string STR_Failed {
            get {
                return ResourceManager.GetString("STR_Failed", resourceCulture);
            }
        }
        
        internal static string STR_FCNotInit {
            get {
                return ResourceManager.GetString("STR_FCNotInit", resourceCulture);
            }
        }
        
        internal static string STR_Fire {
            get {
                return ResourceManager.GetString("STR_Fire", resourceCulture);
            }
        }
        
        internal static string STR_Fired {
            get {
                return ResourceManager.GetString("STR_Fired", resourceCulture);
            }
        }
        
        internal static string STR_Firing {
            get {
                return ResourceManager.GetString("STR_Firing", resourceCulture);
            }
        }
        
        internal static string STR_FTMaster {
            get {
                return ResourceManager.GetString("STR_FTMaster", resourceCulture);
            }
        }
        
        internal static string STR_Halt {
            get {
                return ResourceManager.GetString("STR_Halt", resourceCulture);
            }
        }
        
        internal static string STR_HoldFire {
            get {
                return ResourceManager.GetString("STR_HoldFire", resourceCulture);
            }
        }
        
        internal static string STR_Holding {
            get {
                return ResourceManager.GetString("STR_Holding", resourceCulture);
            }
        }
        
        internal static string STR_InitComs {
            get {
                return ResourceManager.GetString("STR_InitComs", resourceCulture);
            }
        }
        
        internal static string STR_Initializing {
            get {
                return ResourceManager.GetString("STR_Initializing", resourceCulture);
            }
        }
        
        internal static string STR_LoadingScript {
            get {
                return ResourceManager.GetString("STR_LoadingScript", resourceCulture);
            }
        }
        
        internal static string STR_ManualFire {
            get {
                return ResourceManager.GetString("STR_ManualFire", resourceCulture);
            }
        }
        
        internal static string STR_Message {
            get {
                return ResourceManager.GetString("STR_Message", resourceCulture);
            }
        }
        
        internal static string STR_Module {
            get {
                return ResourceManager.GetString("STR_Module", resourceCulture);
            }
        }
        
        internal static string STR_Modules {
            get {
                return ResourceManager.GetString("STR_Modules", resourceCulture);
            }
        }
        
        internal static string STR_NoComs {
            get {
                return ResourceManager.GetString("STR_NoComs", resourceCulture);
            }
        }
        
        internal static string STR_NoPower {
            get {
                return ResourceManager.GetString("STR_NoPower", resourceCulture);
            }
        }
        
        internal static string STR_NoScript {
            get {
                return ResourceManager.GetString("STR_NoScript", resourceCulture);
            }
        }
        
        internal static string STR_NotArmed {
            get {
                return ResourceManager.GetString("STR_NotArmed", resourceCulture);
            }
        }
        
        internal static string STR_NotPowered {
            get {
                return ResourceManager.GetString("STR_NotPowered", resourceCulture);
            }
        }
        
        internal static string STR_OutOfRange {
            get {
                return ResourceManager.GetString("STR_OutOfRange", resourceCulture);
            }
        }
        
        internal static string STR_Pause {
            get {
                return ResourceManager.GetString("STR_Pause", resourceCulture);
            }
        }
        
        internal static string STR_Pin {
            get {
                return ResourceManager.GetString("STR_Pin", resourceCulture);
            }
        }
        
        internal static string STR_Play {
            get {
                return ResourceManager.GetString("STR_Play", resourceCulture);
            }
        }
        
        internal static string STR_Powered {
            get {
                return ResourceManager.GetString("STR_Powered", resourceCulture);
            }
        }
        
        internal static string STR_PowerUp {
            get {
                return ResourceManager.GetString("STR_PowerUp", resourceCulture);
            }
        }
        
        internal static string STR_PressToClose {
            get {
                return ResourceManager.GetString("STR_PressToClose", resourceCulture);
            }
        }
        
        internal static string STR_PressToEnable {
            get {
                return ResourceManager.GetString("STR_PressToEnable", resourceCulture);
            }
        }
        
        internal static string STR_PressToOpen {
            get {
                return ResourceManager.GetString("STR_PressToOpen", resourceCulture);
            }
        }
        
        internal static string STR_Querying {
            get {
                return ResourceManager.GetString("STR_Querying", resourceCulture);
            }
        }
        
        internal static string STR_Ready {
            get {
                return ResourceManager.GetString("STR_Ready", resourceCulture);
            }
        }
        
        internal static string STR_Refire {
            get {
                return ResourceManager.GetString("STR_Refire", resourceCulture);
            }
        }
        
        internal static string STR_Scan {
            get {
                return ResourceManager.GetString("STR_Scan", resourceCulture);
            }
        }
        
        internal static string STR_Scanning {
            get {
                return ResourceManager.GetString("STR_Scanning", resourceCulture);
            }
        }
        
        internal static string STR_ScanningForModPin {
            get {
                return ResourceManager.GetString("STR_ScanningForModPin", resourceCulture);
            }
        }
        
        internal static string STR_ScriptOK {
            get {
                return ResourceManager.GetString("STR_ScriptOK", resourceCulture);
            }
        }
        
        internal static string STR_SDSync {
            get {
                return ResourceManager.GetString("STR_SDSync", resourceCulture);
            }
        }

        internal static string STR_SelAutoFireMode {
            get {
                return ResourceManager.GetString("STR_SelAutoFireMode", resourceCulture);
            }
        }
        
        internal static string STR_SelMacroForFire {
            get {
                return ResourceManager.GetString("STR_SelMacroForFire", resourceCulture);
            }
        }
        
        internal static string STR_Starting {
            get {
                return ResourceManager.GetString("STR_Starting", resourceCulture);
            }
        }
        
        internal static string STR_Stop {
            get {
                return ResourceManager.GetString("STR_Stop", resourceCulture);
            }
        }
        
        internal static string STR_SystemBusyNoScan {
            get {
                return ResourceManager.GetString("STR_SystemBusyNoScan", resourceCulture);
            }
        }
        
        internal static string STR_TimeOut {
            get {
                return ResourceManager.GetString("STR_TimeOut", resourceCulture);
            }
        }
        
        internal static string STR_TitleLoadNewShow {
            get {
                return ResourceManager.GetString("STR_TitleLoadNewShow", resourceCulture);
            }
        }
        
        internal static string STR_TotalModFound {
            get {
                return ResourceManager.GetString("STR_TotalModFound", resourceCulture);
            }
        }
        
        internal static string STR_TotalPinFound {
            get {
                return ResourceManager.GetString("STR_TotalPinFound", resourceCulture);
            }
        }
        
        internal static string STR_Updating {
            get {
                return ResourceManager.GetString("STR_Updating", resourceCulture);
            }
        }
        
        internal static string STR_WarmNoScriptLoadedToCompare {
            get {
                return ResourceManager.GetString("STR_WarmNoScriptLoadedToCompare", resourceCulture);
            }
        }
        
        internal static string STR_WarnLoadNewScript {
            get {
                return ResourceManager.GetString("STR_WarnLoadNewScript", resourceCulture);
            }
        }
        
        internal static string STR_WarnNoFCtoScan {
            get {
                return ResourceManager.GetString("STR_WarnNoFCtoScan", resourceCulture);
            }
        }
        
        internal static string STR_WarnNoScriptForController {
            get {
                return ResourceManager.GetString("STR_WarnNoScriptForController", resourceCulture);
            }
        }
        
        internal static string STR_WarnNotArmedForMacro {
            get {
                return ResourceManager.GetString("STR_WarnNotArmedForMacro", resourceCulture);
            }
        }
        
        internal static string STR_WarnOutOfRange {
            get {
                return ResourceManager.GetString("STR_WarnOutOfRange", resourceCulture);
            }
        }
        
        internal static string STR_WarnThisFCnoScan {
            get {
                return ResourceManager.GetString("STR_WarnThisFCnoScan", resourceCulture);
            }
        }
    }
}
