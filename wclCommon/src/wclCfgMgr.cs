using System;
using System.Runtime.InteropServices;

namespace wclCommon
{
    /// <summary>
    /// The cfgmgr32 device notification API that Windows IoT offers in place of
    /// RegisterDeviceNotification. Its entry points are loaded at run time, so the delegates here
    /// describe them.
    /// </summary>
    internal static class wclCfgMgr
    {
        public const uint CR_SUCCESS = 0;
        public const uint CM_LOCATE_DEVNODE_PHANTOM = 1;
        public const uint CM_NOTIFY_FILTER_FLAG_ALL_INTERFACE_CLASSES = 1;

        public enum CM_NOTIFY_ACTION : uint
        {
            CM_NOTIFY_ACTION_DEVICEINTERFACEARRIVAL = 0,
            CM_NOTIFY_ACTION_DEVICEINTERFACEREMOVAL = 1
        }

        /// <summary>
        /// Windows' layout is the four fields below and a 400-byte union (a class GUID, a handle or
        /// an instance ID); with CM_NOTIFY_FILTER_FLAG_ALL_INTERFACE_CLASSES the union is not read,
        /// so it stays zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 416)]
        public struct CM_NOTIFY_FILTER
        {
            public uint cbSize;
            public uint Flags;
            public uint FilterType;
            public uint Reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DEVPROPKEY
        {
            public Guid fmtid;
            public uint pid;
        }

        /// <summary>A static field, not a constant, because CM_Get_DevNode_Property takes it by reference.</summary>
        public static DEVPROPKEY DEVPKEY_Device_ClassGuid = new DEVPROPKEY
        {
            fmtid = new Guid(0xa45c254e, 0xdf1c, 0x4efd, 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0),
            pid = 10
        };

        /// <summary>Reads an interface event: FilterType and Reserved, then ClassGuid and the link.</summary>
        public class CM_NOTIFY_EVENT_DATA
        {
            private const int CLASS_GUID_OFFSET = 8;
            private const int SYMBOLIC_LINK_OFFSET = 24;

            public readonly Guid ClassGuid;
            public readonly string SymbolicLink;

            public CM_NOTIFY_EVENT_DATA(IntPtr Data, uint Size)
            {
                ClassGuid = Marshal.PtrToStructure<Guid>(Data + CLASS_GUID_OFFSET);
                // Size covers the link and its terminating zero.
                SymbolicLink = Marshal.PtrToStringUni(Data + SYMBOLIC_LINK_OFFSET,
                    ((int)Size - SYMBOLIC_LINK_OFFSET) / 2).TrimEnd('\0');
            }
        }

        public delegate uint PCM_NOTIFY_CALLBACK(IntPtr hNotify, IntPtr Context,
            CM_NOTIFY_ACTION Action, IntPtr EventData, uint EventDataSize);

        public delegate uint PCM_Register_Notification(ref CM_NOTIFY_FILTER pFilter, IntPtr pContext,
            PCM_NOTIFY_CALLBACK pCallback, out IntPtr pNotifyContext);

        public delegate uint PCM_Unregister_Notification(IntPtr NotifyContext);

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        public delegate uint PCM_Locate_DevNode(out uint pdnDevInst, string pDeviceID, uint ulFlags);

        public delegate uint PCM_Get_DevNode_Property(uint dnDevInst, ref DEVPROPKEY PropertyKey,
            ref uint PropertyType, IntPtr PropertyBuffer, ref uint PropertyBufferSize, uint ulFlags);
    }
}
