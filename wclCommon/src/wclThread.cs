using System;
using System.Runtime.InteropServices;

namespace wclCommon
{
    /// <summary>A class that implements a simple thread with support to start, wait for termination and signaling to the thread.</summary>
    public class wclThread
    {
        /// <summary>
        /// These are wParam values of the registered message: SIGNAL carries the caller's Id in
        /// lParam, and INIT runs OnInitialize on the new thread.
        /// </summary>
        private const uint WCL_THREAD_SIGNAL = 1;
        private const uint WCL_THREAD_INIT = 2;
        /// <summary>
        /// A registered message gives a number that does not collide with other window messages.
        /// </summary>
        private const string WCL_THREAD_MESSAGE = "WCL_THREAD_MESSAGE";

        private Object FCS;

        private uint FMsg;
        private System.Threading.Thread FThread;
        private IntPtr FThreadInitEvent;
        private int FThreadInitResult;

        private IntPtr FWnd;
        private IntPtr FOldWndProc;
        private wclUser32.WindowProc FWndProc;

        //!!  all thread callbacks and events always called/fired in thread context

        //Handles the main thread process
        private void ThreadProc()
        {
            // Runs on the worker thread. It creates the message window, posts INIT to itself, and
            // pumps messages until WM_CLOSE leads to WM_QUIT.
            FThreadInitResult = 0;
            
            FMsg = wclUser32.RegisterWindowMessage(WCL_THREAD_MESSAGE);
            if (FMsg == 0)
                FThreadInitResult = wclCommonError.WCL_E_REG_CALL_SIGNAL_MSG_FAIL;
            else
            {
                //create invisible window for processing messages
                FWnd = wclUser32.wclCreateWindow("WindowForMessage");
                if (FWnd == IntPtr.Zero)
                {
                    FMsg = 0;
                    FThreadInitResult = wclCommonError.WCL_E_THREAD_WINDOW_CANT_CREATE;
                }
                else
                {
                    //subclasses window
                    FWndProc = new wclUser32.WindowProc(WndProc);
                    FOldWndProc = wclUser32.SetWindowLong(FWnd, wclUser32.GWL_WNDPROC, Marshal.GetFunctionPointerForDelegate(FWndProc));
                }
            }

            // Run waits on this event, so every early exit must set it before returning.
            if (FThreadInitResult != 0)
            {
                //error during window initialization 
                wclWinAPI.SetEvent(FThreadInitEvent);
                return;
            }

            //alert for initialization
            wclUser32.PostMessage(FWnd, FMsg, new IntPtr(WCL_THREAD_INIT), IntPtr.Zero);

            wclUser32.MSG Msg;
            while (wclUser32.GetMessage(out Msg, IntPtr.Zero, 0, 0))
            {
                wclUser32.TranslateMessage(ref Msg);
                wclUser32.DispatchMessage(ref Msg);
            }
        }

        //window procedure, handles InternalMsg
        private IntPtr WndProc(IntPtr hwnd, uint uMsg, IntPtr wParam, IntPtr lParam)
        {
            switch (uMsg)
            {
                case wclUser32.WM_CLOSE:
                    // OnTerminate runs on the worker thread before the window is destroyed, so
                    // overrides can still rely on the thread.
                    OnTerminate();
                    //close window and finishes thread
                    wclUser32.wclDestroyWindow(FWnd);
                    break;

                case wclUser32.WM_DESTROY:
                    //destroy subclass window
                    wclUser32.SetWindowLong(FWnd, wclUser32.GWL_WNDPROC, FOldWndProc);
                    FOldWndProc = IntPtr.Zero;
                    FWndProc = null;
                    FMsg = 0;
                    FWnd = IntPtr.Zero;
                    wclUser32.PostQuitMessage(0);
                    break;

                default:    //only process defined messages
                    if (uMsg == FMsg)
                    {
                        switch ((uint)wParam.ToInt32())
                        {
                            case WCL_THREAD_SIGNAL:                                                                
                                OnSignal((uint)lParam.ToInt32());
                                break;

                            case WCL_THREAD_INIT:                                
                                if (!OnInitialize())
                                    FThreadInitResult = wclCommonError.WCL_E_THREAD_INIT_FAIL;
                                // The result is stored before the event is set, so Run reads the
                                // outcome of OnInitialize.
                                wclWinAPI.SetEvent(FThreadInitEvent);
                                break;
                        }
                    }
                    else
                        return wclUser32.DefWindowProc(hwnd, uMsg, wParam, lParam);
                    break;
            }
            return IntPtr.Zero;
        }

        //!!  all thread callbacks and events always called/fired in thread context

        /// <summary>The method called during the thread initialization.</summary>
        /// <remarks>
        ///   <para>An object that extends the <see cref="wclThread">wclThread</see> can override the method to performs the necessary initialization operation.</para>
        ///   <para>The method returns <b>true</b> by default.</para>
        /// </remarks>
        /// <returns>Should return <b>true</b> if the initialization operations required for the thread have been the correct, or <b>false</b> otherwise.</returns>
        protected virtual bool OnInitialize()
        {
            return true;
        }

