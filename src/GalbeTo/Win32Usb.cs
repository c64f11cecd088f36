/*
 * Gathers Win32 interop for HID and USB work: message and flag constants, struct layouts matching
 * hid.dll, setupapi.dll, user32.dll and kernel32.dll types, and extern declarations for those
 * libraries. Most externs are protected, so only this class and subclasses can call them;
 * HidD_GetAttributes is the one public extern. The public static helpers register a window for
 * device-interface arrival and removal messages, undo that registration, and return the HID and
 * hub interface class GUIDs. The class holds no instance state, and every member besides the empty
 * constructor is static or a nested type.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace GalbeTo
{
    public class Win32Usb
    {
        public Win32Usb()
        {
        }
        /// <summary>
        /// Message a window receives for device changes once it is registered through
        /// RegisterForUsbEvents; its wParam carries one of the two codes below.
        /// </summary>
        public const Int32 WM_DEVICECHANGE = 0x0219;
        public const Int32 DEVICE_ARRIVAL = 0x8000;
        public const Int32 DEVICE_REMOVECOMPLETE = 0x8004;
        /// <summary>
        /// IntPtr.Zero; RegisterDeviceNotification returns this value on failure.
        /// </summary>
        public static IntPtr NullHandle = IntPtr.Zero;
        /// <summary>
        /// The -1 handle that CreateFile and SetupDiGetClassDevs return on failure, so their
        /// results must be compared with this value rather than with zero.
        /// </summary>
        protected static IntPtr InvalidHandleValue = new IntPtr(-1);
        /// <summary>
        /// SetupDiGetClassDevs flags. OR-ed together they give 0x12, which limits the set to
        /// present devices exposing the given interface class.
        /// </summary>
        protected const Int32 DIGCF_PRESENT = 0x02;
        protected const Int32 DIGCF_DEVICEINTERFACE = 0x10;
        /// <summary>
        /// Filter type placed in DeviceBroadcastInterface.DeviceType so that notifications are
        /// limited to one interface class GUID.
        /// </summary>
        protected const Int32 DEVTYP_DEVICEINTERFACE = 0x05;
        /// <summary>
        /// Tells RegisterDeviceNotification that its first argument is a window handle, so changes
        /// arrive as WM_DEVICECHANGE messages.
        /// </summary>
        protected const Int32 DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        /// <summary>
        /// PurgeComm flags. Each is a single bit, so they can be OR-ed; all four together give
        /// 0x000F.
        /// </summary>
        protected const UInt32 PURGE_TXABORT = 0x0001;
        protected const UInt32 PURGE_RXABORT = 0x0002;
        protected const UInt32 PURGE_TXCLEAR = 0x0004;
        protected const UInt32 PURGE_RXCLEAR = 0x0008;
        /// <summary>
        /// CreateFile access rights; read plus write is 0xC0000000.
        /// </summary>
        protected const UInt32 GENERIC_READ = 0x80000000;
        protected const UInt32 GENERIC_WRITE = 0x40000000;
        protected const UInt32 FILE_SHARE_WRITE = 0x00000002;
        protected const UInt32 FILE_SHARE_READ = 0x00000001;
        /// <summary>
        /// A handle opened with this flag does asynchronous I/O. ReadFile and WriteFile then need
        /// an OVERLAPPED pointer and may return false with last error ERROR_IO_PENDING (997) while
        /// the operation is still running.
        /// </summary>
        protected const UInt32 FILE_FLAG_OVERLAPPED = 0x40000000;
        protected const UInt32 FILE_ATTRIBUTE_NORMAL = 0x00000080;
        protected const UInt32 OPEN_EXISTING = 3;
        protected const UInt32 OPEN_ALWAYS = 4;
        protected const UInt32 ERROR_IO_PENDING = 997;
        /// <summary>
        /// All-ones timeout value that Win32 wait functions treat as no limit.
        /// </summary>
        protected const UInt32 INFINITE = 0xFFFFFFFF;
        public const Int32 MAX_BUFFER_SIZE = 2048;

        public static String GUID_DEVINTERFACE_HUBCONTROLLER = "3abf6f2d-71c4-462a-8a92-1e6861e6af27";

        /// <summary>
        /// Size must be set to Marshal.SizeOf of this struct before HidD_GetAttributes: 12 bytes,
        /// which is 10 bytes of fields plus padding. The ids are signed 16-bit, so a vendor id
        /// above 0x7FFF reads as negative; compare through an unsigned cast.
        /// </summary>
        public struct HIDD_ATTRIBUTES
        {
            public Int32 Size;
            public Int16 VendorID;
            public Int16 ProductID;
            public Int16 VersionNumber;
        }

        /// <summary>
        /// ReadFile and WriteFile here take the overlapped argument as a raw IntPtr, so this struct
        /// has to be copied to unmanaged memory, and that memory kept alive until the operation
        /// finishes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        protected struct Overlapped
        {
            public UInt32 Internal;
            public UInt32 InternalHigh;
            public UInt32 Offset;
            public UInt32 OffsetHigh;
            public IntPtr Event;
        }
        /// <summary>
        /// Size must be set to Marshal.SizeOf of this struct before SetupDiEnumDeviceInterfaces
        /// fills it; with Pack = 1 that is 32 bytes in a 64-bit process and 28 in a 32-bit one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        protected struct DeviceInterfaceData
        {
            public Int32 Size;
            public Guid InterfaceClassGuid;
            public Int32 Flags;
            public UIntPtr Reserved;
        }

        /// <summary>
        /// Size here is the fixed header size the API checks, not the length of this whole struct;
        /// DevicePath is an inline 256-character buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DeviceInterfaceDetailData
        {
            public Int32 Size;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public String DevicePath;
        }

        /// <summary>
        /// A class, so it is passed to RegisterDeviceNotification by reference without ref. With
        /// Unicode and 256 characters, Name takes 512 bytes, and Marshal.SizeOf gives 4 + 4 + 4 +
        /// 16 + 512 = 540.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        public class DeviceBroadcastInterface
        {
            public Int32 Size;
            public Int32 DeviceType;
            public Int32 Reserved;
            public Guid ClassGuid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public String Name;
        }

        /// <summary>
        /// Layout of the buffer a WM_DEVICECHANGE lParam points to when the header's device type is
        /// DEVTYP_DEVICEINTERFACE; dbcc_name holds the device path.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=255)]
            public string dbcc_name;
        }
        /// <summary>
        /// Common header of every device-change broadcast; its device type tells which fuller
        /// struct the same buffer holds.
        /// </summary>
        public struct DEV_BROADCAST_HDR
        {
            public uint dbch_Size;
            public uint dbch_DeviceType;
            public uint dbch_Reserved;
        }
        /// <summary>
        /// Passed as iProperty to SetupDiGetDeviceRegistryProperty.
        /// </summary>
        public const Int32 SPDRP_DRIVER = 0x00000009;  // Driver (R/W)

        /// <summary>
        /// Registers hWnd for WM_DEVICECHANGE notifications about devices whose interface class is
        /// gClass. It returns the notification handle, or IntPtr.Zero on failure, and that handle
        /// must later be passed to UnregisterForUsbEvents.
        /// </summary>
        public static IntPtr RegisterForUsbEvents(IntPtr hWnd, Guid gClass)
        {
            DeviceBroadcastInterface oInterface = new DeviceBroadcastInterface();

            oInterface.Size = Marshal.SizeOf<DeviceBroadcastInterface>(oInterface);
            oInterface.ClassGuid = gClass;
            oInterface.DeviceType = DEVTYP_DEVICEINTERFACE;
            oInterface.Reserved = 0;

            return RegisterDeviceNotification(hWnd, oInterface, DEVICE_NOTIFY_WINDOW_HANDLE);
        }

        public static bool UnregisterForUsbEvents(IntPtr hHandle)
        {

            return UnregisterDeviceNotification(hHandle);
        }

        /// <summary>
        /// Queries hid.dll on every read; the initial empty Guid is overwritten through the out
        /// argument.
        /// </summary>
        public static Guid HIDGuid
        {
            get
            {
                Guid gHid = new Guid();

                HidD_GetHidGuid(out gHid);

                return gHid;
            }
        }

        /// <summary>
        /// Parses GUID_DEVINTERFACE_HUBCONTROLLER on every read; that field is a writable static,
        /// so changing it changes the result.
        /// </summary>
        public static Guid USBHubGuid
        {
            get
            {
                return new Guid(Win32Usb.GUID_DEVINTERFACE_HUBCONTROLLER);
            }
        }

        [DllImport("hid.dll", SetLastError = true)]
        protected static extern void HidD_GetHidGuid(out Guid gHid);

        /// <summary>
        /// Returns a device information set, or InvalidHandleValue on failure; each set must be
        /// freed with SetupDiDestroyDeviceInfoList.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        protected static extern IntPtr SetupDiGetClassDevs(ref Guid gClass, [MarshalAs(UnmanagedType.LPStr)] String strEnumerator, IntPtr hParent, UInt32 nFlags);

        [DllImport("setupapi.dll", SetLastError = true)]
        protected static extern Int32 SetupDiDestroyDeviceInfoList(IntPtr lpInfoSet);

        /// <summary>
        /// Called with nIndex 0, 1, 2 and onward until it returns false; last error 259
        /// (ERROR_NO_MORE_ITEMS) then marks the end of the set.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        protected static extern Boolean SetupDiEnumDeviceInterfaces(IntPtr lpDeviceInfoSet, UInt32 nDeviceInfoData, ref Guid gClass, UInt32 nIndex, ref DeviceInterfaceData oInterfaceData);

        /// <summary>
        /// Called first with a zero pointer and size 0 to learn nRequiredSize, and that call
        /// returns false by design. The detail is then received either through the overload below
        /// or into a buffer of that size.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        protected static extern Boolean SetupDiGetDeviceInterfaceDetail(IntPtr lpDeviceInfoSet, ref DeviceInterfaceData oInterfaceData, IntPtr lpDeviceInterfaceDetailData, UInt32 nDeviceInterfaceDetailDataSize, ref UInt32 nRequiredSize, IntPtr lpDeviceInfoData);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern Boolean SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, Int32 MemberIndex, ref DeviceInterfaceData DeviceInfoData);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern Boolean SetupDiGetDeviceRegistryProperty(IntPtr lpDeviceInfoSet, ref DeviceInterfaceData DeviceInfoData, Int32 iProperty, ref Int32 PropertyRegDataType, IntPtr PropertyBuffer, Int32 PropertyBufferSize, ref Int32 RequiredSize);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern Boolean SetupDiGetDeviceInstanceId(IntPtr DeviceInfoSet, ref DeviceInterfaceData DeviceInfoData, System.Text.StringBuilder DeviceInstanceId, Int32 DeviceInstanceIdSize, out Int32 RequiredSize);

        /// <summary>
        /// Overload that fills DeviceInterfaceDetailData directly; nDeviceInterfaceDetailDataSize
        /// is the marshalled size of that struct.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        protected static extern Boolean SetupDiGetDeviceInterfaceDetail(IntPtr lpDeviceInfoSet, ref DeviceInterfaceData oInterfaceData, ref DeviceInterfaceDetailData oDetailData, UInt32 nDeviceInterfaceDetailDataSize, ref UInt32 nRequiredSize, IntPtr lpDeviceInfoData);

        /// <summary>
        /// oInterface is a class, so it is marshalled by reference without ref.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        protected static extern IntPtr RegisterDeviceNotification(IntPtr hwnd, DeviceBroadcastInterface oInterface, UInt32 nFlags);

        [DllImport("user32.dll", SetLastError = true)]
        protected static extern Boolean UnregisterDeviceNotification(IntPtr hHandle);

        /// <summary>
        /// The returned pointer must be released with HidD_FreePreparsedData once HidP_GetCaps or
        /// HidP_GetValueCaps no longer need it.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        protected static extern Boolean HidD_GetPreparsedData(SafeHandle hFile, out IntPtr lpData);

        [DllImport("hid.dll", SetLastError = true)]
        protected static extern Boolean HidD_FreePreparsedData(IntPtr pData);

        /// <summary>
        /// Returns an NTSTATUS-style code rather than a Boolean; HIDP_STATUS_SUCCESS is 0x00110000.
        /// The report lengths it fills include the report id byte.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        protected static extern Int32 HidP_GetCaps(IntPtr lpData, out HidCaps oCaps);

        /// <summary>
        /// ValueCapsLength goes in as the array length and comes back as the count filled; HidCaps
        /// gives the count to allocate for each report type.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        protected static extern Int32 HidP_GetValueCaps(HIDP_REPORT_TYPE ReportType, [In, Out] HIDP_VALUE_CAPS[] ValueCaps, ref Int32 ValueCapsLength, IntPtr pPHIDP_PREPARSED_DATA);

        /// <summary>
        /// The returned handle is InvalidHandleValue on failure and must be closed with
        /// CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        protected static extern IntPtr CreateFile([MarshalAs(UnmanagedType.LPStr)] String strName, UInt32 nAccess, UInt32 nShareMode, IntPtr lpSecurity, UInt32 nCreationFlags, UInt32 nAttributes, IntPtr lpTemplate);

        [DllImport("kernel32.dll", SetLastError = true)]
        protected static extern Int32 CloseHandle(IntPtr hFile);

        /// <summary>
        /// lpOverlapped is zero for a synchronous handle; an overlapped handle follows the rules
        /// given at FILE_FLAG_OVERLAPPED.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        protected static extern Boolean ReadFile(IntPtr hFile, [Out] byte[] lpBuffer, UInt32 nNumberOfBytesToRead, out UInt32 lpNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        protected static extern Boolean WriteFile(IntPtr hFile, byte[] lpBuffer, UInt32 nNumberOfBytesToWrite, out UInt32 lpNumberOfBytesWritten, IntPtr lpOverlapped);

        /// <summary>
        /// With a null overlapped it cancels every pending read or write on the handle, whichever
        /// thread issued it.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        protected static extern Boolean CancelIoEx(IntPtr hFile, IntPtr lpOverlapped);

        [DllImport("hid.dll", SetLastError = true)]
        public static extern Boolean HidD_GetAttributes(SafeHandle HidDevObject, ref HIDD_ATTRIBUTES Attributes);

        /// <summary>
        /// The native fields are USHORT and are marshalled here as Int16; the 17 reserved values
        /// keep the count fields at their native offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        protected struct HidCaps
        {
            public Int16 Usage;
            public Int16 UsagePage;
            public Int16 InputReportByteLength;
            public Int16 OutputReportByteLength;
            public Int16 FeatureReportByteLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public Int16[] Reserved;
            public Int16 NumberLinkCollectionNodes;
            public Int16 NumberInputButtonCaps;
            public Int16 NumberInputValueCaps;
            public Int16 NumberInputDataIndices;
            public Int16 NumberOutputButtonCaps;
            public Int16 NumberOutputValueCaps;
            public Int16 NumberOutputDataIndices;
            public Int16 NumberFeatureButtonCaps;
            public Int16 NumberFeatureValueCaps;
            public Int16 NumberFeatureDataIndices;
        }



        /// <summary>
        /// The implicit values 0, 1 and 2 follow the native enum order, which is what
        /// HidP_GetValueCaps expects.
        /// </summary>
        public enum HIDP_REPORT_TYPE
        {
            HidP_Input,
            HidP_Output,
            HidP_Feature
        }


        /// <summary>
        /// The offsets mirror the native layout. Range and NotRange both start at 56 and overlap,
        /// so IsRange decides which one holds valid data, and the struct totals 72 bytes. The
        /// Boolean fields use U1 so each takes one byte.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct HIDP_VALUE_CAPS
        {
            [FieldOffset(0)]
            public UInt16 UsagePage;
            [FieldOffset(2)]
            public Byte ReportID;
            [FieldOffset(3), MarshalAs(UnmanagedType.U1)]
            public Boolean IsAlias;
            [FieldOffset(4)]
            public UInt16 BitField;
            [FieldOffset(6)]
            public UInt16 LinkCollection;
            [FieldOffset(8)]
            public UInt16 LinkUsage;
            [FieldOffset(10)]
            public UInt16 LinkUsagePage;
            [FieldOffset(12), MarshalAs(UnmanagedType.U1)]
            public Boolean IsRange;
            [FieldOffset(13), MarshalAs(UnmanagedType.U1)]
            public Boolean IsStringRange;
            [FieldOffset(14), MarshalAs(UnmanagedType.U1)]
            public Boolean IsDesignatorRange;
            [FieldOffset(15), MarshalAs(UnmanagedType.U1)]
            public Boolean IsAbsolute;
            [FieldOffset(16), MarshalAs(UnmanagedType.U1)]
            public Boolean HasNull;
            [FieldOffset(17)]
            public Byte Reserved;
            [FieldOffset(18)]
            public Int16 BitSize;
            [FieldOffset(20)]
            public Int16 ReportCount;
            [FieldOffset(22)]
            public UInt16 Reserved2a;
            [FieldOffset(24)]
            public UInt16 Reserved2b;
            [FieldOffset(26)]
            public UInt16 Reserved2c;
            [FieldOffset(28)]
            public UInt16 Reserved2d;
            [FieldOffset(30)]
            public UInt16 Reserved2e;
            [FieldOffset(32)]
            public Int32 UnitsExp;
            [FieldOffset(36)]
            public Int32 Units;
            [FieldOffset(40)]
            public Int32 LogicalMin;
            [FieldOffset(44)]
            public Int32 LogicalMax;
            [FieldOffset(48)]
            public Int32 PhysicalMin;
            [FieldOffset(52)]
            public Int32 PhysicalMax;
            [FieldOffset(56)]
            public HidP_Range Range;
            [FieldOffset(56)]
            public HidP_NotRange NotRange;
        }


        /// <summary>
        /// Eight Int16 fields make 16 bytes, the same as HidP_NotRange, so the overlay at 56 ends
        /// at 72 whichever view is read.
        /// </summary>
        public struct HidP_Range
        {
            public Int16 UsageMin;
            public Int16 UsageMax;
            public Int16 StringMin;
            public Int16 StringMax;
            public Int16 DesignatorMin;
            public Int16 DesignatorMax;
            public Int16 DataIndexMin;
            public Int16 DataIndexMax;
        }
        /// <summary>
        /// Read when IsRange is false: Usage, StringIndex, DesignatorIndex and DataIndex hold
        /// single values, and the reserved fields sit where the range maxima would be.
        /// </summary>
        public struct HidP_NotRange
        {
            public Int16 Usage;
            public Int16 Reserved1;
            public Int16 StringIndex;
            public Int16 Reserved2;
            public Int16 DesignatorIndex;
            public Int16 Reserved3;
            public Int16 DataIndex;
            public Int16 Reserved4;
        }


    }
}
