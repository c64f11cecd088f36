/*
 * Exposes one static facade over two pen-controller vendors. CheckSupport probes the BRIVELOR
 * firmware first and then ILITEK, records which one answered, and caches capability flags that
 * later calls and event accessors check. Initialize runs that probe if needed, pushes the button
 * functions saved in the current user's registry to the firmware, and reapplies them after classic
 * resume and after modern standby resume. Button, battery and event calls then branch on the
 * recorded vendor, and battery percentages are rounded to coarse steps. Helper types hold the
 * registry settings, the suspend/resume notification hook, a hidden window that captures its
 * handle, and a file logger.
 */
using System;
using System.Threading;
using ConsumerPenControlHelper.hpInterface;
using Newtonsoft.Json;
using System.Management;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ConsumerPenControlRoot
{
    public static class ConsumerPenControlHelper
    {
        /// <summary>
        /// Which pen controller answered the probe. None remains until CheckSupport matches one,
        /// and while it is None every vendor branch below is skipped, so calls return false or do
        /// nothing.
        /// </summary>
        enum Venders
        {
            None,
            BRIVELOR,
            ILITEK
        }

        /// <summary>
        /// Set only by CheckSupport; read by every event accessor and Get/Set method to pick the
        /// vendor path.
        /// </summary>
        private static Venders vender = Venders.None;

        /// <summary>
        /// Three-state cache of the probe: null means no probe has completed, and true or false is
        /// its remembered answer. CheckSupport and Initialize only probe while it is null.
        /// </summary>
        internal static bool? _isSupport = null;
        /// <summary>
        /// Capability flags filled by CheckSupport; all three are reset to false at the start of a
        /// probe and gate the matching public calls and events.
        /// </summary>
        internal static bool _isSupportButtonFunction = false;
        internal static bool _isSupportBatteryLevelFromTouch = false;
        internal static bool _isSupportBatteryLevelFromWirelessCharger = false;
        /// <summary>
        /// Cached baseboard product name behind the SSID property; stays null until a WMI query
        /// returns a non-empty value.
        /// </summary>
        internal static string _SSID = null;

        #region Public members

        #region Events

        /// <summary>
        /// Backing delegate for TouchBatteryInfoChanged. The accessors below use its null/non-null
        /// transitions to start the vendor watcher for the first subscriber and stop it after the
        /// last one leaves.
        /// </summary>
        internal static EventHandler<TouchBatteryEventArgs> _TouchBatteryInfoChanged;
        public static event EventHandler<TouchBatteryEventArgs> TouchBatteryInfoChanged
        {
            add
            {
                // Subscribing before CheckSupport has set this flag throws, so callers must run
                // CheckSupport or Initialize first.
                if (!_isSupportBatteryLevelFromTouch)
                {
                    throw new Exception("This platform cannot support battery info from touch FW.");
                }

                // Only the first subscriber starts the watcher; later ones are just added to the
                // delegate. If starting throws, the handler is not added.
                if (_TouchBatteryInfoChanged == null)
                {
                    try
                    {
                        // On BRIVELOR both this event and WatchPenUsage start the same HID hook.
                        if (vender == Venders.BRIVELOR)
                        {
                            BrivelorPenControlHelper.StartHookGalbeTo();
                        }
                        else if (vender == Venders.ILITEK)
                        {
                            ILITEKPenControlHelper.StartWatchPenBatteryInfo();
                        } 
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
                _TouchBatteryInfoChanged += value;
            }
            remove
            {
                _TouchBatteryInfoChanged -= value;
                // After removal, a null delegate means no subscribers remain, so the vendor
                // watcher is stopped.
                if (_TouchBatteryInfoChanged == null)
                {
                    try
                    {
                        if (vender == Venders.BRIVELOR)
                        {
                            BrivelorPenControlHelper.StopHookGalbeTo();
                        }
                        else if (vender == Venders.ILITEK)
                        {
                            ILITEKPenControlHelper.StopWatchPenBatteryInfo();
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
            }
        }

        /// <summary>
        /// Backing delegate for WirelessChargerBatteryInfoChanged. Its first subscriber starts WMI
        /// polling of the charger, and removing the last one cancels that polling.
        /// </summary>
        internal static EventHandler<WirelessChargerBatteryEventArgs> _WirelessChargerBatteryInfoChanged;
        public static event EventHandler<WirelessChargerBatteryEventArgs> WirelessChargerBatteryInfoChanged
        {
            add
            {
                // Requires CheckSupport to have found wireless charger support, which happens only
                // on the BRIVELOR path when SSID equals 8A6E ignoring case.
                if (!_isSupportBatteryLevelFromWirelessCharger)
                {
                    throw new Exception("This platform cannot support battery info from wireless charger.");
                }

                // Only the first subscriber sets up WmiHelper and starts polling; any further
                // subscribers share the same poller.
                if (_WirelessChargerBatteryInfoChanged == null)
                {
                    WmiHelper.Initialize();
                    WmiHelper.PollingEdnaPenBatteryStart();
                }
                _WirelessChargerBatteryInfoChanged += value;
            }
            remove
            {
                _WirelessChargerBatteryInfoChanged -= value;
                if (_WirelessChargerBatteryInfoChanged == null)
                {
                    // Polling is cancelled and WmiHelper disposed only when the worker exists and
                    // is still busy; otherwise nothing is torn down here.
                    if (WmiHelper.PollingEdnaPenBatteryWorker != null && WmiHelper.PollingEdnaPenBatteryWorker.IsBusy)
                    {
                        WmiHelper.PollingEdnaPenBatteryWorker.CancelAsync();
                        WmiHelper.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Backing delegate for WatchPenUsage. It follows the same pattern as the battery events:
        /// the first subscriber starts a watcher and the removal of the last one stops it.
        /// </summary>
        internal static EventHandler<bool> _WatchPenUsage;
        public static event EventHandler<bool> WatchPenUsage
        {
            add
            {
                // Unlike the battery events, this event is gated on overall support, so a null
                // _isSupport (no probe yet) throws just as false does.
                if (_isSupport == null || !_isSupport.Value)
                {
                    throw new Exception("This platform cannot support pen.");
                }

                if (_WatchPenUsage == null)
                {
                    try
                    {
                        // On BRIVELOR this starts the same hook as TouchBatteryInfoChanged; on
                        // ILITEK a separate usage watcher is started.
                        if (vender == Venders.BRIVELOR)
                        {
                            BrivelorPenControlHelper.StartHookGalbeTo();
                        }
                        else if (vender == Venders.ILITEK)
                        {
                            ILITEKPenControlHelper.StartWatchPenUsage();
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
                _WatchPenUsage += value;
            }
            remove
            {
                _WatchPenUsage -= value;
                if (_WatchPenUsage == null)
                {
                    try
                    {
                        if (vender == Venders.BRIVELOR)
                        {
                            BrivelorPenControlHelper.StopHookGalbeTo();
                        }
                        else if (vender == Venders.ILITEK)
                        {
                            ILITEKPenControlHelper.StopWatchPenUsage();
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
            }
        }

        // Get the computer's baseboard product name
        public static string SSID
        {
            get
            {
                // WMI is queried only while no name is cached. A failed or empty query leaves
                // _SSID null, so the next read queries WMI again.
                if (string.IsNullOrEmpty(_SSID))
                {
                    try
                    {
                        // The first row with a non-empty Product wins, and the loop stops there.
                        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_BaseBoard"))
                        using (ManagementObjectCollection moc = searcher.Get())
                        foreach (ManagementObject mo in moc)
                        {
                            // Get current product name
                            string productName = (string)mo.Properties["Product"].Value;
                            if (!string.IsNullOrEmpty(productName))
                            {
                                _SSID = productName;
                                break;
                            }
                        }
                    }
                    catch { }
                }
                // Returns null when WMI fails or no board reports a product; any WMI exception is
                // swallowed above.
                return _SSID;
            }
        }


        #endregion


        #region Interface

        #region CheckSupport

        // Check if pen driver is installed.
        public static bool CheckSupport(out bool supportButtonFunction, out bool supportBatteryLevelFromTouch, out bool supportBatteryLevelFromWirelessCharger)
        {
            // Only the first completed probe does real work. Later calls reuse the cached flags
            // and just copy them into the out parameters and log them.
            try
            {
                if (!_isSupport.HasValue)
                {
                    // Reading SSID here runs the WMI query once and caches the result. The
                    // trailing string argument replaces the compiler-filled caller member name in
                    // the log line.
                    LogHelper.WriteLog(LogType.INFO, "CheckSupport is start, SSID:" + SSID, "CheckSupport");
                    // default settings for supportButtonFunction supportBatteryLevelFromTouch supportBatteryLevelFromWirelessCharger;
                    _isSupportBatteryLevelFromWirelessCharger = _isSupportBatteryLevelFromTouch = _isSupportButtonFunction = false;

                    // BRIVELOR is probed first, so if both vendors would answer, BRIVELOR wins and ILITEK
                    // is never asked.
                    if (BrivelorPenControlHelper.IsBrivelorNewFW())
                    {
                        // _isSupport and vender are set before the battery query below. If that
                        // query throws, support stays cached as true, with button support true and
                        // both battery flags false.
                        _isSupport = true;
                        vender = Venders.BRIVELOR;

                        _isSupportButtonFunction = true;

                        int brivelorBatteryLevel;
                        // Touch battery support is decided by whether a live battery read succeeds
                        // right now; the level it returns is discarded.
                        _isSupportBatteryLevelFromTouch = GalbeTo.ApBtnMode.CmdExeBatteryLvlGet(out brivelorBatteryLevel);

                        // Wireless charger support is tied only to this board product name,
                        // compared ignoring case.
                        if (String.Equals(SSID, "8A6E", StringComparison.OrdinalIgnoreCase))
                        {
                            _isSupportBatteryLevelFromWirelessCharger = true;
                        }
                    }
                    else
                    {
                        // ILITEK is asked only when the BRIVELOR check returns false. A match here
                        // enables usage, button and touch battery support, but never wireless
                        // charger support.
                        if (ILITEKPenControlHelper.IsSupport())
                        {
                            vender = Venders.ILITEK;

                            // Can read usage data in DLL.
                            _isSupport = true;

                            // Can read / set button function in DLL.
                            _isSupportButtonFunction = true;

                            // Can get pen battery info.
                            _isSupportBatteryLevelFromTouch = true;
                        }
                        else
                        {
                            // Neither vendor answered. Caching false means later calls, including
                            // Initialize, return without probing again.
                            _isSupport = false;
                        }
                    }
                }
                supportButtonFunction = _isSupportButtonFunction;
                supportBatteryLevelFromTouch = _isSupportBatteryLevelFromTouch;
                supportBatteryLevelFromWirelessCharger = _isSupportBatteryLevelFromWirelessCharger;
                LogHelper.WriteLog(LogType.INFO, $"CheckSupport {vender} returns {_isSupport} with {supportButtonFunction}, {supportBatteryLevelFromTouch}, {supportBatteryLevelFromWirelessCharger}", "CheckSupport");
                // _isSupport always has a value here, because either every branch above assigned
                // it or it was already cached.
                return _isSupport.Value;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(LogType.ERROR, $"CheckSupport ex: {ex}");
                // The out parameters must be assigned before the rethrow. A probe that threw
                // before setting _isSupport leaves it null, so the next call probes again.
                supportButtonFunction = supportBatteryLevelFromTouch = supportBatteryLevelFromWirelessCharger = false;
                throw ex;
            }
        }

        #endregion

        #region Initialize

        /// <summary>
        /// Prepares pen control for the session. It probes if needed, returns quietly on
        /// unsupported hardware, restores the saved button functions, and subscribes to resume
        /// notifications.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                if (!_isSupport.HasValue)
                {
                    CheckSupport(out _, out _, out _);
                }
                if (!_isSupport.HasValue || _isSupport.Value == false)
                {
                    return;
                }
                RestoreButtonFunctionsFromReg();
                // Removing before adding keeps exactly one handler attached even when Initialize
                // runs more than once; the same is done for the modern standby handler below.
                SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
                SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
                // Registers the native suspend/resume notification only once; repeated calls
                // return the existing instance.
                ModernStandbyEventHelper.Initial();
                ModernStandbyEventHelper.ModernStandbyEventHandler -= ModernStandbyEvent_Changed;
                ModernStandbyEventHelper.ModernStandbyEventHandler += ModernStandbyEvent_Changed;
            }
            catch (Exception ex)
            {

                LogHelper.WriteLog(LogType.ERROR, $"Initialize ex: {ex}");
                throw ex;
            }
        }

        /// <summary>
        /// Reads the IsUserHasUsedPenBefore registry flag, which is false when the key or value is
        /// missing.
        /// </summary>
        public static bool IsUserHasUsedPenBefore()
        {
            return UserConfig.IsUserHasUsedPenBefore;
        }

        /// <summary>
        /// After a classic sleep resume, the registry's button settings are pushed to the firmware
        /// again, as they are after a modern standby resume below.
        /// </summary>
        private static void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Resume)
            {
                LogHelper.WriteLog(LogType.INFO, $"SystemEvents_PowerModeChanged: Resumed");
                RestoreButtonFunctionsFromReg();
            }
        }

        /// <summary>
        /// Only S0Resume triggers the restore; S0Suspend notifications are ignored here.
        /// </summary>
        private static void ModernStandbyEvent_Changed(object sender, ModernStandbyEventCase e)
        {
            if (e == ModernStandbyEventCase.S0Resume)
            {
                LogHelper.WriteLog(LogType.INFO, $"ModernStandbyEventCase.S0Resume");
                RestoreButtonFunctionsFromReg();
            }
        }
        #endregion

        #region Set/Get ButtonFunction
        /// <summary>
        /// Sends the registry's top and bottom indices through SetButtonFunction, which may
        /// normalize and rewrite them. The log reads the registry after the call, so it shows the
        /// values as they were stored.
        /// </summary>
        private static void RestoreButtonFunctionsFromReg()
        {
            bool result = SetButtonFunction((PenButtonFunction)UserConfig.TopButtonIndex, (PenButtonFunction)UserConfig.BottomButtonIndex);
            LogHelper.WriteLog(LogType.INFO, $"Set buttons function (({((PenButtonFunction)UserConfig.BottomButtonIndex)}){UserConfig.BottomButtonIndex}," +
                $"({((PenButtonFunction)UserConfig.TopButtonIndex)}){UserConfig.TopButtonIndex}) with result {result}", "RestoreButtonFunctionsFromReg");
        }

        /// <summary>
        /// The outs default to the enum's default value. The method returns false when button
        /// functions are unsupported, when no vendor is recorded, or on any exception.
        /// </summary>
        public static bool GetButtonFunction(out PenButtonFunction topFunction, out PenButtonFunction bottomFunction)
        {
            topFunction = bottomFunction = default(PenButtonFunction);
            if (_isSupportButtonFunction == false)
            {
                return false;
            }
            try
            {
                bool ret = false;
                if (vender == Venders.BRIVELOR)
                {
                    // The BRIVELOR read fills mode, lower and upper by reference. Mode is not
                    // used; upper becomes the top button and lower the bottom, each cast straight
                    // to PenButtonFunction.
                    int mode = 0, lower = 0, upper = 0;
                    ret = GalbeTo.ApBtnMode.BtnFuncIdxGet(ref mode, ref lower, ref upper);
                    topFunction = (PenButtonFunction)upper;
                    bottomFunction = (PenButtonFunction)lower;
                    LogHelper.WriteLog((ret ? LogType.INFO : LogType.ERROR), $"GetButtonFunction result: {ret}, top is {topFunction}, bottom is {bottomFunction}");
                }
                else if(vender == Venders.ILITEK)
                {
                    return ILITEKPenControlHelper.GetButtonFunctionsFromFw(out topFunction, out bottomFunction);
                }
                return ret;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(LogType.ERROR, $"GetButtonFunction ex: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Returns false without touching the registry when button functions are unsupported.
        /// </summary>
        public static bool SetButtonFunction(PenButtonFunction topFunction, PenButtonFunction bottomFunction)
        {
            if (_isSupportButtonFunction == false)
            {
                return false;
            }
            try
            {
                // A top RightClick and a bottom Erase are stored as Default instead. For example,
                // (RightClick, Erase) is saved and sent as (Default, Default).
                if (topFunction == PenButtonFunction.RightClick)
                {
                    topFunction = PenButtonFunction.Default;
                }
                if (bottomFunction == PenButtonFunction.Erase)
                {
                    bottomFunction = PenButtonFunction.Default;
                }
                // The registry is written before the firmware call, so it keeps the requested pair
                // even when the firmware call fails; the resume handlers later reapply it.
                UserConfig.BottomButtonIndex = (int)bottomFunction;
                UserConfig.TopButtonIndex = (int)topFunction;

                bool ret = false;
                if (vender == Venders.BRIVELOR)
                {
                    // The BRIVELOR call takes mode 0, then bottom, then top.
                    ret = GalbeTo.ApBtnMode.ApplySetting(0, UserConfig.BottomButtonIndex, UserConfig.TopButtonIndex);
                    LogHelper.WriteLog((ret ? LogType.INFO : LogType.ERROR), $"SetButtonFunction({topFunction},{bottomFunction}) result: {ret}");
                }
                else if (vender == Venders.ILITEK)
                {
                    return ILITEKPenControlHelper.SetButtonFunctionsToFw(topFunction, bottomFunction);
                }
                return ret;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(LogType.ERROR, $"SetButtonFunction ex: {ex}");
                return false;
            }
        }
        #endregion

        #region GetBatteryLevelFromTouch
        /// <summary>
        /// Outs start as DefaultUnknown and -1, so every early return, failure or exception leaves
        /// them defined.
        /// </summary>
        public static bool GetBatteryInfoFromTouch(out PenBatteryState penBatteryState, out int batteryLevel)
        {
            penBatteryState = PenBatteryState.DefaultUnknown;
            batteryLevel = -1;
            try
            {
                if (_isSupportBatteryLevelFromTouch == false)
                {
                    LogHelper.WriteLog(LogType.ERROR, "GetBatteryLevelFromTouch failed in no initialization");
                    return false;
                }

                if (vender == Venders.BRIVELOR)
                {
                    int brivelorBatteryLevel;
                    bool result = GalbeTo.ApBtnMode.CmdExeBatteryLvlGet(out brivelorBatteryLevel);
                    if (result)
                    {
                        // A successful read still returns true for raw 0 and 101, with a level of
                        // -1. For example, raw 35 gives BatteryLevelAvaliable with 40, while 150
                        // or a negative value returns false.
                        if (brivelorBatteryLevel == 0)   //The battery level of this pen can't be detected.
                        {
                            penBatteryState = PenBatteryState.DefaultUnknown;
                            batteryLevel = -1;
                        }
                        else if (brivelorBatteryLevel > 0 && brivelorBatteryLevel <= 100)  //Battery level from 1 to 100
                        {
                            penBatteryState = PenBatteryState.BatteryLevelAvaliable;
                            batteryLevel = FormalizeBatteryLevel(brivelorBatteryLevel);
                        }
                        else if (brivelorBatteryLevel == 101) //This pen is incompatible
                        {
                            penBatteryState = PenBatteryState.NotCompatible;
                            batteryLevel = -1;
                        }
                        else
                        {
                            LogHelper.WriteLog(LogType.ERROR, $"GetBatteryLevelFromTouch failed in brivelorBatteryLevel: {brivelorBatteryLevel} ");
                            return false;
                        }

                        LogHelper.WriteLog(LogType.INFO, $"GetBatteryLevelFromTouch result: {result}, state is {penBatteryState}, batteryLevel is {batteryLevel}");
                        return true;
                    }
                    LogHelper.WriteLog(LogType.ERROR, "GetBatteryLevelFromTouch failed in BRIVELOR ");
                    return false;
                }
                else if (vender == Venders.ILITEK)
                {
                    return ILITEKPenControlHelper.GetBatteryInfoFromFw(out penBatteryState, out batteryLevel);
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(LogType.ERROR, $"GetBatteryLevelFromTouch ex: {ex}");
            }
            // Reached after an exception or when no vendor is recorded.
            return false;
        }



        #endregion

        #region GetBatteryLevelFromWirelessCharger
        /// <summary>
        /// Reads attachment, charging state and level from the charger through WMI. Only a
        /// successful read returns true; its level is rounded by FormalizeBatteryLevel, so a raw 0
        /// or 101 becomes -1 while still returning true.
        /// </summary>
        public static bool GetBatteryInfoFromWirelessCharger(out bool isAttached, out bool isCharging, out int batteryLevel)
        {
            isAttached = isCharging = false;
            batteryLevel = -1;
            try
            {
                if (_isSupportBatteryLevelFromWirelessCharger == false)
                {
                    LogHelper.WriteLog(LogType.ERROR, "GetBatteryLevelFromWirelessCharger failed in no initialization");
                    return false;
                }
                if (WmiHelper.GetPenStateFromCharger(out isAttached, out isCharging, out batteryLevel))
                {
                    batteryLevel = FormalizeBatteryLevel(batteryLevel);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(LogType.ERROR, $"GetBatteryLevelFromWirelessCharger ex: {ex}");
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Decides by board product name alone, using a case-sensitive comparison with 8A6E.
        /// </summary>
        public static bool IsNeedNotCompatiblePenNotification()
        {
            return SSID == "8A6E";
        }
        #endregion

        #endregion

        #region Private members

        #region FormalizeBatteryLevel
        /// <summary>
        /// Maps a 1–100 percentage onto six steps: 1–9 to 5, 10–29 to 20, 30–49 to 40, 50–69 to 60,
        /// 70–89 to 80 and 90–100 to 100. Anything outside 1–100 gives -1. For example, 35 gives 40
        /// and 9 gives 5.
        /// </summary>
        internal static int FormalizeBatteryLevel(int originalBatteryLevel)
        {
            if (originalBatteryLevel < 1 || originalBatteryLevel > 100)
            {
                return -1;
            }
            else
            {
                // The ranges below cover every value left after the guard, so this initial 0 is
                // never returned.
                int ret = 0;
                if (1 <= originalBatteryLevel && originalBatteryLevel <= 9)
                {
                    ret = 5;
                }
                else if (10 <= originalBatteryLevel && originalBatteryLevel <= 29)
                {
                    ret = 20;
                }
                else if (30 <= originalBatteryLevel && originalBatteryLevel <= 49)
                {
                    ret = 40;
                }
                else if (50 <= originalBatteryLevel && originalBatteryLevel <= 69)
                {
                    ret = 60;
                }
                else if (70 <= originalBatteryLevel && originalBatteryLevel <= 89)
                {
                    ret = 80;
                }
                else if (90 <= originalBatteryLevel && originalBatteryLevel <= 100)
                {
                    ret = 100;
                }
                return ret;
            }
        }
        #endregion

        #endregion
    }

    /// <summary>
    /// Payload type of TouchBatteryInfoChanged, with public fields set by whoever raises the event.
    /// </summary>
    public class TouchBatteryEventArgs : EventArgs
    {
        public PenBatteryState State;
        public int BatteryLevel;
    }

    /// <summary>
    /// Payload type of WirelessChargerBatteryInfoChanged, holding the same three values that
    /// GetBatteryInfoFromWirelessCharger returns through its out parameters.
    /// </summary>
    public class WirelessChargerBatteryEventArgs : EventArgs
    {
        public bool IsAttached;
        public bool IsCharging;
        public int BatteryLevel;
    }

    internal partial class EmptyWindow : Window
    {
        internal IntPtr WindowHandle;

        /// <summary>
        /// The native handle exists only once the window's source is initialized, so it is captured
        /// in that handler rather than here.
        /// </summary>
        internal EmptyWindow()
        {
            InitializeComponent();
            this.SourceInitialized += EmptyWindow_SourceInitialized;
        }

        private void EmptyWindow_SourceInitialized(object sender, EventArgs e)
        {
            // The window is hidden right after its handle is taken. WindowHandle stays zero until
            // this handler runs.
            this.WindowHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            this.Visibility = Visibility.Hidden;
        }
    }
    
    /// <summary>
    /// Appends timestamped lines to a fixed log file and also writes them to the console.
    /// </summary>
    internal class LogHelper
    {
        private static readonly string logPath = @"C:\system.sav\logs\ConsumerPenControlHelper.log";

        /// <summary>
        /// The compiler fills in the caller member, file and line unless the caller passes them;
        /// calls that pass a string as the third argument replace the member name with it. Any
        /// exception is caught and written to the console, so logging never throws to the caller.
        /// </summary>
        internal static void WriteLog(LogType type, string message, [System.Runtime.CompilerServices.CallerMemberName] string callerMemberName = "", [System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            try
            {
                string msg = $"[{DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.ffff")}][{type}][{System.IO.Path.GetFileName(callerFilePath)}][{callerMemberName}][{callerLineNumber}] {message}";
                Console.WriteLine(msg);

                // Writes are serialized within the process by locking on the path string. Nothing
                // is written to the file unless its directory already exists.
                lock (logPath)
                {
                    if (System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(logPath)))
                    {
                        if (!System.IO.File.Exists(logPath))
                        {
                            // A missing file is first created with one empty line, so the first
                            // entry sits on the second line.
                            using (System.IO.StreamWriter sw = System.IO.File.CreateText(logPath))
                            {
                                sw.WriteLine(String.Empty);
                            }
                        }
                        // Makes up to ten attempts, 50 ms apart, while the file cannot be opened;
                        // after the tenth failure the message is dropped without notice.
                        int retrytimes = 0;
                        do
                        {
                            try
                            {
                                using (System.IO.StreamWriter sw = System.IO.File.AppendText(logPath))
                                {
                                    sw.WriteLine(msg);
                                }
                                break;
                            }
                            catch
                            {
                                if (retrytimes < 10)
                                {
                                    Thread.Sleep(50);
                                    retrytimes++;
                                }
                            }
                        } while (retrytimes < 10);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"WriteLog exception: {ex}");
            }

        }

    }

    /// <summary>
    /// Wraps the Windows suspend/resume notification API and republishes suspend and resume as
    /// ModernStandbyEventCase values on a static handler.
    /// </summary>
    public class ModernStandbyEventHelper
    {
        /// <summary>
        /// Flag 2 tells RegisterSuspendResumeNotification that the recipient is a callback
        /// structure rather than a window handle.
        /// </summary>
        private const uint DEVICE_NOTIFY_CALLBACK = 2;
        private const ulong DEVICE_NOTIFY_SUSPEND = 4;
        private const ulong DEVICE_NOTIFY_RESUME = 7;

        private delegate ulong DEVICE_NOTIFY_CALLBACK_ROUTINE(IntPtr Context, ulong Type, IntPtr Setting);

        [System.Runtime.InteropServices.DllImport("User32", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern IntPtr RegisterSuspendResumeNotification(ref DeviceNotifySubscribeParameters hRecipient, uint flags);

        [System.Runtime.InteropServices.DllImport("User32", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern IntPtr UnregisterSuspendResumeNotification(IntPtr hPowerNotify);

        private struct DeviceNotifySubscribeParameters
        {
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.FunctionPtr)]
            public DEVICE_NOTIFY_CALLBACK_ROUTINE Callback;
            public IntPtr Context;
        }

        static IntPtr _hPowerNotify = IntPtr.Zero;
        /// <summary>
        /// This is a static field, so the callback delegate stays reachable for as long as the
        /// native registration may call it.
        /// </summary>
        static DeviceNotifySubscribeParameters _deviceNotifyParms = new DeviceNotifySubscribeParameters
        {
            Callback = ModernStandbyCallback,
            Context = IntPtr.Zero,
        };

        private static ModernStandbyEventHelper _instance;
        public static EventHandler<ModernStandbyEventCase> ModernStandbyEventHandler;

        /// <summary>
        /// Registers once per process; later calls return the same instance without registering
        /// again.
        /// </summary>
        public static ModernStandbyEventHelper Initial()
        {
            if (_instance == null)
            {
                _instance = new ModernStandbyEventHelper();
                _hPowerNotify = RegisterSuspendResumeNotification(ref _deviceNotifyParms, DEVICE_NOTIFY_CALLBACK);
            }
            return _instance;
        }

        /// <summary>
        /// When the single instance is finalized, this unregisters the notification and clears the
        /// static references.
        /// </summary>
        ~ModernStandbyEventHelper()
        {
            if (_hPowerNotify != IntPtr.Zero) 
            {
                UnregisterSuspendResumeNotification(_hPowerNotify);
                _hPowerNotify = IntPtr.Zero;
            }

            if (_instance != null)
            {
                _instance = null;
            }
        }

        /// <summary>
        /// Maps notification type 4 to S0Suspend and type 7 to S0Resume and ignores all other
        /// types. It raises the handler synchronously inside the native callback and returns 0.
        /// </summary>
        private static ulong ModernStandbyCallback(IntPtr Context, ulong Type, IntPtr Setting)
        {
            switch (Type)
            {
                case DEVICE_NOTIFY_SUSPEND:
                    ModernStandbyEventHandler?.Invoke(_instance, ModernStandbyEventCase.S0Suspend);
                    break;
                case DEVICE_NOTIFY_RESUME:
                    ModernStandbyEventHandler?.Invoke(_instance, ModernStandbyEventCase.S0Resume);
                    break;
            }

            return 0;
        }
    }

    /// <summary>
    /// Per-user settings stored as strings under one HKEY_CURRENT_USER key. Getters parse them with
    /// Convert, and setters write them back as REG_SZ.
    /// </summary>
    internal static class UserConfig
    {
        static readonly string RegKeyName = @"HKEY_CURRENT_USER\Software\IXVEVO\Consumer Pen Control Helper";

        internal static string Culture
        {
            get
            {
                // Registry.GetValue returns null when the key itself is missing and the supplied
                // default when only the value is missing; here both cases end as an empty string.
                var value = Registry.GetValue(RegKeyName, "Culture", null);
                return value == null ? "" : Convert.ToString(value);
            }
        }

        internal static int TopButtonIndex
        {
            get
            {
                // A missing key or value yields 0, but a stored string that is not an integer
                // makes Convert.ToInt32 throw.
                var value = Registry.GetValue(RegKeyName, "TopButtonIndex", 0);
                return value == null ? 0 : Convert.ToInt32(value);
            }
            set
            {
                // Registry.SetValue creates the key if it does not exist yet.
                Registry.SetValue(RegKeyName, "TopButtonIndex", Convert.ToString(value), RegistryValueKind.String);
            }
        }

        internal static int BottomButtonIndex
        {
            get
            {
                var value = Registry.GetValue(RegKeyName, "BottomButtonIndex", 0);
                return value == null ? 0 : Convert.ToInt32(value);
            }
            set
            {
                Registry.SetValue(RegKeyName, "BottomButtonIndex", Convert.ToString(value), RegistryValueKind.String);
            }
        }

        internal static bool IsShowToastPenIncompatible
        {
            get
            {
                // A missing key or value reads as false; Convert.ToBoolean accepts the True/False
                // strings the setter writes.
                var value = Registry.GetValue(RegKeyName, "IsShowToastPenIncompatible", false);
                return value == null ? false : Convert.ToBoolean(value);
            }
            set
            {
                Registry.SetValue(RegKeyName, "IsShowToastPenIncompatible", Convert.ToString(value), RegistryValueKind.String);
            }
        }

        internal static bool IsUserHasUsedPenBefore
        {
            get
            {
                var value = Registry.GetValue(RegKeyName, "IsUserHasUsedPenBefore", false);
                return value == null ? false : Convert.ToBoolean(value);
            }
            set
            {
                Registry.SetValue(RegKeyName, "IsUserHasUsedPenBefore", Convert.ToString(value), RegistryValueKind.String);
            }
        }

    }

}