        /// <summary>The method called during the thread reception of a signal.</summary>
        /// <param name="Id">A 32bit integer value with the identifier for the signal.</param>
        /// <remarks>
        ///   <para>An object that extends the <see cref="wclThread">wclThread</see> can override the method to performs the necessary operation in response to a signal.</para>
        /// </remarks>
        protected virtual void OnSignal(uint Id)
        {
        }

        /// <summary>The method called when the thread is going to finish.</summary>
        /// <remarks>
        ///   <para>An object that extends the <see cref="wclThread">wclThread</see> can override the method to performs the necessary operation when the thread is going to finish</para>
        /// </remarks>
        protected virtual void OnTerminate()
        {
        }

        //creates and initializes the object
        /// <summary>Creates a new instance of the <see cref="wclThread">wclThread</see> object.</summary>
        public wclThread()
        {
            FCS = new Object();
#pragma warning disable 414
            FMsg = 0;
            FThread = null;
            FThreadInitEvent = IntPtr.Zero;
            FThreadInitResult = 0;
            FWnd = IntPtr.Zero;
            FOldWndProc = IntPtr.Zero;
            FWndProc = null;
#pragma warning restore 414
        }

        //releases allocated resources
        /// <summary>Destroys an instance of the <see cref="wclThread">wclThread</see> object.</summary>
        ~wclThread()
        {
            Terminate();
            FCS = null;
        }

        /// <summary>Creates the object thread.</summary>
        /// <returns>Return zero on succesfull, or a wclMessaging error code if an error occurred.</returns>
        public int Run()
        {            
            // FCS makes Run, Terminate and Signal mutually exclusive. Terminate called from
            // OnSignal on the worker thread would deadlock in Join.
            lock (FCS)
            {
                if (Running)
                    return wclCommonError.WCL_E_THREAD_ALREADY_STARTED;
                //creates event of notificationl
                FThreadInitEvent = wclWinAPI.CreateEvent(
                    IntPtr.Zero, true, false, null);    //event is non signaled
                if (FThreadInitEvent == IntPtr.Zero)
                    return wclCommonError.WCL_E_CANT_CREATE_EVENT;
                int Result = 0;

                try
                {
                    FThread = new System.Threading.Thread(new System.Threading.ThreadStart(ThreadProc));
                }
                catch
                {
                    FThread = null;
                }

                if (FThread == null)
                    Result = wclCommonError.WCL_E_CANT_START_THREAD;
                else
                {
                    //starts thread
                    FThread.Start();
                    //waits until thread finish initializing
                    wclWinAPI.WaitForSingleObject(FThreadInitEvent, uint.MaxValue);
                    // When OnInitialize failed, the window and message loop are still alive, so
                    // WM_CLOSE is posted to end them before Join.
                    if (FThreadInitResult != 0)
                    {
                        if (FWnd != IntPtr.Zero)
                        {
                            // FWnd is zero when window creation failed, and in that case
                            // ThreadProc has already returned.
                            wclUser32.PostMessage(FWnd, wclUser32.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                        }
                        FThread.Join();
                        FThread = null;
                    }
                    Result = FThreadInitResult;
                }
                wclWinAPI.CloseHandle(FThreadInitEvent);
                FThreadInitEvent = IntPtr.Zero;
                return Result;
            }
        }

        /// <summary>Terminates the thread.</summary>
        /// <returns>Return zero on succesfull, or a wclMessaging error code if an error occurred.</returns>
        public int Terminate()
        {
            lock (FCS)
            {
                // Returns an error when the thread was never started or was already terminated;
                // the finalizer ignores that result.
                if (!Running)
                    return wclCommonError.WCL_E_THREAD_NOT_CREATED;
                //terminates the thread
                wclUser32.PostMessage(FWnd, wclUser32.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                FThread.Join();
                FThread = null;
                return 0;
            }
        }

        /// <summary>Signals to the thread.</summary>
        /// <param name="Id">A 32bit integer with the signal identifier.</param>
        /// <returns>Return zero on succesfull, or a wclMessaging error code if an error occurred.</returns>
        public int Signal(uint Id)
        {
            //post as messages to the thread
            lock (FCS)
            {
                if (!Running)
                    return wclCommonError.WCL_E_THREAD_NOT_CREATED;
                // lParam carries Id, which WndProc reads back as uint and passes to OnSignal on
                // the worker thread. It goes as an int, so an Id above int.MaxValue survives
                // ToInt32 there instead of overflowing.
                if (!wclUser32.PostMessage(FWnd, FMsg, new IntPtr(WCL_THREAD_SIGNAL),
                    new IntPtr((int)Id)))
                {
                    return wclCommonError.WCL_E_CANT_POST_THREAD_MESSAGE;
                }
                return 0;
            }
        }

        /// <summary>Gets if the thread is running.</summary>
        /// <returns>Returns <b>true</b> if the thread is running, or <b>false</b> otherwise.</returns>
        public bool Running
        {
            get
            {
                lock (FCS)
                {
                    // FThread is set only between a successful Run and Terminate; Run clears it
                    // again when initialization fails.
                    return FThread != null;
                }
            }
        }
    }
}
