using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace GalbeTo
{
    /// <summary>
    /// One HID interface of the touch controller: input reports are read on a background thread
    /// and raised through DataRecieved, output reports are written through SendData.
    /// </summary>
    public class SpecifiedDevice : Win32Usb
    {
        public event DataRecievedEventHandler DataRecieved;

        public int InputReportLength { get; private set; }
        public int OutputReportLength { get; private set; }

        private string m_strPath;
        private IntPtr m_hInput = InvalidHandleValue;
        private IntPtr m_hOutput = InvalidHandleValue;
        private Thread m_ReadThread;
        private volatile bool m_bStop;

        private SpecifiedDevice(string strPath)
        {
            m_strPath = strPath;
        }

        /// <summary>
        /// Takes the first present HID interface whose ids match (product id 0 matches any) and
        /// whose path contains part; null when there is none.
        /// </summary>
        public static SpecifiedDevice FindSpecifiedDevice(int vendor_id, int product_id, string part)
        {
            Guid gHid = HIDGuid;
            IntPtr hInfoSet = SetupDiGetClassDevs(ref gHid, null, IntPtr.Zero, DIGCF_DEVICEINTERFACE | DIGCF_PRESENT);
            if (hInfoSet == InvalidHandleValue)
            {
                return null;
            }
            try
            {
                DeviceInterfaceData oInterface = new DeviceInterfaceData();
                oInterface.Size = Marshal.SizeOf(oInterface);
                for (UInt32 nIndex = 0; SetupDiEnumDeviceInterfaces(hInfoSet, 0, ref gHid, nIndex, ref oInterface); nIndex++)
                {
                    UInt32 nRequiredSize = 0;
                    DeviceInterfaceDetailData oDetail = new DeviceInterfaceDetailData();
                    // The native fixed header: the size field and one character, padded on 64-bit.
                    oDetail.Size = IntPtr.Size == 8 ? 8 : 5;
                    if (!SetupDiGetDeviceInterfaceDetail(hInfoSet, ref oInterface, ref oDetail, (UInt32)Marshal.SizeOf(oDetail), ref nRequiredSize, IntPtr.Zero)
                        || !oDetail.DevicePath.Contains(part))
                    {
                        continue;
                    }

                    SpecifiedDevice oDevice = new SpecifiedDevice(oDetail.DevicePath);
                    oDevice.m_hInput = oDevice.OpenDevice(GENERIC_READ | GENERIC_WRITE, vendor_id, product_id);
                    if (oDevice.m_hInput != InvalidHandleValue)
                    {
                        oDevice.m_ReadThread = new Thread(oDevice.ReadReports) { IsBackground = true };
                        oDevice.m_ReadThread.Start();
                        return oDevice;
                    }
                }
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(hInfoSet);
            }
            return null;
        }

        public bool OpenOutputDevice(int vendor_id, int product_id, string part)
        {
            if (!m_strPath.Contains(part))
            {
                return false;
            }
            if (m_hOutput == InvalidHandleValue)
            {
                m_hOutput = OpenDevice(GENERIC_WRITE, vendor_id, product_id);
            }
            return m_hOutput != InvalidHandleValue;
        }

        public bool SendData(byte[] data)
        {
            UInt32 nWritten;
            return m_hOutput != InvalidHandleValue && WriteFile(m_hOutput, data, (UInt32)data.Length, out nWritten, IntPtr.Zero);
        }

        /// <summary>
        /// Ends the reading, cancelling a pending read until the thread is gone, so that no
        /// DataRecieved is raised after it returns; then closes both handles.
        /// </summary>
        public void DisableOuptDevice()
        {
            m_bStop = true;
            if (m_ReadThread != null)
            {
                do
                {
                    CancelIoEx(m_hInput, IntPtr.Zero);
                } while (!m_ReadThread.Join(10));
                m_ReadThread = null;
            }
            foreach (IntPtr hDevice in new[] { m_hInput, m_hOutput })
            {
                if (hDevice != InvalidHandleValue)
                {
                    CloseHandle(hDevice);
                }
            }
            m_hInput = m_hOutput = InvalidHandleValue;
        }

        /// <summary>
        /// Opens the device and keeps the handle only when its ids match; the report lengths are
        /// read from its capabilities.
        /// </summary>
        private IntPtr OpenDevice(UInt32 nAccess, int vendor_id, int product_id)
        {
            IntPtr hDevice = CreateFile(m_strPath, nAccess, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (hDevice == InvalidHandleValue)
            {
                return hDevice;
            }
            // The handle is closed with CloseHandle below, not by the wrapper.
            using (SafeFileHandle oHandle = new SafeFileHandle(hDevice, false))
            {
                HIDD_ATTRIBUTES oAttributes = new HIDD_ATTRIBUTES();
                oAttributes.Size = Marshal.SizeOf(oAttributes);
                IntPtr lpData;
                if (HidD_GetAttributes(oHandle, ref oAttributes) && (ushort)oAttributes.VendorID == vendor_id
                    && (product_id == 0 || (ushort)oAttributes.ProductID == product_id)
                    && HidD_GetPreparsedData(oHandle, out lpData))
                {
                    HidCaps oCaps;
                    HidP_GetCaps(lpData, out oCaps);
                    HidD_FreePreparsedData(lpData);
                    InputReportLength = oCaps.InputReportByteLength;
                    OutputReportLength = oCaps.OutputReportByteLength;
                    return hDevice;
                }
            }
            CloseHandle(hDevice);
            return InvalidHandleValue;
        }

        private void ReadReports()
        {
            byte[] arrReport = new byte[InputReportLength];
            UInt32 nRead;
            while (!m_bStop && ReadFile(m_hInput, arrReport, (UInt32)arrReport.Length, out nRead, IntPtr.Zero))
            {
                if (!m_bStop && nRead > 0)
                {
                    byte[] arrData = new byte[nRead];
                    Array.Copy(arrReport, arrData, (int)nRead);
                    DataRecieved?.Invoke(this, new DataRecievedEventArgs(arrData));
                }
            }
        }
    }
}
