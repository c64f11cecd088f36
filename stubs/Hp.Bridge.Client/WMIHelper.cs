// Stand-in for the Hp.Bridge.Client WMI SDK and the BIOS WMI service behind it, which this
// machine lacks. It plays the BIOS and the wireless charger: the charger's two bytes for the 0x5A
// read (attach, then charge) come from WMI_STANDIN_PEN in hex, e.g. "02 E4"; unset, the BIOS
// call fails.
using System;
using System.Globalization;
using System.Threading.Tasks;
using Hp.Bridge.Client.SDKs.WMISDK.Enums;
using Newtonsoft.Json.Linq;

namespace Hp.Bridge.Client
{
    /// <summary>
    /// Called with the event's JSON text.
    /// </summary>
    public delegate void RpcProgressCallback(string message);

    public struct RpcClientResult
    {
        public WMIServiceErrors Status;
        public string Message;
    }
}

namespace Hp.Bridge.Client.SDKs.WMISDK.Enums
{
    public enum WMIServiceErrors
    {
        Success,
        InternalError
    }
}

namespace Hp.Bridge.Client.SDKs.WMISDK
{
    public static class WMIHelper
    {
        private const string PenVariable = "WMI_STANDIN_PEN";
        private static readonly object Sync = new object();
        private static TaskCompletionSource<RpcClientResult> registration;

        public static Task<JObject> ExecuteBiosWmiCommandAsync(int command, int commandType, int inputDataSize, byte[] inputData, int returnDataSize)
        {
            return Task.Run(() =>
            {
                byte[] pen = ReadPen(Environment.GetEnvironmentVariable(PenVariable));
                if (command != 1 || commandType != 0x5A || pen == null)
                {
                    return new JObject { ["returnCode"] = 1 };
                }
                byte[] returnData = new byte[returnDataSize];
                Array.Copy(pen, returnData, Math.Min(pen.Length, returnDataSize));
                return new JObject { ["returnCode"] = 0, ["returnData"] = returnData };
            });
        }

        /// <summary>
        /// Calls back with event 34 on each change of the charger, until unregistered; the task
        /// ends then.
        /// </summary>
        public static Task<RpcClientResult> RegisterBiosWmiEventNotificationAsync(RpcProgressCallback callback, int index)
        {
            var done = new TaskCompletionSource<RpcClientResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (Sync)
            {
                Unregister();
                registration = done;
            }
            Task.Run(async () =>
            {
                string last = Environment.GetEnvironmentVariable(PenVariable);
                while (!done.Task.IsCompleted)
                {
                    await Task.Delay(100);
                    string now = Environment.GetEnvironmentVariable(PenVariable);
                    byte[] pen = ReadPen(now);
                    if (now != last && pen != null && !done.Task.IsCompleted)
                    {
                        callback($"{{\"eventId\":34,\"eventData\":{0x02 | pen[0] << 8 | pen[1] << 16}}}");
                    }
                    last = now;
                }
            });
            return done.Task;
        }

        public static Task<RpcClientResult> UnregisterBiosWmiEventNotificationAsync(int index)
        {
            lock (Sync)
            {
                Unregister();
            }
            return Task.FromResult(new RpcClientResult { Status = WMIServiceErrors.Success, Message = "Unregistered" });
        }

        public static void CloseWMIConnection()
        {
            UnregisterBiosWmiEventNotificationAsync(0);
        }

        private static void Unregister()
        {
            registration?.TrySetResult(new RpcClientResult { Status = WMIServiceErrors.Success, Message = "Unregistered" });
            registration = null;
        }

        private static byte[] ReadPen(string value)
        {
            string[] parts = (value ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            byte[] pen = new byte[2];
            if (parts.Length != 2 || !byte.TryParse(parts[0], NumberStyles.HexNumber, null, out pen[0]) || !byte.TryParse(parts[1], NumberStyles.HexNumber, null, out pen[1]))
            {
                return null;
            }
            return pen;
        }
    }
}
