/*
 * Declares the user32.dll calls behind the hidden message-only windows. They cover creating a
 * window, replacing its window procedure, registering and delivering a private message, running a
 * message loop and registering for device-change notifications. One wrapper picks the 32- or
 * 64-bit window-long export.
 */
using System;
using System.Runtime.InteropServices;

namespace wclCommon
{
    /// <summary>The user32.dll calls behind the hidden message windows.</summary>
    internal static class wclUser32
    {
        /// <summary>
        /// Index for SetWindowLong that replaces a window procedure; the old value comes back so it
        /// can be restored before the window is destroyed.
        /// </summary>
        public const int GWL_WNDPROC = -4;

        public const uint WM_DESTROY = 0x0002;
        public const uint WM_CLOSE = 0x0010;
        /// <summary>
        /// Its wParam carries a DBT_ code such as arrival or remove-complete, and its lParam points
        /// to a DEV_BROADCAST header.
        /// </summary>
        public const uint WM_DEVICECHANGE = 0x0219;

        public const int DBT_DEVICEARRIVAL = 0x8000;
        public const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        /// <summary>
        /// The dbch_devicetype value meaning lParam is a DEV_BROADCAST_DEVICEINTERFACE.
        /// </summary>
        public const uint DBT_DEVTYP_DEVICEINTERFACE = 5;
        /// <summary>
        /// RegisterDeviceNotification flag that reports every interface class and ignores the
        /// filter's class GUID.
        /// </summary>
        public const uint DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 4;

        /// <summary>The parent that makes a window message-only: never shown, never enumerated.</summary>
        private static readonly IntPtr HWND_MESSAGE = new IntPtr(-3);

        /// <summary>
        /// A delegate installed as a window procedure must stay referenced while installed, or the
        /// collector may free the thunk the window calls.
        /// </summary>
        public delegate IntPtr WindowProc(IntPtr hwnd, uint uMsg, IntPtr wParam, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential)]
        public struct MSG
        {
            public IntPtr hwnd;
            public uint message;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            /// <summary>
            /// pt_x and pt_y lay out the POINT that ends the native MSG.
            /// </summary>
            public int pt_x;
            public int pt_y;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DEV_BROADCAST_HDR
        {
            public uint dbch_size;
            public uint dbch_devicetype;
            public uint dbch_reserved;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public uint dbcc_size;
            public uint dbcc_devicetype;
            public uint dbcc_reserved;
            public Guid dbcc_classguid;
            /// <summary>
            /// The native name is zero-terminated and of variable length; here it is marshaled from
            /// a fixed 255-character buffer and cut at its first zero.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string dbcc_name;
        }

        /// <summary>
        /// The same name gives the same message number in every process; zero means failure, which
        /// the receiver checks.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegisterWindowMessageW")]
        public static extern uint RegisterWindowMessage(string lpString);

        [DllImport("user32.dll", EntryPoint = "PostMessageW")]
        public static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Unlike PostMessage, this returns only after the target window's procedure has run, so a
        /// sender in another thread waits until the owning thread dispatches it.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Returns false when WM_QUIT is taken, which ends a message loop.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetMessageW")]
        public static extern bool GetMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

        [DllImport("user32.dll")]
        public static extern bool TranslateMessage(ref MSG lpMsg);

        [DllImport("user32.dll", EntryPoint = "DispatchMessageW")]
        public static extern IntPtr DispatchMessage(ref MSG lpMsg);

        [DllImport("user32.dll", EntryPoint = "DefWindowProcW")]
        public static extern IntPtr DefWindowProc(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Posts WM_QUIT to the calling thread's own queue.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern void PostQuitMessage(int nExitCode);

        [DllImport("user32.dll", EntryPoint = "RegisterDeviceNotificationW")]
        public static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr NotificationFilter, uint Flags);

        [DllImport("user32.dll")]
        public static extern bool UnregisterDeviceNotification(IntPtr Handle);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        private static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateWindowExW")]
        private static extern IntPtr CreateWindowEx(uint dwExStyle, string lpClassName, string lpWindowName,
            uint dwStyle, int X, int Y, int nWidth, int nHeight, IntPtr hWndParent, IntPtr hMenu,
            IntPtr hInstance, IntPtr lpParam);

        [DllImport("user32.dll", EntryPoint = "DestroyWindow")]
        public static extern bool wclDestroyWindow(IntPtr hWnd);

        /// <summary>Returns the previous value; 32-bit user32 has no SetWindowLongPtrW export.</summary>
        public static IntPtr SetWindowLong(IntPtr hWnd, int nIndex, IntPtr dwNewLong)
        {
            // IntPtr.Size is 8 only in a 64-bit process.
            if (IntPtr.Size == 8)
                return SetWindowLongPtr(hWnd, nIndex, dwNewLong);
            // In a 32-bit process a pointer fits an int, so ToInt32 loses nothing.
            return new IntPtr(SetWindowLong32(hWnd, nIndex, dwNewLong.ToInt32()));
        }

        /// <summary>
        /// Creates a message-only window of the predefined STATIC class, owned by the calling
        /// thread; the callers subclass it with their own window procedure.
        /// </summary>
        public static IntPtr wclCreateWindow(string Name)
        {
            // Returns zero when creation fails, which the callers check before subclassing.
            return CreateWindowEx(0, "STATIC", Name, 0, 0, 0, 0, 0, HWND_MESSAGE, IntPtr.Zero,
                IntPtr.Zero, IntPtr.Zero);
        }
    }
}
