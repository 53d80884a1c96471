using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace wclCommon
{
    /// <summary>The handler of the <see cref="wclMessageReceiver.OnMessage">OnMessage</see> event.</summary>
    /// <param name="Sender">The receiver that got the message.</param>
    /// <param name="Message">The message.</param>
    public delegate void wclMessageEvent(Object Sender, wclMessage Message);

    /// <summary>Receives the messages that <see cref="wclMessageBroadcaster">wclMessageBroadcaster</see> distributes.</summary>
    /// <remarks>
    ///   <para>The synchronization method in force at <see cref="Open">Open</see> decides where
    ///   <see cref="OnMessage">OnMessage</see> fires: for <b>Normal</b> in the broadcasting thread, for
    ///   <b>PostMessage</b> and <b>Synchronize</b> in the thread that called Open, which must run a message
    ///   loop and call <see cref="Close">Close</see> too.</para>
    /// </remarks>
    public class wclMessageReceiver
    {
        /// <summary>A registered message tells the receiver's window that the queue holds messages.</summary>
        private const string WCL_RECEIVER_MESSAGE = "WCL_RECEIVER_MESSAGE";

        private bool FOpened;
        private wclMessageSynchronizationKind FSyncMethod;
        private Queue<wclMessage> FMessages;

        private uint FMsg;
        private IntPtr FWnd;
        private IntPtr FOldWndProc;
        private wclUser32.WindowProc FWndProc;

        /// <summary>Fires for each message received.</summary>
        public event wclMessageEvent OnMessage;

        /// <summary>Creates a closed receiver.</summary>
        public wclMessageReceiver()
        {
            FMessages = new Queue<wclMessage>();
        }

        private void DoMessage(wclMessage Message)
        {
            wclMessageEvent Handler = OnMessage;
            if (Handler != null)
                Handler(this, Message);
        }

        //runs in the thread that opened the receiver
        private IntPtr WndProc(IntPtr hwnd, uint uMsg, IntPtr wParam, IntPtr lParam)
        {
            if (uMsg != FMsg)
                return wclUser32.DefWindowProc(hwnd, uMsg, wParam, lParam);

            while (true)
            {
                wclMessage Message;
                lock (FMessages)
                {
                    if (FMessages.Count == 0)
                        break;
                    Message = FMessages.Dequeue();
                }
                DoMessage(Message);
                // Gives back the reference that Post took when it queued the message.
                Message.Release();
            }
            return IntPtr.Zero;
        }

        /// <summary>Subscribes the receiver to the broadcaster.</summary>
        /// <returns>Returns zero on success, or a wclMessaging error code if an error occurred.</returns>
        public int Open()
        {
            if (FOpened)
                return wclMessageError.WCL_E_RECEIVER_ALREADY_SUBSCRIBED;

            FSyncMethod = wclMessageBroadcaster.SyncMethod;
            if (FSyncMethod != wclMessageSynchronizationKind.Normal)
            {
                // The window belongs to this thread, so its messages run in this thread.
                FMsg = wclUser32.RegisterWindowMessage(WCL_RECEIVER_MESSAGE);
                if (FMsg != 0)
                    FWnd = wclUser32.wclCreateWindow("WindowForMessage");
                if (FWnd == IntPtr.Zero)
                    return wclMessageError.WCL_E_WINDOW_CANT_CREATED;
                FWndProc = new wclUser32.WindowProc(WndProc);
                FOldWndProc = wclUser32.SetWindowLong(FWnd, wclUser32.GWL_WNDPROC, Marshal.GetFunctionPointerForDelegate(FWndProc));
            }

            int Result = wclMessageBroadcaster.Subscribe(this);
            if (Result == 0)
                FOpened = true;
            else
                DestroyWindow();
            return Result;
        }

        /// <summary>Unsubscribes the receiver and drops the messages it has not handled yet.</summary>
        /// <returns>Returns zero on success, or a wclMessaging error code if an error occurred.</returns>
        public int Close()
        {
            int Result = wclMessageBroadcaster.Unsubscribe(this);
            if (Result == 0)
            {
                FOpened = false;
                DestroyWindow();
                lock (FMessages)
                {
                    while (FMessages.Count > 0)
                        FMessages.Dequeue().Release();
                }
            }
            return Result;
        }

        private void DestroyWindow()
        {
            if (FWnd != IntPtr.Zero)
            {
                // The original procedure is put back first, so the window never calls a released
                // delegate.
                wclUser32.SetWindowLong(FWnd, wclUser32.GWL_WNDPROC, FOldWndProc);
                wclUser32.wclDestroyWindow(FWnd);
                FWnd = IntPtr.Zero;
                FOldWndProc = IntPtr.Zero;
                FWndProc = null;
            }
        }

        /// <summary>Delivers a message as the synchronization method wants; called by the broadcaster.</summary>
        /// <param name="Message">The message.</param>
        /// <param name="Sync"><b>true</b> fires OnMessage at once in the calling thread.</param>
        internal void Post(wclMessage Message, bool Sync)
        {
            if (Sync || (FSyncMethod == wclMessageSynchronizationKind.Normal))
            {
                DoMessage(Message);
                return;
            }

            // The queue keeps its own reference, so the message outlives the broadcaster's release.
            Message.AddRef();
            lock (FMessages)
                FMessages.Enqueue(Message);
            if (FSyncMethod == wclMessageSynchronizationKind.PostMessage)
                wclUser32.SendMessage(FWnd, FMsg, IntPtr.Zero, IntPtr.Zero);
            else
                wclUser32.PostMessage(FWnd, FMsg, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
