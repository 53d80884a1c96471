/*
 * Declares kernel32 imports and turns a looked-up export into a typed delegate. The public
 * GetProcAddress overload calls the private ANSI import and wraps any address it finds.
 */
using System;
using System.Runtime.InteropServices;

namespace wclCommon
{
    /// <summary>The kernel32.dll calls for events, handles and run-time loaded libraries.</summary>
    internal static class wclWinAPI
    {
        /// <summary>
        /// Some kernel32 calls return this, not zero, on failure.
        /// </summary>
        public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateEventW")]
        public static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset,
            bool bInitialState, string lpName);

        [DllImport("kernel32.dll")]
        public static extern bool SetEvent(IntPtr hEvent);

        /// <summary>
        /// Pass 0xFFFFFFFF (INFINITE) to wait with no timeout.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll")]
        public static extern bool ReleaseMutex(IntPtr hMutex);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "LoadLibraryW")]
        public static extern IntPtr LoadLibrary(string lpLibFileName);

        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr hLibModule);

        // GetProcAddress has no Unicode form: export names are ANSI.
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, EntryPoint = "GetProcAddress")]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        /// <summary>Returns the export as a delegate of DelegateType, or null when the module lacks it.</summary>
        public static Delegate GetProcAddress(IntPtr Module, string Name, Type DelegateType)
        {
            // Resolves to the private import, since the arguments are an IntPtr and a string.
            IntPtr Proc = GetProcAddress(Module, Name);
            if (Proc == IntPtr.Zero)
                return null;
            // DelegateType must be a non-generic delegate type whose signature matches the export.
            // Nothing here checks that it does.
            return Marshal.GetDelegateForFunctionPointer(Proc, DelegateType);
        }
    }
}
