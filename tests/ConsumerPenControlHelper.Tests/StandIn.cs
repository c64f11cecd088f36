using System;
using System.Runtime.InteropServices;
using Pen = ConsumerPenControlRoot.ConsumerPenControlHelper;

namespace ConsumerPenControlHelper.Tests
{
    /// <summary>
    /// Sets up the machine that the stand-ins play, and their device-side calls.
    /// </summary>
    static class StandIn
    {
        [DllImport("winstandin")]
        internal static extern void StandInResume();

        [DllImport("ilitekstandin")]
        internal static extern void StandInPenReport(int level);

        internal static void Set(string controller, string battery = null, string chargerPen = null)
        {
            Environment.SetEnvironmentVariable("PEN_STANDIN", controller);
            Environment.SetEnvironmentVariable("PEN_STANDIN_BATTERY", battery);
            Environment.SetEnvironmentVariable("WMI_STANDIN_PEN", chargerPen);
        }

        /// <summary>
        /// Runs detection again on this machine; ssid stands in for WMI's baseboard product,
        /// which Mono can't read.
        /// </summary>
        internal static (bool supported, bool button, bool touchBattery, bool chargerBattery) Detect(string controller, string battery = null, string ssid = null, string chargerPen = null)
        {
            Set(controller, battery, chargerPen);
            Pen._SSID = ssid;
            Pen._isSupport = null;
            bool supported = Pen.CheckSupport(out bool button, out bool touchBattery, out bool chargerBattery);
            return (supported, button, touchBattery, chargerBattery);
        }
    }
}
