/*
 * Drives one HID pen device through report-based commands. Connect finds the device by vendor and
 * product id, subscribes to its data-received event and opens it for output, sizing a shared
 * command buffer to the output report length. Every command clears that buffer, writes REPORT_ID
 * at byte 0 and the command bytes after it, then sends the whole buffer. OnDataRecieved pushes
 * incoming input reports into m_ReportQueue, and the query commands take a 63-byte reply from it
 * through ReadData with a 1000 ms timeout. Each public call returns false at once while no device
 * is held, which is the state before Connect and after Disconnect.
 */
using System;

namespace GalbeTo
{
    class BrivelorTouch
    {
        /// <summary>
        /// Passed together with BRIVELOR_VID to both the device search and the open call.
        /// </summary>
        private int product_id = 0;
        private int BRIVELOR_VID = 1267;
        /// <summary>
        /// Command buffer size used only when the open call reports failure; Connect still fails in
        /// that case.
        /// </summary>
        private int DEFAULT_BUFFER_LENGTH = 32;//32 bytes

        /// <summary>
        /// Written into byte 0 of every outgoing command, so command payloads start at byte 1.
        /// </summary>
        private byte REPORT_ID = 3;

        /// <summary>
        /// Null means not connected; every public command checks it first and returns false.
        /// </summary>
        private SpecifiedDevice specified_device = null;
        /// <summary>
        /// Reused by every command, so each call overwrites the previous command's bytes; null
        /// until Connect reaches the open step.
        /// </summary>
        private byte[] m_CommandBuffer;
        private Guid m_DevClass;		//HID GUID
        /// <summary>
        /// Set during the device search so that a nested call returns true instead of searching
        /// again.
        /// </summary>
        private bool m_bCheckDevicePresent;

        private bool TPHIDHandle_Ready;
        /// <summary>
        /// Filled by OnDataRecieved on the event's thread and emptied by ReadData.
        /// </summary>
        private BlockingQueue<byte> m_ReportQueue;
        /// <summary>
        /// Input report length read from the device at open; OnDataRecieved derives its queue
        /// arguments from it.
        /// </summary>
        private int m_nReportLength;

        public BrivelorTouch()
        {
            //refresh
            specified_device = null;
            // Win32Usb.HIDGuid calls HidD_GetHidGuid each time it is read.
            m_DevClass = Win32Usb.HIDGuid;
            m_ReportQueue = new BlockingQueue<byte>();
        }

