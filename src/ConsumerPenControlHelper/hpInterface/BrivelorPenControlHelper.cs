/*
 * Checks whether a connected pen keeps a written button mapping by writing a test mapping, reading
 * it back and then writing the saved mapping back. When that check has found support,
 * StartHookGalbeTo starts an STA thread that shows a hidden window and registers it for raw HID
 * input from the pen's vendor ID. WndProc passes every window message to the input device, whose
 * HIDHandler event calls GalbeToRawInputHandler. That handler raises the battery event only when a
 * level changes, and raises the pen-usage event for every matching packet. StopHookGalbeTo removes
 * the hook only once neither shared event has a subscriber.
 */
namespace ConsumerPenControlHelper.hpInterface
{
    using ConsumerPenControlRoot;
    using GalbeTo;
    using System;
    using System.Windows;
    using System.Windows.Interop;
    using System.Windows.Threading;
    using static BrivelorPenControlHelper.WpfFields;

    internal static class BrivelorPenControlHelper
    {
        /// <summary>
        /// Returns true only when a device is connected, the test mapping (1, 2) is applied and the
        /// read-back gives exactly 0, 1, 2; any other outcome returns false, and the result is
        /// logged either way.
        /// </summary>
        internal static bool IsBrivelorNewFW()
        {
            bool isSupport = false;

            LogHelper.WriteLog(LogType.INFO, "Checking BRIVELOR support...");
            // Check 1
            if (ApBtnMode.IsDevConnected())
            {
                // These hold the current mapping so that it can be written back after the test.
                int l_saved_side_index = 0;
                int b_saved_side_index = 0;
                int t_saved_side_index = 0;
                ApBtnMode.BtnFuncIdxGet(ref l_saved_side_index, ref b_saved_side_index, ref t_saved_side_index);
                LogHelper.WriteLog(LogType.INFO, "1. Get l:"+ l_saved_side_index + " b:"+ b_saved_side_index + " t:"+ t_saved_side_index);

                // If applying the test mapping fails, nothing is written back and the result stays
                // false.
                if (ApBtnMode.HPBtnApply(1, 2))
                {
                    int l_aftq_index = 0;
                    int b_aftq_index = 0;
                    int t_aftq_index = 0;
                    if (ApBtnMode.BtnFuncIdxGet(ref l_aftq_index, ref b_aftq_index, ref t_aftq_index))
                    {
                        // Only an exact match counts: a read-back of 0, 1, 3 leaves the result
                        // false.
                        if (l_aftq_index == 0 && b_aftq_index == 1 && t_aftq_index == 2)
                        {
                            // Check 2 passed
                            LogHelper.WriteLog(LogType.INFO, "2. Supported l:" + l_aftq_index + " b:" + b_aftq_index + " t:" + t_aftq_index);
                            isSupport = true;
                        }
                    }

                    // Restores the button mapping read before the probe, whatever the probe read
                    // back, so the check leaves the user's configuration as it found it. Only the
                    // last two saved indices are passed back.
                    ApBtnMode.HPBtnApply(b_saved_side_index, t_saved_side_index);
                    // This read only feeds the log line below, and it overwrites the saved values.
                    ApBtnMode.BtnFuncIdxGet(ref l_saved_side_index, ref b_saved_side_index, ref t_saved_side_index);
                    LogHelper.WriteLog(LogType.INFO, "3. Write back 1. and get l:" + l_saved_side_index + " b:" + b_saved_side_index + " t:" + t_saved_side_index);
                }
            }
            LogHelper.WriteLog(LogType.INFO, "----CheckSupport's result is "+ isSupport.ToString());
            return isSupport;
        }

        /// <summary>
        /// The fields of WPF types stand in a class of their own, so that the rest of this class
        /// loads where WPF is missing; they are touched only by the hook.
        /// </summary>
        internal static class WpfFields
        {
            internal static EmptyWindow emptyWindow = null;
            internal static System.Windows.Interop.HwndSourceHook hshWnProc;
            internal static HwndSource hs;
        }

        /// <summary>
        /// A non-null thread marks the hook as started, and a non-null device marks it as
        /// registered.
        /// </summary>
        internal static System.Threading.Thread staThread = null;
        private static InputDevice brivelorInputDevice = null;
        /// <summary>
        /// -2 is outside the 0–101 range handled below, so the first reading in that range always
        /// counts as a change.
        /// </summary>
        private static int lastBatteryLevel = -2;
        private static int lastFormalizedBatteryLevel = -2;

