namespace ConsumerPenControlHelper.hpInterface
{
    using ConsumerPenControlRoot;
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// ILITEK's pen is read and set through ILITEK's pen DLL; button values are PenButtonFunction
    /// numbers and battery values the firmware's raw ones.
    /// </summary>
    internal static class ILITEKPenControlHelper
    {
        private const string ILITEK_DLL = "ILITEKPen.dll";

        /// <summary>
        /// Called by the DLL once for every pen report.
        /// </summary>
        private delegate void PenReportCallback(int batteryLevel);

        [DllImport(ILITEK_DLL)]
        private static extern bool ILITEK_IsPenSupported();

        [DllImport(ILITEK_DLL)]
        private static extern bool ILITEK_GetButtonFunction(out int top, out int bottom);

        [DllImport(ILITEK_DLL)]
        private static extern bool ILITEK_SetButtonFunction(int top, int bottom);

        [DllImport(ILITEK_DLL)]
        private static extern bool ILITEK_GetBatteryLevel(out int level);

        /// <summary>
        /// Null stops the reports.
        /// </summary>
        [DllImport(ILITEK_DLL)]
        private static extern void ILITEK_SetPenReportCallback(PenReportCallback callback);

        /// <summary>
        /// Held here so the delegate stays referenced while the DLL may call it; null while no
        /// watcher runs.
        /// </summary>
        private static PenReportCallback penReportCallback = null;
        private static int lastBatteryLevel = -2;
        private static int lastFormalizedBatteryLevel = -2;

        internal static bool IsSupport()
        {
            try
            {
                return ILITEK_IsPenSupported();
            }
            catch (Exception ex)
            {
                // A machine without ILITEK's DLL has no ILITEK pen.
                LogHelper.WriteLog(LogType.ERROR, $"ILITEK IsSupport ex: {ex}");
                return false;
            }
        }

        internal static bool GetButtonFunctionsFromFw(out PenButtonFunction topFunction, out PenButtonFunction bottomFunction)
        {
            bool ret = ILITEK_GetButtonFunction(out int top, out int bottom);
            topFunction = ret ? (PenButtonFunction)top : PenButtonFunction.Default;
            bottomFunction = ret ? (PenButtonFunction)bottom : PenButtonFunction.Default;
            LogHelper.WriteLog((ret ? LogType.INFO : LogType.ERROR), $"GetButtonFunction result: {ret}, top is {topFunction}, bottom is {bottomFunction}");
            return ret;
        }

        internal static bool SetButtonFunctionsToFw(PenButtonFunction topFunction, PenButtonFunction bottomFunction)
        {
            bool ret = ILITEK_SetButtonFunction((int)topFunction, (int)bottomFunction);
            LogHelper.WriteLog((ret ? LogType.INFO : LogType.ERROR), $"SetButtonFunction({topFunction},{bottomFunction}) result: {ret}");
            return ret;
        }

        internal static bool GetBatteryInfoFromFw(out PenBatteryState penBatteryState, out int batteryLevel)
        {
            penBatteryState = PenBatteryState.DefaultUnknown;
            batteryLevel = -1;
            PenBatteryState? state = null;
            if (ILITEK_GetBatteryLevel(out int ilitekBatteryLevel))
            {
                state = ToBatteryState(ilitekBatteryLevel);
            }
            if (!state.HasValue)
            {
                LogHelper.WriteLog(LogType.ERROR, $"GetBatteryLevelFromTouch failed in ILITEK, level: {ilitekBatteryLevel}");
                return false;
            }
            penBatteryState = state.Value;
            batteryLevel = ConsumerPenControlHelper.FormalizeBatteryLevel(ilitekBatteryLevel);
            return true;
        }

        internal static void StartWatchPenBatteryInfo()
        {
            StartPenReports();
        }

        internal static void StopWatchPenBatteryInfo()
        {
            StopPenReports();
        }

        internal static void StartWatchPenUsage()
        {
            StartPenReports();
        }

        internal static void StopWatchPenUsage()
        {
            StopPenReports();
        }

        /// <summary>
        /// Both events share one callback; a repeated start keeps the one already registered.
        /// </summary>
        private static void StartPenReports()
        {
            if (penReportCallback == null)
            {
                // -2 is outside every reported level, so the first report always counts as a
                // change.
                lastBatteryLevel = lastFormalizedBatteryLevel = -2;
                penReportCallback = PenReportHandler;
                ILITEK_SetPenReportCallback(penReportCallback);
            }
        }

        private static void StopPenReports()
        {
            // Stays registered while either event has subscribers.
            if (ConsumerPenControlHelper._TouchBatteryInfoChanged != null || ConsumerPenControlHelper._WatchPenUsage != null || penReportCallback == null)
                return;

            ILITEK_SetPenReportCallback(null);
            penReportCallback = null;
        }

        /// <summary>
        /// 0 is unknown, 1 to 100 a level and 101 an incompatible pen; null for anything else.
        /// </summary>
        private static PenBatteryState? ToBatteryState(int ilitekBatteryLevel)
        {
            if (ilitekBatteryLevel == 0)
                return PenBatteryState.DefaultUnknown;
            if (ilitekBatteryLevel > 0 && ilitekBatteryLevel <= 100)
                return PenBatteryState.BatteryLevelAvaliable;
            if (ilitekBatteryLevel == 101)
                return PenBatteryState.NotCompatible;
            return null;
        }

        /// <summary>
        /// The rules of BRIVELOR's raw input: an event only when the raw level changes, and within
        /// 1 to 100 only when the formalized level changes too; other values are stored silently.
        /// </summary>
        private static void PenReportHandler(int penBatteryLevel)
        {
            int formalizedLevel = ConsumerPenControlHelper.FormalizeBatteryLevel(penBatteryLevel);
            if (penBatteryLevel != lastBatteryLevel)
            {
                PenBatteryState? state = ToBatteryState(penBatteryLevel);
                if (state.HasValue && (state != PenBatteryState.BatteryLevelAvaliable || formalizedLevel != lastFormalizedBatteryLevel))
                {
                    ConsumerPenControlHelper._TouchBatteryInfoChanged?.Invoke(null, new TouchBatteryEventArgs()
                    {
                        State = state.Value,
                        BatteryLevel = formalizedLevel
                    });
                }
                lastBatteryLevel = penBatteryLevel;
                lastFormalizedBatteryLevel = formalizedLevel;
            }

            // Every report counts as pen use.
            UserConfig.IsUserHasUsedPenBefore = true;
            ConsumerPenControlHelper._WatchPenUsage?.Invoke(null, true);
        }
    }
}
