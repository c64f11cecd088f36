using System;
using System.Collections.Generic;
using System.Threading;
using ConsumerPenControlRoot;
using Xunit;
using Pen = ConsumerPenControlRoot.ConsumerPenControlHelper;

namespace ConsumerPenControlHelper.Tests
{
    public class TouchControllerTests
    {
        [Fact]
        public void CheckSupport_FindsBrivelor_AndDetectsOncePerProcess()
        {
            // No charger bytes were set, so the charger flag stays false while buttons and touch
            // battery are found.
            Assert.Equal((true, true, true, false), StandIn.Detect("brivelor", "57"));

            // Detection is not reset here, so the earlier result stands and support still reads
            // true with no controller.
            StandIn.Set(null);
            Assert.True(Pen.CheckSupport(out bool button, out bool touchBattery, out _));
            Assert.True(button && touchBattery);
        }

        [Fact]
        public void CheckSupport_PicksIlitek_WhenNoBrivelorAnswers()
        {
            Assert.Equal((true, true, true, false), StandIn.Detect("ilitek", "57"));
        }

        [Theory]
        [InlineData("brivelor")]
        [InlineData("ilitek")]
        public void SetButtonFunction_SavesAndRoundTripsThroughTheFirmware(string controller)
        {
            StandIn.Detect(controller);

            Assert.True(Pen.SetButtonFunction(PenButtonFunction.Undo, PenButtonFunction.VolumeUp));
            // Setting the buttons also stores them in UserConfig as their int values.
            Assert.Equal((int)PenButtonFunction.Undo, UserConfig.TopButtonIndex);
            Assert.Equal((int)PenButtonFunction.VolumeUp, UserConfig.BottomButtonIndex);
            Assert.True(Pen.GetButtonFunction(out PenButtonFunction top, out PenButtonFunction bottom));
            Assert.Equal((PenButtonFunction.Undo, PenButtonFunction.VolumeUp), (top, bottom));

            // RightClick on top and Erase at the bottom are the buttons' defaults.
            Assert.True(Pen.SetButtonFunction(PenButtonFunction.RightClick, PenButtonFunction.Erase));
            Assert.True(Pen.GetButtonFunction(out top, out bottom));
            // Reading them back gives Default for both, rather than RightClick and Erase.
            Assert.Equal((PenButtonFunction.Default, PenButtonFunction.Default), (top, bottom));
        }

        /// <summary>
        /// For 57 the level rounds to 60. 0 and 101 are valid states with level -1, while 150 maps
        /// to no state, so the call fails and keeps its default outputs.
        /// </summary>
        [Theory]
        [InlineData("brivelor", "57", true, PenBatteryState.BatteryLevelAvaliable, 60)]
        [InlineData("brivelor", "0", true, PenBatteryState.DefaultUnknown, -1)]
        [InlineData("brivelor", "101", true, PenBatteryState.NotCompatible, -1)]
        [InlineData("brivelor", "150", false, PenBatteryState.DefaultUnknown, -1)]
        [InlineData("ilitek", "57", true, PenBatteryState.BatteryLevelAvaliable, 60)]
        [InlineData("ilitek", "0", true, PenBatteryState.DefaultUnknown, -1)]
        [InlineData("ilitek", "101", true, PenBatteryState.NotCompatible, -1)]
        [InlineData("ilitek", "150", false, PenBatteryState.DefaultUnknown, -1)]
        public void GetBatteryInfoFromTouch_MapsTheFirmwareLevel(string controller, string battery, bool expected, PenBatteryState state, int level)
        {
            StandIn.Detect(controller);
            // Set after Detect, which clears it, so only the read sees this level.
            Environment.SetEnvironmentVariable("PEN_STANDIN_BATTERY", battery);

            Assert.Equal(expected, Pen.GetBatteryInfoFromTouch(out PenBatteryState penBatteryState, out int batteryLevel));
            Assert.Equal((state, level), (penBatteryState, batteryLevel));
        }

        [Fact]
        public void WithoutController_NothingIsSupported()
        {
            Assert.Equal((false, false, false, false), StandIn.Detect(null));

            Assert.False(Pen.SetButtonFunction(PenButtonFunction.Undo, PenButtonFunction.Undo));
            Assert.False(Pen.GetButtonFunction(out _, out _));
            Assert.False(Pen.GetBatteryInfoFromTouch(out _, out _));
            // With no supported controller, subscribing to either event throws an exception of
            // exactly type Exception.
            Assert.Throws<Exception>(() => Pen.TouchBatteryInfoChanged += (s, e) => { });
            Assert.Throws<Exception>(() => Pen.WatchPenUsage += (s, e) => { });
        }