        internal static void StartHookGalbeTo()
        {
            // The hook does not start when support is still unchecked (null) or was found false.
            if (!ConsumerPenControlHelper._isSupport.HasValue || !ConsumerPenControlHelper._isSupport.Value)
                return;

            // A thread means the hook is already started, even before it has made the device, so
            // a repeated start does not create a second thread or window.
            if (staThread == null)
            {
                // Resetting these lets the first packet after a restart raise an event even if its
                // level matches the last one seen.
                lastBatteryLevel = lastFormalizedBatteryLevel = -2;
                staThread = new System.Threading.Thread(delegate ()
                {
                    // The window is created on this thread, so its dispatcher belongs to this
                    // thread; the loop spins until the window has a handle, which the device
                    // constructor needs.
                    emptyWindow = new EmptyWindow();
                    emptyWindow.Show();
                    while (emptyWindow.WindowHandle == IntPtr.Zero);

                    brivelorInputDevice = new InputDevice(emptyWindow.WindowHandle);
                    // If registration fails, no handler or hook is attached, but the dispatcher
                    // below still runs.
                    if (brivelorInputDevice.RegisterHIDDevice(ApBtnMode.BRIVELOR_VID, 0, "", 13))
                    { 
                        brivelorInputDevice.HIDHandler += GalbeToRawInputHandler;
                        // The delegate is kept in a field so that StopHookGalbeTo can remove this
                        // same instance.
                        hshWnProc = WndProc;
                        HwndSource.FromHwnd(emptyWindow.WindowHandle).AddHook(hshWnProc);
                    }
                    // Runs the message loop that delivers WM_INPUT to WndProc; this thread stays
                    // here until StopHookGalbeTo shuts the dispatcher down.
                    Dispatcher.Run();
                });
                // WPF windows need an STA thread.
                staThread.SetApartmentState(System.Threading.ApartmentState.STA);
                staThread.Start();
            }
        }

        internal static void StopHookGalbeTo()
        {
            // Returns while either event still has a subscriber, so callers should unsubscribe
            // before calling this.
            if (ConsumerPenControlHelper._TouchBatteryInfoChanged != null || ConsumerPenControlHelper._WatchPenUsage != null)
                return;

            if (brivelorInputDevice != null)
            {
                HwndSource.FromHwnd(emptyWindow.WindowHandle).RemoveHook(hshWnProc);
                brivelorInputDevice.HIDHandler -= GalbeToRawInputHandler;
                brivelorInputDevice = null;
                staThread = null;
                // Closing the window and shutting the dispatcher down must run on the window's own
                // thread; InvokeShutdown ends Dispatcher.Run, which lets the STA thread finish.
                emptyWindow.Dispatcher.Invoke(delegate ()
                {
                    emptyWindow.Close();
                    emptyWindow.Dispatcher.InvokeShutdown();
                    emptyWindow = null;
                });
            }
        }

        private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Every message is forwarded, and the null check skips messages that arrive after the
            // device is cleared.
            brivelorInputDevice?.ProcessInputCommand(msg, wParam, lParam);
            // handled stays false, so the message keeps its normal processing.
            return IntPtr.Zero; // can set handled to true if handled
        }

        private static void GalbeToRawInputHandler(object sender, InputDevice.HIDDeviceEventArgs e)
        {
            // Only buffers whose first byte is 7 are handled; byte 8 carries the battery level.
            if (e.m_Buffer[0] == 7)
            {
                int packetType = e.m_Buffer[1];
                int penBatteryLevel = e.m_Buffer[8];

                var formalizedLevel = ConsumerPenControlHelper.FormalizeBatteryLevel(penBatteryLevel);
                if (penBatteryLevel != lastBatteryLevel)
                {
                    // Raw 0 reports Unknown with -1, 1–100 reports the formalized level, and 101
                    // reports NotCompatible; any other value raises no event but is still recorded
                    // below.
                    if (penBatteryLevel == 0)
                    {
                        ConsumerPenControlHelper._TouchBatteryInfoChanged?.Invoke(null, new TouchBatteryEventArgs()
                        {
                            State = PenBatteryState.DefaultUnknown,
                            BatteryLevel = -1
                        });
                    }
                    else if (penBatteryLevel > 0 && penBatteryLevel <= 100)
                    {
                        // If two raw levels formalize to the same value, the second one raises no
                        // event.
                        if (formalizedLevel != lastFormalizedBatteryLevel)
                        {
                            ConsumerPenControlHelper._TouchBatteryInfoChanged?.Invoke(null, new TouchBatteryEventArgs()
                            {
                                State = PenBatteryState.BatteryLevelAvaliable,
                                BatteryLevel = formalizedLevel
                            });
                        }
                    }
                    else if (penBatteryLevel == 101)
                    {
                        ConsumerPenControlHelper._TouchBatteryInfoChanged?.Invoke(null, new TouchBatteryEventArgs()
                        {
                            State = PenBatteryState.NotCompatible,
                            BatteryLevel = -1
                        });
                    }

                    // Both values are stored even when no event was raised, so a repeated raw
                    // level stays silent.
                    lastBatteryLevel = penBatteryLevel;
                    lastFormalizedBatteryLevel = formalizedLevel;
                }

                // Every matching packet marks the pen as used and raises the usage event, whether
                // or not the battery level changed.
                UserConfig.IsUserHasUsedPenBefore = true;
                ConsumerPenControlHelper._WatchPenUsage?.Invoke(null, true);
            }
        }
    }
}
