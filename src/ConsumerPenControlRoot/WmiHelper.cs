/*
 * Tracks a pen's attach, charging and battery state as reported by a wireless charger over BIOS
 * WMI, and raises ConsumerPenControlHelper._WirelessChargerBatteryInfoChanged when that state
 * changes. Two paths feed it: HPWmiEventListener delivers WMI event notifications to
 * WmiEventCallback, and a BackgroundWorker queries the charger through ExecuteWmiCommand and then
 * sleeps a minute before the next query. Both paths decode the same two bytes with
 * TranslateEdnaWmiCmdRead0x5APen. Both compare the result against the shared last-state fields
 * under one lock. Session switch notifications gate the event path, and PollingEdnaPenBatteryEnd
 * cancels the worker that PollingEdnaPenBatteryStart created.
 */
using ConsumerPenControlRoot.Properties;
using Hp.Bridge.Client;
using Hp.Bridge.Client.SDKs.WMISDK;
using Hp.Bridge.Client.SDKs.WMISDK.Enums;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ConsumerPenControlRoot
{
    internal static class WmiHelper
    {
        /// <summary>
        /// Null until PollingEdnaPenBatteryStart runs, and replaced by a new worker on each call to
        /// it.
        /// </summary>
        internal static BackgroundWorker PollingEdnaPenBatteryWorker;
        private static HPWmiEventListener wmiListener = new HPWmiEventListener();
        /// <summary>
        /// Starts true so that events are handled before any session switch has been seen; it is
        /// written by the session-switch handler and read by the WMI callback.
        /// </summary>
        private static bool isLogon = true;
        private static bool lastIsAttach = false;
        private static bool lastIsCharging = false;
        /// <summary>
        /// With both flags false, -1 forms the starting "nothing reported" state; any reading that
        /// differs from it raises the change event.
        /// </summary>
        private static int lastBatteryLevel = -1;
        /// <summary>
        /// Held by the event tasks and the poller while they compare and update the last state.
        /// </summary>
        private static readonly object lastStateLock = new object();

        public static void Initialize()
        {
            SystemEvents.SessionSwitch += new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
            wmiListener.Callback = WmiEventCallback;

            // Because StartAsync is async void, this thread ends at the first await that does not
            // complete at once, and the retry loop carries on in continuations.
            Thread wmiThread = new Thread(wmiListener.StartAsync);
            wmiThread.Start();
        }

        public static void Dispose()
        {
            // Not awaited: it sets the listener's stop signal and starts unregistering, then
            // returns.
            wmiListener.StopAsync();
            // Removing a freshly built delegate works because delegates compare equal by target
            // and method.
            SystemEvents.SessionSwitch -= new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
        }

        private static void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            // Unlock, console connect and logon mark the session as active; any other reason, such
            // as lock or logoff, turns event handling off.
            switch (e.Reason)
            {
                case SessionSwitchReason.SessionUnlock:
                case SessionSwitchReason.ConsoleConnect:
                case SessionSwitchReason.SessionLogon:
                    isLogon = true;
                    break;
                default:
                    isLogon = false;
                    break;
            }
        }
	#region -- WMI event --
	private static void WmiEventCallback(string receivedEventString)
	{
		// Events that arrive while the session is inactive are dropped, not queued, so the last
		// state is not updated by them.
		if(!isLogon)
			return;
		if (string.IsNullOrEmpty(receivedEventString))
		{
			LogHelper.WriteLog(LogType.WARN, "Empty WMI event");
			return;
		}

	// Decoding runs on a pool task so the callback returns at once; tasks from events that arrive
	// close together may run in any order.
	System.Threading.Tasks.Task.Run(() =>
		{
			try
			{
				Console.WriteLine($"WMI ReceiveEvent: '{receivedEventString}'");
				// Invalid JSON makes Parse throw; the catch below logs it.
				JObject jobj = JObject.Parse(receivedEventString);
				if (jobj == null){
					LogHelper.WriteLog(LogType.WARN, "Failed to parse '" + receivedEventString + "'");
					return;
				}

				// A missing key or a non-integer value throws, and the catch below logs it.
				int eventID = jobj["eventId"].ToObject<int>();
				int eventData = jobj["eventData"].ToObject<int>();

				LogHelper.WriteLog(LogType.INFO, $"eventId {eventID} with eventData {eventData}");

				switch (eventID)
				{
					// Example on a little-endian machine: eventData 13959682 (0x00D50202) gives
					// bytes [0x02, 0x02, 0xD5, 0x00], so the pen is attached, charging, at level
					// 85.
					case 34:
						byte[] bytes = BitConverter.GetBytes(eventData);
						// Only payloads whose low byte is 0x02 are decoded; this matches the 0x02
						// that the poll writes into its first input byte.
						if (bytes[0] != 0x02)
						{
							return;
						}

						if (TranslateEdnaWmiCmdRead0x5APen(bytes[1], bytes[2], out bool isPenAttach, out bool isPenCharging, out int batteryLevel))
						{
							// Normalized before the comparison so that the event path and the
							// poller compare values on the same scale.
							batteryLevel = ConsumerPenControlHelper.FormalizeBatteryLevel(batteryLevel);
							// Raises the event only on change. The poller shares these fields and
							// does the same test under the same lock, so both paths together report
							// each state once.
							lock (lastStateLock)
							if (lastIsAttach != isPenAttach || lastIsCharging != isPenCharging || lastBatteryLevel != batteryLevel)
							{
								// Handlers run while the lock is held, so a handler that waits on
								// the poller or on another event task can block both paths.
								ConsumerPenControlHelper._WirelessChargerBatteryInfoChanged?.Invoke(null, new WirelessChargerBatteryEventArgs() { IsAttached = isPenAttach, IsCharging = isPenCharging, BatteryLevel = batteryLevel });
								lastIsAttach = isPenAttach;
								lastIsCharging = isPenCharging;
								lastBatteryLevel = batteryLevel;
							}
						}
						break;

					default:
						break;
				}
			}
			catch (Exception ex)
			{
				LogHelper.WriteLog(LogType.ERROR, "WmiEventCallback ex: " + ex);
			}
		});
	}
	#endregion

	#region -- Private APIs --
	/// <summary>
	/// Decodes a charger reply: the pen counts as attached only when the first byte is exactly
	/// 0x02, and the second byte packs the charging flag into its high bit and a 0–127 level into
	/// its low seven bits. For 0xD5, the flag is set and the level is 0x55, which is 85.
	/// </summary>
	internal static bool TranslateEdnaWmiCmdRead0x5APen(byte byteAttach, byte byteBatteryCharge, out bool isPenAttach, out bool isPenCharging, out int batteryLevel)
	{
		bool bRetVal;
		
		isPenAttach = isPenCharging = false;
		batteryLevel = -1;

		try
		{
		isPenAttach = byteAttach == 0x02;

			// high bit
			isPenCharging = (byteBatteryCharge & 0x80) == 0x80;

			// lower 7 bits
			batteryLevel = byteBatteryCharge & 0x7F;

			bRetVal = true;
		}
		catch
		{
			bRetVal = false;
		}

		return bRetVal;
	}

	/// <summary>
	/// Blocks the caller until the async BIOS call finishes. It returns a JObject that holds
	/// "returnBytes" only when returnCode is 0 and returnDataSize is nonzero, and an empty object
	/// on any other result or on an exception.
	/// </summary>
	internal static JObject ExecuteWmiCommand(int command, int commandType, int inputDataSize, byte[] inputData, int returnDataSize)
	{
		JObject retobj = new JObject();
		try
		{
			var task = Task.Run(async () =>
			{
				return await WMIHelper.ExecuteBiosWmiCommandAsync(command, commandType, inputDataSize, inputData, returnDataSize);
			});

			// A fault inside the task surfaces here as an AggregateException, which the catch
			// below logs.
			task.Wait();

			int returnCode = task.Result["returnCode"].ToObject<int>();
			string returnBytesString = string.Empty;
			if (returnCode == 0 && returnDataSize != 0)
			{
				byte[] returnBytes = task.Result["returnData"].ToObject<byte[]>();
				retobj.Add("returnBytes", returnBytes);
				if (returnBytes != null)
				{
					for (int i = 0; i < returnBytes.Length; i++)
					{
						returnBytesString += "0x" + string.Format("{0:X2}", returnBytes[i]) + " ";
					}
				}
			}
			string inputBytesString = string.Empty;
			if (inputData != null)
			{
				for (int i = 0; i < inputData.Length; i++)
				{
					inputBytesString += string.Format("{0} ", inputData[i]);
				}
			}
		}
		catch (Exception e)
		{
			LogHelper.WriteLog(LogType.ERROR, "ExecuteWmiCommand throw exception:" + e);
		}
		return retobj;
	}

	internal static void PollingEdnaPenBatteryStart()
	{
		// Resetting the last state means the first successful poll after a start always raises the
		// event.
		lastIsAttach = false;
		lastIsCharging = false;
		lastBatteryLevel = -1;
		PollingEdnaPenBatteryWorker = new BackgroundWorker();
		PollingEdnaPenBatteryWorker.WorkerSupportsCancellation = true;
		PollingEdnaPenBatteryWorker.DoWork += new DoWorkEventHandler(PollingEdnaPenBatteryWorker_DoWork);
		PollingEdnaPenBatteryWorker.RunWorkerAsync();
	}

	internal static void PollingEdnaPenBatteryEnd()
	{
		// CancelAsync only sets a flag; the loop sees it on its next pass, which can be up to a
		// minute later.
		PollingEdnaPenBatteryWorker.CancelAsync();
	}

	internal static bool GetPenStateFromCharger(out bool isPenAttach, out bool isPenCharging, out int batteryLevel)
	{
		isPenAttach = false;
		isPenCharging = false;
		batteryLevel = -1;

		// The same 128 bytes are used as both the input size and the expected return size.
		byte[] inputData = new byte[128];

		// low byte is reserved by eDNA v2.0
		inputData[0] = 0x02;

		var task = ExecuteWmiCommand(1, 90, inputData.Length, inputData, 128);
		// The indexer yields null for a missing key, which covers a nonzero return code and an
		// exception in ExecuteWmiCommand.
		if (task != null && task["returnBytes"] != null)
		{
			byte[] returnBytes = task["returnBytes"].ToObject<byte[]>();

			if (TranslateEdnaWmiCmdRead0x5APen(returnBytes[0], returnBytes[1], out isPenAttach, out isPenCharging, out batteryLevel))
			{
				return true;
			}
			// After this error the method falls through, so the generic error below is logged as
			// well.
			LogHelper.WriteLog(LogType.ERROR, $"Failed to translate wireless charger WMI: ({returnBytes[0]}, {returnBytes[1]})");
		}
		LogHelper.WriteLog(LogType.ERROR, $"Failed to get return bytes from wireless charger");
		return false;
	}

	private static void PollingEdnaPenBatteryWorker_DoWork(object sender, DoWorkEventArgs e)
	{
		BackgroundWorker worker = sender as BackgroundWorker;
		while (true)
		{
			// Checks both the event args and the worker flag, so cancellation set from either side
			// ends the loop.
			if (e.Cancel || (worker != null && worker.CancellationPending))
			{
				e.Cancel = true;
				break;
			}

			if (GetPenStateFromCharger(out bool isPenAttach, out bool isPenCharging, out int batteryLevel))
			{
				batteryLevel = ConsumerPenControlHelper.FormalizeBatteryLevel(batteryLevel);
				lock (lastStateLock)
				if (lastIsAttach != isPenAttach || lastIsCharging != isPenCharging || lastBatteryLevel != batteryLevel)
				{
					ConsumerPenControlHelper._WirelessChargerBatteryInfoChanged?.Invoke(null, new WirelessChargerBatteryEventArgs() { IsAttached = isPenAttach, IsCharging = isPenCharging, BatteryLevel = batteryLevel });
					lastIsAttach = isPenAttach;
					lastIsCharging = isPenCharging;
					lastBatteryLevel = batteryLevel;
				}
			}
			// Cancellation is checked only between sleeps.
			Thread.Sleep(60000);
		}
	}
	#endregion
}

