/*
 * Passes Raw Input HID reports that reach one window on to HIDHandler subscribers. Construct it
 * with the window's handle, call RegisterHIDDevice to store the vendor, product and path filter
 * and register the window, then hand every message of that window to ProcessInputCommand. For
 * WM_INPUT it copies the raw block, checks the sending device against the stored filter, and
 * raises one event per report in the block.
 */
using System;
using System.Runtime.InteropServices;

namespace GalbeTo
{
    /// <summary>
    /// Reads HID reports through Windows' Raw Input: a window registers for a usage page, and each
    /// WM_INPUT it is handed raises HIDHandler once per report of a matching device.
    /// </summary>
    public class InputDevice
    {
        private const int WM_INPUT = 0x00FF;
        private const uint RID_INPUT = 0x10000003;
        private const uint RIM_TYPEHID = 2;
        private const uint RIDI_DEVICENAME = 0x20000007;
        private const uint RIDI_DEVICEINFO = 0x2000000B;
        /// <summary>
        /// Every usage of the page, delivered even while the window has no focus.
        /// </summary>
        private const uint RIDEV_PAGEONLY = 0x00000020;
        private const uint RIDEV_INPUTSINK = 0x00000100;

        public class HIDDeviceEventArgs : EventArgs
        {
            /// <summary>
            /// One report as it arrived, with the report id as its first byte; its length is the
            /// report size the device gave.
            /// </summary>
            public byte[] m_Buffer;

            public HIDDeviceEventArgs(byte[] buffer) { m_Buffer = buffer; }
        }

        /// <summary>
        /// Raised on the thread that calls ProcessInputCommand, before that call returns.
        /// </summary>
        public event EventHandler<HIDDeviceEventArgs> HIDHandler;

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTDEVICE
        {
            public ushort usUsagePage;
            public ushort usUsage;
            public uint dwFlags;
            public IntPtr hwndTarget;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTHEADER
        {
            public uint dwType;
            public uint dwSize;
            public IntPtr hDevice;
            /// <summary>
            /// Because this field is an IntPtr, the header is 16 bytes in a 32-bit process and 24
            /// in a 64-bit one; the HID data is read from that offset.
            /// </summary>
            public IntPtr wParam;
        }

        /// <summary>
        /// The HID member of RID_DEVICE_INFO; the union's largest member makes it 32 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 32)]
        private struct RID_DEVICE_INFO_HID
        {
            public uint cbSize;
            public uint dwType;
            public uint dwVendorId;
            public uint dwProductId;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] pRawInputDevices, uint uiNumDevices, uint cbSize);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetRawInputData(IntPtr hRawInput, uint uiCommand, IntPtr pData, ref uint pcbSize, uint cbSizeHeader);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetRawInputDeviceInfo(IntPtr hDevice, uint uiCommand, ref RID_DEVICE_INFO_HID pData, ref uint pcbSize);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint GetRawInputDeviceInfo(IntPtr hDevice, uint uiCommand, System.Text.StringBuilder pData, ref uint pcbSize);

        private readonly IntPtr m_hWnd;
        /// <summary>
        /// These stay zero until RegisterHIDDevice runs, so before that only a device reporting
        /// vendor id 0 would match.
        /// </summary>
        private int m_nVendorId;
        private int m_nProductId;
        private string m_strPart = "";

        public InputDevice(IntPtr hwnd)
        {
            m_hWnd = hwnd;
        }

        public bool RegisterHIDDevice(int vendor_id, int product_id, string part, int usagePage)
        {
            m_nVendorId = vendor_id;
            m_nProductId = product_id;
            m_strPart = part;

            RAWINPUTDEVICE[] arrDevices = new RAWINPUTDEVICE[1];
            arrDevices[0].usUsagePage = (ushort)usagePage;
            arrDevices[0].usUsage = 0;
            arrDevices[0].dwFlags = RIDEV_PAGEONLY | RIDEV_INPUTSINK;
            // RIDEV_INPUTSINK needs a target window, so the handle given to the constructor must
            // be a real window.
            arrDevices[0].hwndTarget = m_hWnd;
            return RegisterRawInputDevices(arrDevices, 1, (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE)));
        }

        public void ProcessInputCommand(int msg, IntPtr wParam, IntPtr lParam)
        {
            if (msg != WM_INPUT)
            {
                return;
            }

            uint nHeaderSize = (uint)Marshal.SizeOf(typeof(RAWINPUTHEADER));
            uint nSize = 0;
            // With no buffer, this call only writes the needed size into nSize.
            GetRawInputData(lParam, RID_INPUT, IntPtr.Zero, ref nSize, nHeaderSize);
            IntPtr pData = Marshal.AllocHGlobal((int)nSize);
            try
            {
                // The return is the byte count copied, or (uint)-1 on error; any mismatch drops
                // the message, and the finally block still frees the buffer.
                if (GetRawInputData(lParam, RID_INPUT, pData, ref nSize, nHeaderSize) != nSize)
                {
                    return;
                }
                RAWINPUTHEADER oHeader = (RAWINPUTHEADER)Marshal.PtrToStructure(pData, typeof(RAWINPUTHEADER));
                // Keyboard and mouse input, and HID devices outside the filter, raise nothing.
                if (oHeader.dwType != RIM_TYPEHID || !IsMatchingDevice(oHeader.hDevice))
                {
                    return;
                }

                // RAWHID follows the header: the size of one report, the report count, then the
                // reports, each starting with its report id.
                int nReportSize = Marshal.ReadInt32(pData, (int)nHeaderSize);
                // For example, in a 64-bit process the 24-byte header puts the report size at
                // offset 24 and the count at 28, so two 64-byte reports start at 32 and 96.
                int nCount = Marshal.ReadInt32(pData, (int)nHeaderSize + 4);
                for (int i = 0; i < nCount; i++)
                {
                    byte[] arrReport = new byte[nReportSize];
                    Marshal.Copy(IntPtr.Add(pData, (int)nHeaderSize + 8 + i * nReportSize), arrReport, 0, nReportSize);
                    HIDHandler?.Invoke(this, new HIDDeviceEventArgs(arrReport));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(pData);
            }
        }

        /// <summary>
        /// Product id 0 and an empty part match any device of the vendor.
        /// </summary>
        private bool IsMatchingDevice(IntPtr hDevice)
        {
            RID_DEVICE_INFO_HID oInfo = new RID_DEVICE_INFO_HID();
            uint nSize = (uint)Marshal.SizeOf(oInfo);
            oInfo.cbSize = nSize;
            // Fails on a query error, a non-HID device, another vendor, or another product unless
            // the stored product id is 0.
            if (GetRawInputDeviceInfo(hDevice, RIDI_DEVICEINFO, ref oInfo, ref nSize) == unchecked((uint)-1)
                || oInfo.dwType != RIM_TYPEHID || oInfo.dwVendorId != m_nVendorId
                || (m_nProductId != 0 && oInfo.dwProductId != m_nProductId))
            {
                return false;
            }
            if (string.IsNullOrEmpty(m_strPart))
            {
                return true;
            }

            uint nChars = 0;
            // The first call, with no buffer, sets nChars to the name's length in characters; the
            // second call fills oName.
            GetRawInputDeviceInfo(hDevice, RIDI_DEVICENAME, null, ref nChars);
            System.Text.StringBuilder oName = new System.Text.StringBuilder((int)nChars);
            GetRawInputDeviceInfo(hDevice, RIDI_DEVICENAME, oName, ref nChars);
            // Contains is ordinal and case-sensitive, so part must match the case used in the
            // device path.
            return oName.ToString().Contains(m_strPart);
        }
    }
}
