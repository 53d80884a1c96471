/*
 * Asks the kernel for the product type of the running Windows version and reports whether it is
 * one of the two IoT product types.
 */
using System;
using System.Runtime.InteropServices;

namespace wclCommon
{
    /// <summary>Tells which Windows edition runs the library.</summary>
    internal static class wclOsVersion
    {
        private const uint PRODUCT_IOTUAP = 0x0000007B;
        private const uint PRODUCT_IOTUAPCOMMERCIAL = 0x00000083;

        [DllImport("kernel32.dll")]
        private static extern bool GetProductInfo(uint dwOSMajorVersion, uint dwOSMinorVersion,
            uint dwSpMajorVersion, uint dwSpMinorVersion, out uint pdwReturnedProductType);

        /// <summary>True on the Windows 10 IoT editions, which lack RegisterDeviceNotification.</summary>
        public static bool IsWinIot
        {
            get
            {
                // Environment.OSVersion gives the running Windows version; only major and minor
                // are passed, with service pack 0.0.
                Version Ver = Environment.OSVersion.Version;
                uint ProductType;
                // A failed query counts as not IoT.
                if (!GetProductInfo((uint)Ver.Major, (uint)Ver.Minor, 0, 0, out ProductType))
                    return false;
                return (ProductType == PRODUCT_IOTUAP) || (ProductType == PRODUCT_IOTUAPCOMMERCIAL);
            }
        }
    }
}
