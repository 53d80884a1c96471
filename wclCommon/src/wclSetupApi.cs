/*
 * Declares the setupapi.dll calls that build a device information set, walk its entries and read
 * each entry's instance ID. The caller frees each set it builds with SetupDiDestroyDeviceInfoList.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace wclCommon
{
    /// <summary>The setupapi.dll calls that find the device class of a device instance.</summary>
    internal static class wclSetupApi
    {
        public const uint DIGCF_ALLCLASSES = 0x00000004;
        public const uint DIGCF_DEVICEINTERFACE = 0x00000010;

        [StructLayout(LayoutKind.Sequential)]
        public struct SP_DEVINFO_DATA
        {
            /// <summary>
            /// Must be set to the struct's marshaled size before SetupDiEnumDeviceInfo fills in the
            /// other fields.
            /// </summary>
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, EntryPoint = "SetupDiGetClassDevsW")]
        public static extern IntPtr SetupDiGetClassDevs(ref Guid ClassGuid, string Enumerator,
            IntPtr hwndParent, uint Flags);

        /// <summary>
        /// Called with indexes from zero upward until it returns false at the end of the set.
        /// </summary>
        [DllImport("setupapi.dll")]
        public static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, uint MemberIndex,
            ref SP_DEVINFO_DATA DeviceInfoData);

        /// <summary>
        /// RequiredSize reports how many characters the ID needs, terminating zero included.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, EntryPoint = "SetupDiGetDeviceInstanceIdW")]
        public static extern bool SetupDiGetDeviceInstanceId(IntPtr DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData, StringBuilder DeviceInstanceId,
            uint DeviceInstanceIdSize, ref uint RequiredSize);

        [DllImport("setupapi.dll")]
        public static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);
    }
}
