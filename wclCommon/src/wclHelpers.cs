using System;
using System.Runtime.InteropServices;

namespace wclCommon
{
    /// <summary>Memory and lock helpers shared by the messaging classes.</summary>
    internal static class wclHelpers
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateMutexW")]
        private static extern IntPtr CreateMutexW(IntPtr lpMutexAttributes, bool bInitialOwner, string lpName);

        /// <summary>Returns IntPtr.Zero instead of throwing when the memory cannot be had.</summary>
        public static IntPtr AllocHGlobal(int Size)
        {
            try
            {
                return Marshal.AllocHGlobal(Size);
            }
            catch (OutOfMemoryException)
            {
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Creates or opens the named mutex. Local adds the process ID to the name, so every caller
        /// in this process shares one lock and other processes, each with its own broadcaster, are
        /// not held by it. Owned asks for ownership when the mutex is created.
        /// </summary>
        public static IntPtr CreateMutex(string Name, bool Local, bool Owned)
        {
            if (Local)
                Name = Name + "_" + Environment.ProcessId;
            return CreateMutexW(IntPtr.Zero, Owned, Name);
        }
    }
}
