/*
 * Tests the pen helper's wireless-charger support: the one-off battery read, the change event that
 * reports the first reading and then each change, and how both, along with the not-compatible-pen
 * notice, depend on the board id. Each test first calls StandIn.Detect to set the board id and the
 * charger value, then drives the static Pen API.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using ConsumerPenControlRoot;
using Xunit;
using Pen = ConsumerPenControlRoot.ConsumerPenControlHelper;

namespace ConsumerPenControlHelper.Tests
{
    public class WirelessChargerTests
    {
        /// <summary>
        /// Each row gives the charger value, the expected return value, and the expected attached,
        /// charging and level outputs; with a null value the read returns false and the level is
        /// -1.
        /// </summary>
        [Theory]
        [InlineData("02 E4", true, true, true, 100)]
        [InlineData("00 32", true, false, false, 60)]
        [InlineData(null, false, false, false, -1)]
        public void GetBatteryInfoFromWirelessCharger_ReadsTheCharger(string chargerPen, bool expected, bool attached, bool charging, int level)
        {
            // Detection must report charger battery support for board 8A6E in every row, including
            // the null one, before the read is checked.
            Assert.True(StandIn.Detect("brivelor", ssid: "8A6E", chargerPen: chargerPen).chargerBattery);

            Assert.Equal(expected, Pen.GetBatteryInfoFromWirelessCharger(out bool isAttached, out bool isCharging, out int batteryLevel));
            Assert.Equal((attached, charging, level), (isAttached, isCharging, batteryLevel));
        }

        [Fact]
        public void WirelessChargerBatteryInfoChanged_ReportsTheFirstReadThenEachChange()
        {
            // Without xunit's context, whose count of async operations would wait out the poll's minute.
            SynchronizationContext.SetSynchronizationContext(null);
            StandIn.Detect("brivelor", ssid: "8A6E", chargerPen: "02 E4");
            // The blocking collection lets the test wait, with a timeout, for each report from the
            // handler.
            var changes = new BlockingCollection<(bool, bool, int)>();
            EventHandler<WirelessChargerBatteryEventArgs> onChange = (s, e) => changes.Add((e.IsAttached, e.IsCharging, e.BatteryLevel));
            Pen.WirelessChargerBatteryInfoChanged += onChange;
            try
            {
                // Subscribing alone is expected to bring the first report, carrying the value set
                // by Detect.
                Assert.True(changes.TryTake(out var first, 5000));
                Assert.Equal((true, true, 100), first);

                // The poll reads once a minute, so this change comes through the WMI event.
                Thread.Sleep(1000);
                // Changing this variable changes the value the charger is read as, so a second
                // report is expected within five seconds.
                Environment.SetEnvironmentVariable("WMI_STANDIN_PEN", "00 32");
                Assert.True(changes.TryTake(out var next, 5000));
                Assert.Equal((false, false, 60), next);
            }
            finally
            {
                // Removing the handler in finally means it does not stay subscribed after the
                // test, even when an assertion fails.
                Pen.WirelessChargerBatteryInfoChanged -= onChange;
            }
        }

        [Fact]
        public void ChargerAndNotCompatiblePenNotice_AreOnlyForBoard8A6E()
        {
            // With any other board id, detection reports no charger battery, the read returns
            // false and subscribing throws.
            Assert.False(StandIn.Detect("brivelor", ssid: "1234", chargerPen: "02 E4").chargerBattery);
            Assert.False(Pen.GetBatteryInfoFromWirelessCharger(out _, out _, out _));
            Assert.Throws<Exception>(() => Pen.WirelessChargerBatteryInfoChanged += (s, e) => { });
            Assert.False(Pen.IsNeedNotCompatiblePenNotification());

            // The notice is expected to turn on once the id is set to 8A6E.
            Pen._SSID = "8A6E";
            Assert.True(Pen.IsNeedNotCompatiblePenNotification());
        }
    }
}
