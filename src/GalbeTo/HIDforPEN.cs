/*
 * Talks to a pen-capable touch device through BrivelorTouch to read the pen's battery level and to
 * read or write the functions of pen buttons 1 and 2. It also defines a semaphore-backed blocking
 * queue, event-argument types that carry byte arrays, and an exception type. ApBtnMode keeps one
 * static BrivelorTouch in m_BrivelorTpInst. Each Cmd method creates and connects it when it is
 * null, issues one command, then disconnects and clears it. ApplySetting writes entries from one
 * of two function tables to the buttons, and BtnFuncIdxGet reads the buttons back and maps what it
 * finds to table indexes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using System.Diagnostics;

namespace GalbeTo
{
    internal static class ApBtnMode
    {
        internal const int BRIVELOR_VID = 0x04F3;
        public static int m_iValidInterval = 6000;
        public static System.Timers.Timer timersTimer = new System.Timers.Timer();
        /// <summary>
        /// PenFuncGetIdx and BtnFuncIdxGet never write this static field, because their parameters
        /// share its name and hide it.
        /// </summary>
        public static Int32 iListType = 0;

        public static Int32 iBtn1BtnFuncIdx = 0;
        public static Int32 iBtn2BtnFuncIdx = 0;

        public static List<ButtonFunction> CurBtnList = null;

        /// <summary>
        /// Shared by every Cmd method; null means no connection is open, and a non-null value left
        /// here by a failed key-code command is reused by the next call.
        /// </summary>
        static BrivelorTouch m_BrivelorTpInst = null;
        /// <summary>
        /// Closes any connection still held, then opens a fresh one only as a probe and closes it
        /// again, so the field is null on every return; true means Connect succeeded.
        /// </summary>
        public static bool IsDevConnected()
        {
            if (m_BrivelorTpInst != null)
            {
                m_BrivelorTpInst.Disconnect();
                m_BrivelorTpInst = null;
            }

            m_BrivelorTpInst = new BrivelorTouch();
            if (!m_BrivelorTpInst.Connect())
            {
                System.Console.WriteLine("Connect Device Fail!");
                m_BrivelorTpInst = null;
                return false;
            }
            m_BrivelorTpInst.Disconnect();
            m_BrivelorTpInst = null;

            return true;
        }

        /// <summary>
        /// Sets iBatteryLevel to -1 before anything else, so it stays -1 when the connection fails.
        /// Unlike the key-code commands, this one disconnects whatever the command's result.
        /// Success requires both a true return and iStatus equal to 1, and a level written by the
        /// device is still left in iBatteryLevel when the status check fails.
        /// </summary>
        public static bool CmdExeBatteryLvlGet(out Int32 iBatteryLevel)
        {
            iBatteryLevel = -1;

            if (m_BrivelorTpInst == null)
            {
                m_BrivelorTpInst = new BrivelorTouch();
                if (!m_BrivelorTpInst.Connect())
                {
                    System.Console.WriteLine("Connect Device Fail!");
                    m_BrivelorTpInst = null;
                    return false;
                }
            }

            int iStatus = 0;
            bool retVal = m_BrivelorTpInst.PenBatteryLevel(ref iBatteryLevel, ref iStatus);

            m_BrivelorTpInst.Disconnect();
            m_BrivelorTpInst = null;

            if ((retVal == true) && (iStatus == 1)) return true;
            else return false;
        }
        /// <summary>
        /// Sends two bytes for one button; in this class iBtnIdx is 1 or 2, and the first byte is
        /// always 0x00 from the callers shown.
        /// </summary>
        public static bool CmdKeyCodeSet(int iBtnIdx, Byte keyCode1, Byte keyCode2)
        {
            bool retVal = false;
            
            if (m_BrivelorTpInst == null)
            {
                m_BrivelorTpInst = new BrivelorTouch();
                if (!m_BrivelorTpInst.Connect())
                {
                    System.Console.WriteLine("Connect Device Fail!");
                    m_BrivelorTpInst = null;
                    return false;
                }
            }

            // If the command fails, the connection stays open in m_BrivelorTpInst and the next Cmd
            // call reuses it instead of reconnecting; it is closed only after a successful
            // command.
            retVal = m_BrivelorTpInst.PenSetKeyCode(iBtnIdx, keyCode1, keyCode2);
            if (retVal == false) return retVal;

            m_BrivelorTpInst.Disconnect();
            m_BrivelorTpInst = null;
            
            return true;

        }
        /// <summary>
        /// keyCode1 and keyCode2 keep their incoming values when the connection fails. As with the
        /// set commands, a failed read leaves the connection open for reuse by the next command.
        /// </summary>
        public static bool CmdKeyCodeGet(int iBtnIdx, ref Byte keyCode1, ref Byte keyCode2)
        {
            bool retVal = false;

            if (m_BrivelorTpInst == null)
            {
                m_BrivelorTpInst = new BrivelorTouch();
                if (!m_BrivelorTpInst.Connect())
                {
                    System.Console.WriteLine("Connect Device Fail!");
                    m_BrivelorTpInst = null;
                    return false;
                }
            }

            retVal = m_BrivelorTpInst.PenGetKeyCode(iBtnIdx, ref keyCode1, ref keyCode2);
            if (retVal == false) return retVal;

            m_BrivelorTpInst.Disconnect();
            m_BrivelorTpInst = null;

            return true;
        }
        /// <summary>
        /// Sends a full int code rather than two bytes; SketchBtnApply uses it for table entries
        /// whose iFuncMode is not 0.
        /// </summary>
        public static bool CmdKeyCodeExSet(int iBtnIdx, int iKeyCode)
        {
            bool retVal = false;
            if (m_BrivelorTpInst == null)
            {
                m_BrivelorTpInst = new BrivelorTouch();
                if (!m_BrivelorTpInst.Connect())
                {
                    System.Console.WriteLine("Connect Device Fail!");
                    m_BrivelorTpInst = null;
                    return false;
                }
            }

            retVal = m_BrivelorTpInst.PenSetKeyCodeEx(iBtnIdx, iKeyCode);
            if (retVal == false) return retVal;

            m_BrivelorTpInst.Disconnect();
            m_BrivelorTpInst = null;

            return true;
        }

        /// <summary>
        /// iKeyCode is unchanged when the connection fails; a failed read keeps the connection
        /// open, as in the other key-code commands.
        /// </summary>
        public static bool CmdKeyCodeExGet(int iBtnIdx, ref int iKeyCode)
        {
            bool retVal = false;

            if (m_BrivelorTpInst == null)
            {
                m_BrivelorTpInst = new BrivelorTouch();
                if (!m_BrivelorTpInst.Connect())
                {
                    System.Console.WriteLine("Connect Device Fail!");
                    m_BrivelorTpInst = null;
                    return false;
                }
            }
            
            retVal = m_BrivelorTpInst.PenGetKeyCodeEx(iBtnIdx, ref iKeyCode);
            if (retVal == false) return retVal;
            
            m_BrivelorTpInst.Disconnect();
            m_BrivelorTpInst = null;
            return true;
        }

        /// <summary>
        /// Entry i has KeyCode i for i from 0 to 23 (0x17), so a table index and its code are the
        /// same number. BtnFuncIdxGet relies on this when it uses a read-back byte directly as an
        /// index.
        /// </summary>
        public static List<ButtonFunction> HPBtnList = new List<ButtonFunction>()
        {
            new ButtonFunction { iFuncMode = 0, KeyCode = 0x0000, szDes = "00 - Default" },
            new ButtonFunction { iFuncMode = 0, KeyCode = 0x0001, szDes = "01 - Undo" },
            new ButtonFunction { iFuncMode = 0, KeyCode = 0x0002, szDes = "02 - Shift Key" },
            new ButtonFunction { iFuncMode = 0, KeyCode = 0x0003, szDes = "03 - Control Key" },
            new ButtonFunction { iFuncMode = 0, KeyCode = 0x0004, szDes = "04 - Alt Key" },
            new ButtonFunction { iFuncMode = 0, KeyCode = 0x0005, szDes = "05 - Windows Key" },
            new ButtonFunction { iFuncMode = 0, KeyCode = 0x0006, szDes = "06 - Tab Key" },
            new ButtonFunction { iFuncMode = 0, KeyCode = 0x0007, szDes = "07 - Volume Up" },
            new ButtonFunction { iFuncMode = 0, KeyCode = 0x0008, szDes = "08 - Volume Down" },
            new ButtonFunction { iFuncMode = 0, KeyCode = 0x0009, szDes = "09 - Mute" },
            new ButtonFunction { iFuncMode = 0, KeyCode = 0x000a, szDes = "10 - Play / Pause" },
            new ButtonFunction { iFuncMode = 0, KeyCode = 0x000b, szDes = "11 - Right arrow key" },
            new ButtonFunction { iFuncMode = 0, KeyCode = 0x000c, szDes = "12 - Left arrow key" },
            new ButtonFunction { iFuncMode = 0, KeyCode = 0x000d, szDes = "13 - New browser tab" },
            new ButtonFunction { iFuncMode = 0, KeyCode = 0x000e, szDes = "14 - Previous Page Page [Alt + <--]" },
            new ButtonFunction { iFuncMode = 0, KeyCode = 0x000f, szDes = "15 - Next Page [Alt + -->]" },
            new ButtonFunction { iFuncMode = 0, KeyCode = 0x0010, szDes = "16 - Take screenshot" },
            new ButtonFunction { iFuncMode = 0, KeyCode = 0x0011, szDes = "17 - Launch task manager" },
            new ButtonFunction { iFuncMode = 0, KeyCode = 0x0012, szDes = "18 - Switch between apps [Alt + Tab]" },
            new ButtonFunction { iFuncMode = 0, KeyCode = 0x0013, szDes = "19 - Show desktop [Win + D]" },
            new ButtonFunction { iFuncMode = 0, KeyCode = 0x0014, szDes = "20 - Right-Click / Select" },
            new ButtonFunction { iFuncMode = 0, KeyCode = 0x0015, szDes = "21 - Disable pen button" },
            new ButtonFunction { iFuncMode = 0, KeyCode = 0x0016, szDes = "22 - Scroll" },
            new ButtonFunction { iFuncMode = 0, KeyCode = 0x0017, szDes = "23 - Erase" }
        };

        /// <summary>
        /// Only the first entry uses mode 0, which is sent through the two-byte command. Every
        /// other entry uses mode 1 and is sent whole through the extended command.
        /// </summary>
        public static List<ButtonFunction> SketchPen = new List<ButtonFunction>()
        {
            new ButtonFunction {iFuncMode = 0, KeyCode = 0x0000, szDes = "Default." },
            new ButtonFunction {iFuncMode = 1, KeyCode = 0x110A16, szDes = "Snipe" },
            new ButtonFunction {iFuncMode = 1, KeyCode = 0x11082B, szDes = "Task Switch(Virtual Desktop)" },
            new ButtonFunction {iFuncMode = 1, KeyCode = 0x11052B, szDes = "Task Switch(Sticky Mode)" },
            new ButtonFunction {iFuncMode = 1, KeyCode = 0x110417, szDes = "Touch writing" },
            new ButtonFunction {iFuncMode = 1, KeyCode = 0x110405, szDes = "Ballpoint pen" },
            new ButtonFunction {iFuncMode = 1, KeyCode = 0x11040C, szDes = "pencil" },
            new ButtonFunction {iFuncMode = 1, KeyCode = 0x11040B, szDes = "Highlighter" },
            new ButtonFunction {iFuncMode = 1, KeyCode = 0x110408, szDes = "Eraser" },
            new ButtonFunction {iFuncMode = 1, KeyCode = 0x110406, szDes = "Copy" },
            new ButtonFunction {iFuncMode = 1, KeyCode = 0x110415, szDes = "Crop" },
            new ButtonFunction {iFuncMode = 1, KeyCode = 0x110418, szDes = "Undo" },
            new ButtonFunction {iFuncMode = 1, KeyCode = 0x11041C, szDes = "Redo" }
         };

        /// <summary>
        /// iFuncMode picks the write path in SketchBtnApply: 0 sends KeyCode truncated to one byte,
        /// and any other value sends the full int.
        /// </summary>
        public class ButtonFunction
        {
            public int KeyCode;
            public int iFuncMode;
            public string szDes;

            public ButtonFunction() { }
            public ButtonFunction(int iFuncMode, int KeyCode, string szDes)
            {
                this.iFuncMode = iFuncMode;
                this.KeyCode = KeyCode;
                this.szDes = szDes;
            }

        }

        /// <summary>
        /// Writes button 1 and then button 2, and skips button 2 if button 1 fails. For example,
        /// selections 7 and 9 send (1, 0x00, 0x07) and then (2, 0x00, 0x09). A selection outside 0
        /// to 23 throws ArgumentOutOfRangeException from the list indexer.
        /// </summary>
        public static bool HPBtnApply(int iBtn1Sel, int iBtn2Sel)
        {
            bool retVal = false;

            retVal = CmdKeyCodeSet(1, 0x00, (byte)(HPBtnList[iBtn1Sel].KeyCode));
            if (retVal == false) return retVal;

            retVal = CmdKeyCodeSet(2, 0x00, (byte)(HPBtnList[iBtn2Sel].KeyCode));

            return retVal;
        }

        /// <summary>
        /// Chooses a command for each button from its entry's iFuncMode and stops at the first
        /// failure. For example, selection 0 sends CmdKeyCodeSet(1, 0x00, 0x00), while selection 1
        /// sends CmdKeyCodeExSet(1, 0x110A16).
        /// </summary>
        private static bool SketchBtnApply(int iBtn1Sel, int iBtn2Sel)
        {
            bool retVal = false;

            int iKeyCode1 = SketchPen[iBtn1Sel].KeyCode;
            int iKeyCode2 = SketchPen[iBtn2Sel].KeyCode;
 
            if (SketchPen[iBtn1Sel].iFuncMode == 0)
            {
                retVal = CmdKeyCodeSet(1, 0x00, (byte)iKeyCode1);
                if (retVal == false) return false;
            }
            else
            {
                retVal = CmdKeyCodeExSet(1, iKeyCode1);
                if (retVal == false) return false;
            }

            if (SketchPen[iBtn2Sel].iFuncMode == 0)
            {
                retVal = CmdKeyCodeSet(2, 0x00, (byte)iKeyCode2);
                if (retVal == false) return false;
            }
            else
            {
                retVal = CmdKeyCodeExSet(2, iKeyCode2);
                if (retVal == false) return false;
            }

            return retVal;
        }

        /// <summary>
        /// Any iApMode other than 0 selects the SketchPen table.
        /// </summary>
        public static bool ApplySetting(int iApMode, int iBtn1Sel, int iBtn2Sel)
        {
            if (iApMode == 0) return HPBtnApply(iBtn1Sel, iBtn2Sel);
            else return SketchBtnApply(iBtn1Sel, iBtn2Sel);
        }

        /// <summary>
        /// Searches the chosen table in order and returns the first index whose KeyCode matches.
        /// With no match it returns 0, the Default entry, so an unknown code reads the same as
        /// Default. A list type other than 0 or 1 leaves tempBtnList null, and Count() then throws
        /// ArgumentNullException.
        /// </summary>
        public static Int32 PenFuncGetIdx(Int32 iListType, int iKeyCode)
        {
            Int32 iRetIdx = 0;
            List<ButtonFunction> tempBtnList = null;
            
            if (iListType == 0) tempBtnList = HPBtnList;
            else if (iListType == 1) tempBtnList = SketchPen;

            for (int i = 0; i < tempBtnList.Count(); i++)
            {
                if (tempBtnList[i].KeyCode == iKeyCode)
                {
                    iRetIdx = i;
                    break;
                }
            }

            return iRetIdx;
        }

        /// <summary>
        /// Resets iListType to 0 and sets it to 1 if either button holds an extended code, so a
        /// single value covers both buttons. A button whose two-byte read fails keeps its incoming
        /// index. The returned value comes only from the last command issued, which is button 2's
        /// read or extended read. The first byte of each read is ignored.
        /// </summary>
        public static bool BtnFuncIdxGet(ref int iListType, ref Int32 Btn1Idx, ref Int32 Btn2Idx)
        {
            bool retVal = false;
            Byte one = 0x00;
            Byte two = 0x00;
            int iKeyCode = 0;
            
            iListType = 0;

            retVal = CmdKeyCodeGet(1, ref one, ref two);
            if (retVal == true)
            {
                // A second byte below 0x18 is taken straight as an index into HPBtnList, whose
                // entry i has KeyCode i; any higher value means the button holds an extended code,
                // so the sketch list is used.
                if (two < 0x18)
                {
                    Btn1Idx = two;
                }
                else 
                {
                    iListType = 1;
                    retVal = CmdKeyCodeExGet(1, ref iKeyCode);
                    Btn1Idx = PenFuncGetIdx(iListType, iKeyCode);
                }
            }
            // Button 2 is read whether or not the reads for button 1 succeeded.
            retVal = CmdKeyCodeGet(2, ref one, ref two);
            if (retVal == true)
            {
                if (two < 0x18)
                {
                    Btn2Idx = two;
                }
                else
                {
                    iListType = 1;
                    retVal = CmdKeyCodeExGet(2, ref iKeyCode);
                    Btn2Idx = PenFuncGetIdx(iListType, iKeyCode);
                }
            }

            return retVal;
        }



    }

    /// <summary>
    /// The semaphore's count follows the number of items enqueued, so a dequeuer can block until an
    /// item arrives or the timeout passes. The lock on _queue guards the Queue itself, which is not
    /// thread-safe.
    /// </summary>
    public class BlockingQueue<T>
    {
        private Queue<T> _queue = new Queue<T>();
        private Semaphore _sem = new Semaphore(0, Int32.MaxValue);

        /// <summary>
        /// The permit is released after the lock is left, so a woken dequeuer does not have to wait
        /// on the lock still held here.
        /// </summary>
        public void Enqueue(T item)
        {
            lock (_queue)
            {
                _queue.Enqueue(item);
            }
            _sem.Release();
        }

        /// <summary>
        /// Copies pBuf[offset] through pBuf[offset + num - 1] under one lock and releases num
        /// permits at once. Semaphore.Release throws ArgumentOutOfRangeException when num is 0,
        /// although that happens after the empty copy.
        /// </summary>
        public void EnqueueAll(T[] pBuf, int num, int offset)
        {
            lock (_queue)
            {
                for (int i = 0; i < num; ++i) _queue.Enqueue(pBuf[i + offset]);
            }
            _sem.Release(num);
        }

        /// <summary>
        /// timeout is in milliseconds, and Timeout.Infinite (-1) waits without limit. On a timeout,
        /// or when a permit arrives but the queue is empty, it returns false and leaves rValue
        /// unchanged.
        /// </summary>
        public bool Dequeue(int timeout, ref T rValue)
        {
            if (!_sem.WaitOne(timeout, true)) return false;
            lock (_queue)
            {
                if (_queue.Count > 0) rValue = _queue.Dequeue();
                else return false;
            }
            return true;
        }

        /// <summary>
        /// Waits for each item separately with the full timeout, so the total wait can reach num ×
        /// timeout. When it returns false, items already copied into pBuf have been removed from
        /// the queue.
        /// </summary>
        public bool DequeueAll(int timeout, T[] pBuf, int num)
        {
            for (int i = 0; i < num; ++i)
            {
                if (!_sem.WaitOne(timeout, true)) return false;
                lock (_queue)
                {
                    if (_queue.Count > 0) pBuf[i] = _queue.Dequeue();
                    else return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Releasing one permit on the old semaphore wakes at most one thread blocked on it. If
        /// that thread takes the lock after the queue is emptied, it sees Count 0 and returns
        /// false. New waits use the replacement semaphore, which starts at zero.
        /// </summary>
        public void Clear()
        {
            _sem.Release();
            _sem = new Semaphore(0, Int32.MaxValue);
            lock (_queue)
            {
                _queue.Clear();
            }
        }
    }

    public class DataRecievedEventArgs : EventArgs
    {
        /// <summary>
        /// readonly stops the reference from being replaced, but not the array's bytes from being
        /// changed.
        /// </summary>
        public readonly byte[] data;

        public DataRecievedEventArgs(byte[] data) { this.data = data; }
    }

    public class DataSendEventArgs : EventArgs
    {
        public readonly byte[] data;

        public DataSendEventArgs(byte[] data) { this.data = data; }
    }

    //Exception
    public class HIDDeviceException : ApplicationException
    {
        public HIDDeviceException(string strMessage) : base(strMessage)
        {
        }

        /// <summary>
        /// Formats the last Win32 error as eight hex digits, so error 5 gives "WinEr:00000005". It
        /// must be called right after the failing native call, before any other call that sets the
        /// error.
        /// </summary>
        public static HIDDeviceException GenerateWithWinError(string strMessage)
        {
            string errorMessage = string.Format("Msg:{0} WinEr:{1:X8}", strMessage, Marshal.GetLastWin32Error());
            return new HIDDeviceException(errorMessage);
        }

        public static HIDDeviceException GenerateError(string strMessage)
        {
            string errorMessage = string.Format("Msg:{0}", strMessage);
            return new HIDDeviceException(errorMessage);
        }
    }

}