        /// <summary>
        /// Only empties the queue; the device is released by Disconnect, not here.
        /// </summary>
        ~BrivelorTouch()
        {
            if (m_ReportQueue!=null)
            {
                m_ReportQueue.Clear();
            }
        }
        /// <summary>
        /// Returns true only when the device is found and then opened; the search has to come first
        /// because the open step needs specified_device.
        /// </summary>
        public bool Connect()
        {
            if (!xCheckDevicePresent())
            {
                return false;
            }

            if (!xOpenInputHIDDevice())
            {
                // The device found above already reads reports; it is released, since callers
                // drop an instance whose Connect failed.
                Disconnect();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true at once when the guard is set or a device is already held, so repeated
        /// calls do not search again. Otherwise it searches once and, on success, subscribes
        /// OnDataRecieved. After the guard is set, every return path clears it, including the
        /// exception path.
        /// </summary>
        private bool xCheckDevicePresent()
        {
            if (m_bCheckDevicePresent)
            {
                // to avoid recursive call in UsbNotification
                return true;
            }
            m_bCheckDevicePresent = true;
            try
            {
                if (null == specified_device)
                {
                    specified_device = SpecifiedDevice.FindSpecifiedDevice(BRIVELOR_VID, product_id, "");
                    if (null != specified_device)
                    {
                        TPHIDHandle_Ready = true;
                        // Subscribed once per found device; Disconnect nulls the reference, so a
                        // later Connect searches again and subscribes to whatever object that
                        // search returns.
                        specified_device.DataRecieved += new DataRecievedEventHandler(OnDataRecieved);
                    }
                    else
                    {
                        Console.WriteLine("[Warning] No specific device found!");
                        TPHIDHandle_Ready = false;
                        m_bCheckDevicePresent = false;
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                m_bCheckDevicePresent = false;
                return false;
            }
            m_bCheckDevicePresent = false;

            return true;
        }

        /// <summary>
        /// Opens the device found above for output with the same vendor and product id. On success
        /// the command buffer takes the device's output report length, so every send is a full
        /// report: a 65-byte output report gives a 65-byte buffer with 64 bytes of payload room.
        /// Any exception becomes false.
        /// </summary>
        private bool xOpenInputHIDDevice()
        {
            if (null==specified_device)
            {
                return false;
            }

            bool bRet = false;
            try
            {
                // try to find and open the device
                bRet = specified_device.OpenOutputDevice(BRIVELOR_VID, product_id, "");
                if (bRet)
                {
                    m_CommandBuffer = new byte[specified_device.OutputReportLength];
                    m_nReportLength = specified_device.InputReportLength;
                }
                else
                {
                    // Fallback so the buffer is still allocated when the open call reports
                    // failure.
                    m_CommandBuffer = new byte[DEFAULT_BUFFER_LENGTH];
                }

            }
            catch
            {
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Calling it a second time does nothing, because the reference is already null. Clearing
        /// the queue drops replies left over from this connection, so a later ReadData does not
        /// return them.
        /// </summary>
        public void Disconnect()
        {
            // early return
            if (null == specified_device)
            {
                return;
            }

            // report nothing
            specified_device.DisableOuptDevice();
            specified_device = null;
            if (m_ReportQueue != null)
            {
                m_ReportQueue.Clear();
            }
        }

        /// <summary>
        /// bCommand.Length must be at most the buffer length minus one, or Array.Copy throws. With
        /// a 65-byte output report up to 64 command bytes fit, and any unused trailing bytes stay 0
        /// because the buffer is cleared first.
        /// </summary>
        public bool SendCommand(byte[] bCommand)
        {
            //early return;
            if (null == specified_device)
            {
                return false;
            }

            if (null == m_CommandBuffer)
            {
                return false;
            }

            Array.Clear(m_CommandBuffer, 0, m_CommandBuffer.Length);
            m_CommandBuffer[0] = REPORT_ID; //Report ID
            Array.Copy(bCommand, 0, m_CommandBuffer,1 , bCommand.Length);

            return specified_device.SendData(m_CommandBuffer);
        }

        /// <summary>
        /// Asks the queue for DataBuffer.Length bytes within nTimeout and returns the queue's
        /// result unchanged.
        /// </summary>
        public bool ReadData(byte[] DataBuffer, int nTimeout)
        {
            return m_ReportQueue.DequeueAll(nTimeout, DataBuffer, DataBuffer.Length);
        }

        /// <summary>
        /// Runs when the device raises DataRecieved. With an input report length of 65 the two
        /// numeric arguments are 63 and 2, and 63 matches the size of the reply buffers the query
        /// commands read.
        /// </summary>
        private void OnDataRecieved(object sender, DataRecievedEventArgs args)
        {
            m_ReportQueue.EnqueueAll(args.data, m_nReportLength-2, 2);
        }



        /// <summary>
        /// Sets a button's key code without waiting for a reply. Byte 1 is 0, byte 2 is 4, byte 3
        /// is 'T', byte 4 is 0x21 plus nBtnIdx, and bytes 5 and 6 hold the two codes, so nBtnIdx 1
        /// gives 0x22. The cast to byte wraps: 0x21 + 223 gives 0. The buffer needs at least 7
        /// bytes, which the 32-byte fallback provides.
        /// </summary>
        public bool PenSetKeyCode(int nBtnIdx, byte keyCode1, byte keyCode2)
        {
            //early return;
            if (null == specified_device)
            {
                return false;
            }

            if (null == m_CommandBuffer)
            {
                return false;
            }

            Array.Clear(m_CommandBuffer, 0, m_CommandBuffer.Length);
            m_CommandBuffer[0] = REPORT_ID; //Report ID
            m_CommandBuffer[1] = 0;
            m_CommandBuffer[2] = 4;
            m_CommandBuffer[3] = (byte)('T');
            m_CommandBuffer[4] = (byte)(0x21 + nBtnIdx);
            m_CommandBuffer[5] = keyCode1;
            m_CommandBuffer[6] = keyCode2;

            return specified_device.SendData(m_CommandBuffer);
        }

        /// <summary>
        /// Uses the PenSetKeyCode layout, but with 'S' at byte 3 and 0 and 1 at bytes 5 and 6. It
        /// reads 63 reply bytes and accepts them only when byte 0 is 'R' and byte 1 echoes the
        /// button byte; bytes 2 and 3 are then the codes. On any failure the ref arguments keep
        /// their values, and the final result is the send result.
        /// </summary>
        public bool PenGetKeyCode(int nBtnIdx, ref byte keyCode1, ref byte keyCode2)
        {
            bool bRet = false;
            //early return;
            if (null == specified_device)
            {
                return false;
            }

            if (null == m_CommandBuffer)
            {
                return false;
            }

            Array.Clear(m_CommandBuffer, 0, m_CommandBuffer.Length);
            m_CommandBuffer[0] = REPORT_ID; //Report ID
            m_CommandBuffer[1] = 0;
            m_CommandBuffer[2] = 4;
            m_CommandBuffer[3] = (byte)'S';
            m_CommandBuffer[4] = (byte)(0x21 + nBtnIdx);
            m_CommandBuffer[5] = 0;
            m_CommandBuffer[6] = 1;

            bRet = specified_device.SendData(m_CommandBuffer);

            byte[] returnKeyCode = new byte[63];
            if (!ReadData(returnKeyCode, 1000))
            {
                Console.WriteLine("Read Data Fail");
                return false;
            }

            // m_CommandBuffer[4] still holds the button byte sent above, since nothing in this
            // method writes the buffer between the send and this check.
            if (returnKeyCode[0] != 'R' || returnKeyCode[1] != m_CommandBuffer[4])
            {
                //not command response
                return false;
            }

            keyCode1 = returnKeyCode[2];
            keyCode2 = returnKeyCode[3];


            return bRet;
        }

        /// <summary>
        /// Writes ikeyCode as a 16-bit big-endian value: 0x1234 gives 0x12 at byte 5 and 0x34 at
        /// byte 6, and higher bits are dropped. The button byte starts at 0x2D. The follow-up
        /// PenSetKeyCode call overwrites m_CommandBuffer and, for nBtnIdx 1, sends codes 0 and
        /// 0x19. The method returns true only when both sends succeed.
        /// </summary>
        public bool PenSetKeyCodeEx(int nBtnIdx, int ikeyCode)
        {
            bool bRet = false;
            //early return;
            if (null == specified_device)
            {
                return false;
            }

            if (null == m_CommandBuffer)
            {
                return false;
            }

            Array.Clear(m_CommandBuffer, 0, m_CommandBuffer.Length);
            m_CommandBuffer[0] = REPORT_ID; //Report ID
            m_CommandBuffer[1] = 0;
            m_CommandBuffer[2] = 4;
            m_CommandBuffer[3] = (byte)'T';
            m_CommandBuffer[4] = (byte)(0x2D + nBtnIdx);
            m_CommandBuffer[5] = (byte)((ikeyCode >> 8) & 0xFF);
            m_CommandBuffer[6] = (byte)(ikeyCode & 0xFF);

            bRet = specified_device.SendData(m_CommandBuffer);
            if(!bRet)
            {
                return false;
            }
            //for compatible with old command
            bRet = PenSetKeyCode(nBtnIdx, (byte)0, (byte)(0x18 + nBtnIdx));
            if (!bRet)
            {
                return false;
            }

            return bRet;
        }

        /// <summary>
        /// Unlike PenGetKeyCode, a failed read here only logs, and the reply check below then
        /// decides. If the read left the buffer untouched, its byte 0 is 0 rather than 'R', so the
        /// method returns false.
        /// </summary>
        public bool PenGetKeyCodeEx(int nBtnIdx, ref int ikeyCode)
        {
            bool bRet = false;
            //early return;
            if (null == specified_device)
            {
                return false;
            }

            if (null == m_CommandBuffer)
            {
                return false;
            }

            Array.Clear(m_CommandBuffer, 0, m_CommandBuffer.Length);
            m_CommandBuffer[0] = REPORT_ID; //Report ID
            m_CommandBuffer[1] = 0;
            m_CommandBuffer[2] = 4;
            m_CommandBuffer[3] = (byte)'S';
            m_CommandBuffer[4] = (byte)(0x2D + nBtnIdx);
            m_CommandBuffer[5] = 0;
            m_CommandBuffer[6] = 1;

            bRet = specified_device.SendData(m_CommandBuffer);

            byte[] returnKeyCode = new byte[63];
            if (!ReadData(returnKeyCode, 1000))
            {
                Console.WriteLine("Read Data Fail");
            }

            if (returnKeyCode[0] != 'R' || returnKeyCode[1] != m_CommandBuffer[4])
            {
                //not command response
                return false;
            }

            // Shifts bind tighter than |, so the result is 0x110000 plus the two reply bytes read
            // as a big-endian 16-bit value: bytes 0x12 and 0x34 give 0x111234.
            ikeyCode = 0x11 << 16 | (((int)(returnKeyCode[2]) & 0xFF) << 8) | ((int)(returnKeyCode[3]) & 0xFF);


            return bRet;
        }

        /// <summary>
        /// Sends 0x53 at byte 3 (the same byte as 'S' in the key-code queries) and 0x76 at byte 4,
        /// then copies reply byte 2 into batteryVersion and byte 3 into iBatteryLevel. The reply is
        /// not checked for 'R' or an echo, and a failed read only logs, so the values come from the
        /// buffer either way; the result reflects only the send.
        /// </summary>
        public bool PenBatteryLevel(ref int iBatteryLevel, ref int batteryVersion)
        {
            //early return;
            if (null == specified_device)
            {
                return false;
            }

            if (null == m_CommandBuffer)
            {
                return false;
            }

            Array.Clear(m_CommandBuffer, 0, m_CommandBuffer.Length);
            m_CommandBuffer[0] = REPORT_ID; //Report ID
            m_CommandBuffer[1] = 0;
            m_CommandBuffer[2] = 4;
            m_CommandBuffer[3] = (byte)(0x53);
            m_CommandBuffer[4] = (byte)(0x76);
            m_CommandBuffer[5] = 0;
            m_CommandBuffer[6] = 1;

            bool bRet = specified_device.SendData(m_CommandBuffer);

            byte[] returnLevel = new byte[63];
            if (!ReadData(returnLevel, 1000))
            {
                Console.WriteLine("Read Data Fail");
            }

            batteryVersion = returnLevel[2];
            iBatteryLevel = returnLevel[3];

            return bRet;
        }
    }
}