        [Fact]
        public void BrivelorCommands_ConnectAgain_AfterAFailedConnect()
        {
            // Neither a failed check nor a failed command keeps the unconnected controller.
            StandIn.Detect(null);
            StandIn.Set("brivelor");
            // With no controller detected, the command still connects by itself once the
            // controller is present.
            Assert.True(GalbeTo.ApBtnMode.HPBtnApply((int)PenButtonFunction.Undo, (int)PenButtonFunction.VolumeUp));

            StandIn.Detect("brivelor");
            StandIn.Set(null);
            // The controller is gone after detection, so this command fails; the next one succeeds
            // once the controller is back.
            Assert.False(Pen.SetButtonFunction(PenButtonFunction.Undo, PenButtonFunction.VolumeUp));
            StandIn.Set("brivelor");
            Assert.True(Pen.SetButtonFunction(PenButtonFunction.Undo, PenButtonFunction.VolumeUp));
        }

        [Fact]
        public void ReportQueue_Clear_WakesAWaitingReaderWithNothing()
        {
            var queue = new GalbeTo.BlockingQueue<byte>();
            byte value = 0;
            Exception thrown = null;
            bool read = true;
            var reader = new Thread(() =>
            {
                try { read = queue.Dequeue(5000, ref value); }
                catch (Exception ex) { thrown = ex; }
            });
            reader.Start();
            while (reader.ThreadState != ThreadState.WaitSleepJoin) Thread.Sleep(10);
            // Called only once the reader is blocked in Dequeue, which must then return false
            // without throwing.
            queue.Clear();
            reader.Join();
            Assert.Null(thrown);
            Assert.False(read);
        }

        [Fact]
        public void Initialize_RestoresSavedButtons_AtStartAndOnModernStandbyResume()
        {
            StandIn.Detect("brivelor");
            Pen.SetButtonFunction(PenButtonFunction.Undo, PenButtonFunction.VolumeUp);

            // Behind the library: the controller's buttons (bottom, then top) are changed.
            GalbeTo.ApBtnMode.HPBtnApply((int)PenButtonFunction.TabKey, (int)PenButtonFunction.Scroll);
            // Initialize writes the saved UserConfig buttons back over the ones changed behind the
            // library.
            Pen.Initialize();
            Assert.True(Pen.GetButtonFunction(out PenButtonFunction top, out PenButtonFunction bottom));
            Assert.Equal((PenButtonFunction.Undo, PenButtonFunction.VolumeUp), (top, bottom));

            GalbeTo.ApBtnMode.HPBtnApply((int)PenButtonFunction.TabKey, (int)PenButtonFunction.Scroll);
            StandIn.StandInResume();
            Assert.True(Pen.GetButtonFunction(out top, out bottom));
            Assert.Equal((PenButtonFunction.Undo, PenButtonFunction.VolumeUp), (top, bottom));
        }

        [Fact]
        public void IlitekPenReports_RaiseBatteryChangesAndPenUse_WhileEitherEventIsWatched()
        {
            StandIn.Detect("ilitek");
            UserConfig.IsUserHasUsedPenBefore = false;
            var batteries = new List<(PenBatteryState, int)>();
            int uses = 0;
            EventHandler<TouchBatteryEventArgs> onBattery = (s, e) => batteries.Add((e.State, e.BatteryLevel));
            EventHandler<bool> onUse = (s, used) => uses++;
            Pen.TouchBatteryInfoChanged += onBattery;
            Pen.WatchPenUsage += onUse;

            // 57 raises 60. 58 changes the raw level but still rounds to 60, so it raises no
            // event. The first 101 raises NotCompatible with -1, and the repeated 101 is
            // unchanged. Every report counts as a use, giving 4.
            foreach (int level in new[] { 57, 58, 101, 101 })
            {
                StandIn.StandInPenReport(level);
            }
            Assert.Equal(new[] { (PenBatteryState.BatteryLevelAvaliable, 60), (PenBatteryState.NotCompatible, -1) }, batteries);
            Assert.Equal(4, uses);
            Assert.True(Pen.IsUserHasUsedPenBefore());

            Pen.TouchBatteryInfoChanged -= onBattery;
            // With only WatchPenUsage subscribed, reports keep arriving and still count as uses.
            StandIn.StandInPenReport(30);
            Assert.Equal(5, uses);
            Pen.WatchPenUsage -= onUse;
            // With neither event subscribed, the reports stop, so nothing more is counted.
            StandIn.StandInPenReport(90);
            Assert.Equal(5, uses);
            Assert.Equal(2, batteries.Count);
        }

        [Fact]
        public void FormalizeBatteryLevel_RoundsIntoSixSteps()
        {
            var levels = new[] { 0, 1, 9, 10, 29, 30, 49, 50, 69, 70, 89, 90, 100, 101 };
            // 0 and 101 give -1, and 1 to 9 give 5. From 10, each range of 20, such as 10 to 29 or
            // 50 to 69, gives its rounded step, up to 100 for 90 to 100.
            var steps = new[] { -1, 5, 5, 20, 20, 40, 40, 60, 60, 80, 80, 100, 100, -1 };
            Assert.Equal(steps, Array.ConvertAll(levels, Pen.FormalizeBatteryLevel));
        }
    }
}