/// <summary>
/// Keeps a BIOS WMI event registration alive and passes each notification to Callback.
/// </summary>
internal sealed class HPWmiEventListener
{
    private ManualResetEvent manualResetEvent = new ManualResetEvent(false);

    public RpcProgressCallback Callback { get; set;  }

    /// <summary>
    /// Loops until StopAsync signals: it unregisters any old registration, then registers Callback.
    /// When registration returns, the connection counts as lost, so it closes the connection and
    /// waits 10 seconds before trying again. With Callback unset it only waits.
    /// </summary>
    public async void StartAsync()
    {
        // Set to a failure status so the value is defined before the first call replaces it.
        RpcClientResult result = default(RpcClientResult);
        result.Status = WMIServiceErrors.InternalError;
        do
        {
            if (Callback != null)
            {
                try
                {
                    Console.WriteLine("Try to register event notification");
                    result = await WMIHelper.UnregisterBiosWmiEventNotificationAsync(0);
                    Console.WriteLine($"WMIHelper.UnregisterBiosWmiEventNotificationAsync() returned (Status:'{result.Status}',Message:'{result.Message}',{result.ToString()}) ");
                    result = await WMIHelper.RegisterBiosWmiEventNotificationAsync(Callback, 0);
                    Console.WriteLine($"WMIHelper.RegisterBiosWmiEventNotificationAsync() returned (Status:'{result.Status}',Message:'{result.Message}',{result.ToString()}) ");

                    LogHelper.WriteLog(LogType.WARN, "Lost WMI event connection, close and retry");
                    WMIHelper.CloseWMIConnection();
                }
                catch (Exception ex)
                {
                    LogHelper.WriteLog(LogType.ERROR, "WMIHelper exception: " + ex.ToString());
                }
            }
        } while (!manualResetEvent.WaitOne(10000));
    }

    public async void StopAsync()
    {
        // The event is set first so that the retry loop exits after its current pass instead of
        // registering again.
        manualResetEvent.Set();
        RpcClientResult result = default(RpcClientResult);
        result.Status = WMIServiceErrors.InternalError;
        result = await WMIHelper.UnregisterBiosWmiEventNotificationAsync(0);
        Console.WriteLine($"WMIHelper.UnregisterBiosWmiEventNotificationAsync() returned (Status:'{result.Status}',Message:'{result.Message}',{result.ToString()}) ");
    }
}
}
