/*
 * Calls each ConsumerPenControlHelper entry point once, in order, and prints what it returns: the
 * support check, Initialize, an optional button setting, then the buttons, both battery readings
 * and the two pen flags. Exit code 1 means the arguments were rejected and nothing was called.
 * Otherwise it is 0, whatever the calls returned.
 */
using System;
using ConsumerPenControlRoot;
using Pen = ConsumerPenControlRoot.ConsumerPenControlHelper;

/// <summary>
/// Calls the library in the order a host app does; two PenButtonFunction names (top, then
/// bottom) set the buttons first.
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        // Enum.IsDefined matches names exactly and case-sensitively, so "Undo" passes, while
        // "undo", a number or a single argument prints the usage.
        if (args.Length != 0 && (args.Length != 2 || !Enum.IsDefined(typeof(PenButtonFunction), args[0]) || !Enum.IsDefined(typeof(PenButtonFunction), args[1])))
        {
            Console.WriteLine("usage: ConsumerPenControlExample [TOP BOTTOM]   (names of PenButtonFunction: " + string.Join(", ", Enum.GetNames(typeof(PenButtonFunction))) + ")");
            return 1;
        }

        bool supported = Pen.CheckSupport(out bool button, out bool touchBattery, out bool chargerBattery);
        Console.WriteLine($"CheckSupport: {supported} (buttons {button}, touch battery {touchBattery}, charger battery {chargerBattery})");
        Pen.Initialize();
        Console.WriteLine("Initialize: done");
        if (args.Length == 2)
        {
            // Enum.Parse cannot throw here, since both names passed the check above.
            bool set = Pen.SetButtonFunction((PenButtonFunction)Enum.Parse(typeof(PenButtonFunction), args[0]), (PenButtonFunction)Enum.Parse(typeof(PenButtonFunction), args[1]));
            Console.WriteLine($"SetButtonFunction({args[0]}, {args[1]}): {set}");
        }
        bool got = Pen.GetButtonFunction(out PenButtonFunction top, out PenButtonFunction bottom);
        Console.WriteLine($"GetButtonFunction: {got} (top {top}, bottom {bottom})");
        got = Pen.GetBatteryInfoFromTouch(out PenBatteryState state, out int level);
        Console.WriteLine($"GetBatteryInfoFromTouch: {got} ({state}, {level})");
        // level is reused, so the touch reading's value is overwritten here.
        got = Pen.GetBatteryInfoFromWirelessCharger(out bool attached, out bool charging, out level);
        Console.WriteLine($"GetBatteryInfoFromWirelessCharger: {got} (attached {attached}, charging {charging}, {level})");
        Console.WriteLine($"IsNeedNotCompatiblePenNotification: {Pen.IsNeedNotCompatiblePenNotification()}");
        Console.WriteLine($"IsUserHasUsedPenBefore: {Pen.IsUserHasUsedPenBefore()}");
        return 0;
    }
}
