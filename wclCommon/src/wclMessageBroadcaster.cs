using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace wclCommon
{
    /// <summary>A class that provides message distribution through the <see cref="wclMessageReceiver">wclMessageReceiver</see> object.</summary>
    /// <remarks>
    ///   <para>Normally, there is no need to manually be managed with the object, it is managed by the classes that implement the object to distribut or handle messages.</para>
    ///   <block type="note"><para>The object works only on Windows 2000 or later operating systems.</para></block>
    /// </remarks>    
    public class wclMessageBroadcaster : IDisposable
    {
        /// <summary>
        /// Every Subscribe, Unsubscribe, Broadcast and SetSyncMethod call opens this named mutex,
        /// so all of them in the process share one lock on the singleton and RefCnt.
        /// </summary>
        private const string WCL_MESSAGE_BROADCASTER_MUTEX = "WCL_MESSAGE_BROADCASTER_MUTEX";
        
        //receivers handling
        private bool FDisposed;
        private List<wclMessageReceiver> FReceivers;
        private Object FReceiversCS;

        //device notifications handling
        private IntPtr FCfgMgrDll;
        /// <summary>
        /// Kept in a field so the delegate handed to CM_Register_Notification is not collected
        /// while cfgmgr32 can still call it.
        /// </summary>
        private wclCfgMgr.PCM_NOTIFY_CALLBACK FCb;
        private wclCfgMgr.PCM_Register_Notification FCM_Register_Notification;
        private wclCfgMgr.PCM_Unregister_Notification FCM_Unregister_Notification;
        private wclCfgMgr.PCM_Locate_DevNode FCM_Locate_DevNode;
        private wclCfgMgr.PCM_Get_DevNode_Property FCM_Get_DevNode_Property;

        private IntPtr FDevNotify;

        //thread handling
        private System.Threading.Thread FThread;
        private IntPtr FThreadEvent;
        private IntPtr FWnd;
        private IntPtr FOldWndProc;
        /// <summary>
        /// Kept in a field because the window holds only a raw function pointer to this delegate;
        /// if it were collected, the next window message would call freed code.
        /// </summary>
        private wclUser32.WindowProc FWndProc;
        private int FError;

        /// <summary>
        /// Created by the first successful Subscribe and disposed when RefCnt drops back to zero in
        /// Unsubscribe or Broadcast.
        /// </summary>
        private static wclMessageBroadcaster Broadcaster = null;     //a singleton object
        /// <summary>
        /// Counts subscribed receivers plus Broadcast calls in progress, so the broadcaster is not
        /// disposed while a Broadcast is still posting to receivers.
        /// </summary>
        private static int RefCnt = 0;
        internal static wclMessageSynchronizationKind SyncMethod = wclMessageSynchronizationKind.Normal;

        /// <summary>
        /// Runs on a cfgmgr32 notification thread. It rebuilds the DEV_BROADCAST_DEVICEINTERFACE
        /// that RegisterDeviceNotification would deliver and sends it to the window passed as
        /// Context, so WndProc handles both paths the same way.
        /// </summary>
        private uint DeviceChangeNotification(IntPtr hNotify, 
            IntPtr Context, wclCfgMgr.CM_NOTIFY_ACTION Action, 
            IntPtr pEventData, uint EventDataSize)
        {
            // Only arrival and removal of interfaces are forwarded; every other action is ignored
            // and still reports success.
            if ((Action == wclCfgMgr.CM_NOTIFY_ACTION.CM_NOTIFY_ACTION_DEVICEINTERFACEARRIVAL) ||
                (Action == wclCfgMgr.CM_NOTIFY_ACTION.CM_NOTIFY_ACTION_DEVICEINTERFACEREMOVAL))
            {
                IntPtr EventType;
                if (Action == wclCfgMgr.CM_NOTIFY_ACTION.CM_NOTIFY_ACTION_DEVICEINTERFACEARRIVAL)
                    EventType = new IntPtr(wclUser32.DBT_DEVICEARRIVAL);
                else
                    EventType = new IntPtr(wclUser32.DBT_DEVICEREMOVECOMPLETE);

                wclCfgMgr.CM_NOTIFY_EVENT_DATA Data = new wclCfgMgr.CM_NOTIFY_EVENT_DATA(pEventData, EventDataSize);

                uint Size = (uint)Marshal.SizeOf(typeof(wclUser32.DEV_BROADCAST_DEVICEINTERFACE));
                IntPtr Buf = wclHelpers.AllocHGlobal((Int32)Size);
                if (Buf != IntPtr.Zero)
                {
                    wclUser32.DEV_BROADCAST_DEVICEINTERFACE Info = new wclUser32.DEV_BROADCAST_DEVICEINTERFACE();
                    Info.dbcc_size = Size;
                    Info.dbcc_devicetype = wclUser32.DBT_DEVTYP_DEVICEINTERFACE;
                    Info.dbcc_classguid = Data.ClassGuid;
                    Info.dbcc_name = Data.SymbolicLink;
                    Marshal.StructureToPtr(Info, Buf, false);
                    // SendMessage blocks until WndProc has read Buf, so freeing it right after the
                    // call is valid.
                    wclUser32.SendMessage(Context, wclUser32.WM_DEVICECHANGE, EventType, Buf);
                    Marshal.FreeHGlobal(Buf);
                }                
            }
            // CR_SUCCESS is returned even when the buffer cannot be allocated, so in that case the
            // event is dropped without any error.
            return wclCfgMgr.CR_SUCCESS;
        }

        /// <summary>
        /// Frees cfgmgr32 if it was loaded and clears every delegate taken from it. After this call
        /// FCfgMgrDll is zero, and the WM_DESTROY handler reads that as "use
        /// UnregisterDeviceNotification".
        /// </summary>
        private void InitCfgMgrPointers()
        {
            if (FCfgMgrDll != IntPtr.Zero)
            {
                wclWinAPI.FreeLibrary(FCfgMgrDll);
                FCfgMgrDll = IntPtr.Zero;
            }

            FCb = null;
            FCM_Register_Notification = null;
            FCM_Unregister_Notification = null;
            FCM_Locate_DevNode = null;
            FCM_Get_DevNode_Property = null;
        }

        /// <summary>
        /// Enumerates every device that exposes interfaces of IntfClass and returns the class of
        /// the one whose upper-cased instance ID equals DevName. DevName must already be upper case
        /// for a match to be found.
        /// </summary>
        private bool GetDevClassSetupApi(Guid IntfClass, String DevName, 
            out Guid DevClass)
        {
            DevClass = Guid.Empty;

            IntPtr Info = wclSetupApi.SetupDiGetClassDevs(ref IntfClass, 
                DevName, IntPtr.Zero, wclSetupApi.DIGCF_ALLCLASSES | 
                wclSetupApi.DIGCF_DEVICEINTERFACE);
            if (Info == wclWinAPI.INVALID_HANDLE_VALUE)
                return false;

            bool Result = false;
            wclSetupApi.SP_DEVINFO_DATA DevInfo = new wclSetupApi.SP_DEVINFO_DATA();
            DevInfo.cbSize = (uint)Marshal.SizeOf(typeof(wclSetupApi.SP_DEVINFO_DATA));
            // Enumeration stops when SetupDiEnumDeviceInfo returns false at the end of the list;
            // if no instance ID matches, the result is false.
            for (uint i = 0; wclSetupApi.SetupDiEnumDeviceInfo(Info, i, ref DevInfo); i++)
            {
                uint RequiredSize = 0;
                // The capacity is 255 characters while 510 is passed as the size; the two agree
                // only if the size is read as bytes of UTF-16.
                StringBuilder InstanceID = new StringBuilder(255);
                if (wclSetupApi.SetupDiGetDeviceInstanceId(
                    Info, ref DevInfo, InstanceID, 
                    510, ref RequiredSize))
                {
                    if (InstanceID.ToString().ToUpper() == DevName)
                    {
                        DevClass = DevInfo.ClassGuid;
                        Result = true;
                        break;
                    }
                }
            }

            wclSetupApi.SetupDiDestroyDeviceInfoList(Info);

            return Result;
        }

        /// <summary>
        /// Used on Windows IoT in place of SetupAPI. It looks up the devnode, phantom nodes
        /// included, and reads DEVPKEY_Device_ClassGuid into a buffer the size of a Guid.
        /// </summary>
        private bool GetDevClassCfgMgrApi(String DevName,
            out Guid DevClass)    
        {
            DevClass = Guid.Empty;

            uint Size = (uint)Marshal.SizeOf(typeof(Guid));
            IntPtr buf = wclHelpers.AllocHGlobal((Int32)Size);
            if (buf == IntPtr.Zero)
                return false;
                                    
            uint Node;
            UInt32 cr;

            cr = FCM_Locate_DevNode(out Node, DevName,
                wclCfgMgr.CM_LOCATE_DEVNODE_PHANTOM);
            if (cr == wclCfgMgr.CR_SUCCESS)
            {
                uint PropType = 0;
                cr = FCM_Get_DevNode_Property(Node, 
                    ref wclCfgMgr.DEVPKEY_Device_ClassGuid, ref PropType, 
                    buf, ref Size, 0);
                if (cr == wclCfgMgr.CR_SUCCESS)
                {
                    DevClass = (Guid)Marshal.PtrToStructure(buf, typeof(Guid));
                }
            }

            Marshal.FreeHGlobal(buf);
            // cr holds the result of whichever call ran last, so a failed locate or a failed
            // property read both give false.
            return (cr == wclCfgMgr.CR_SUCCESS);
        }

        //!!  all thread callbacks and events always called/fired in wclMessageBroadcaster thread context


        private IntPtr WndProc(IntPtr hwnd, uint uMsg, IntPtr wParam, IntPtr lParam)
        {
            // Device and shutdown messages arrive on the broadcaster thread, because that thread
            // created FWnd.
            wclUser32.DEV_BROADCAST_DEVICEINTERFACE Info;
            switch (uMsg)
            {
                case wclUser32.WM_CLOSE:
                    // Destroying the window produces WM_DESTROY, which does the real cleanup and
                    // ends the message loop.
                    wclUser32.wclDestroyWindow(FWnd);
                    break;

                case wclUser32.WM_DESTROY:
                    if (FDevNotify != IntPtr.Zero)
                    {
                        // A non-zero DLL handle means the registration was made through
                        // CM_Register_Notification, so it must be removed with the matching
                        // cfgmgr32 call.
                        if (FCfgMgrDll != IntPtr.Zero)
                        {
                            FCM_Unregister_Notification(FDevNotify);
                            InitCfgMgrPointers();
                        }
                        else
                        {
                            wclUser32.UnregisterDeviceNotification(FDevNotify);
                        }
                        FDevNotify = IntPtr.Zero;
                    }
                    // The original window procedure is put back before FWndProc is cleared, so the
                    // window never calls a delegate that has been released.
                    wclUser32.SetWindowLong(FWnd, wclUser32.GWL_WNDPROC, FOldWndProc);
                    FOldWndProc = IntPtr.Zero;
                    FWndProc = null;
                    FWnd = IntPtr.Zero;
                    // Makes GetMessage return false, which ends ThreadProc so that Dispose's Join
                    // can return.
                    wclUser32.PostQuitMessage(0);
                    break;

                case wclUser32.WM_DEVICECHANGE:
                    if ((wParam.ToInt32() == wclUser32.DBT_DEVICEARRIVAL) ||
                        (wParam.ToInt32() == wclUser32.DBT_DEVICEREMOVECOMPLETE))
                    {
                        // Only the header is read first, because lParam may point to other
                        // DEV_BROADCAST structures; the full interface struct is read only after
                        // dbch_devicetype confirms the type.
                        wclUser32.DEV_BROADCAST_HDR Header = (wclUser32.DEV_BROADCAST_HDR)
                            Marshal.PtrToStructure(lParam, typeof(wclUser32.DEV_BROADCAST_HDR));
                        if (Header.dbch_devicetype == wclUser32.DBT_DEVTYP_DEVICEINTERFACE)
                        {
                            Info = (wclUser32.DEV_BROADCAST_DEVICEINTERFACE)
                                Marshal.PtrToStructure(lParam, typeof(wclUser32.DEV_BROADCAST_DEVICEINTERFACE));

                            bool Arrived = (wParam.ToInt32() == wclUser32.DBT_DEVICEARRIVAL);
                            Guid IntfClass = Info.dbcc_classguid;
                            String DevName = Info.dbcc_name;
                            // This turns a symbolic link into an instance ID. For example,
                            // "\\?\USB#VID_1&PID_2#5&abc#{guid}" loses its first four characters,
                            // then the last '#' and everything after it, and becomes
                            // "USB\VID_1&PID_2\5&ABC". If there is no '#', the name keeps its
                            // casing.
                            if (DevName.Length > 4)
                            {
                                DevName = DevName.Substring(4, DevName.Length - 4);
                                if (DevName.Length > 1)
                                {
                                    int Pos = DevName.LastIndexOf('#');
                                    if (Pos > -1)
                                    {
                                        DevName = DevName.Substring(0, Pos);
                                        DevName = DevName.Replace('#', '\\');
                                        DevName = DevName.ToUpper();
                                    }
                                }
                            }

                            Guid DevClass;
                            bool Res;
                            if (wclOsVersion.IsWinIot)
                                Res = GetDevClassCfgMgrApi(DevName, out DevClass);
                            else
                                Res = GetDevClassSetupApi(IntfClass, DevName, out DevClass);

                            // A device whose class cannot be resolved is not broadcast at all;
                            // removed devices can still be found because CM_LOCATE_DEVNODE_PHANTOM
                            // is used and SetupAPI is called without DIGCF_PRESENT.
                            if (Res)
                            {
                                wclHardwareChangeMessage m = new wclHardwareChangeMessage(IntfClass,
                                    DevClass, DevName, Arrived);
                                Broadcast(m);
                                // The broadcaster releases its own reference once every receiver
                                // has been posted the message.
                                m.Release();
                            }
                        }
                    }
                    break;

                default:
                    return wclUser32.DefWindowProc(hwnd, uMsg, wParam, lParam);
            }
            return IntPtr.Zero;
        }

        //!!  all thread callbacks and events always called/fired in wclMessageBroadcaster thread context
        private void ThreadProc()
        {
            // Runs on the broadcaster thread. It creates the hidden window, registers for device
            // notifications, signals FThreadEvent with the outcome in FError, then pumps messages
            // until WM_DESTROY.
            FWnd = wclUser32.wclCreateWindow("WindowForMessage");
            if (FWnd == IntPtr.Zero)
            {
                FError = wclMessageError.WCL_E_WINDOW_CANT_CREATED;
            }
            else
            {
                // Windows IoT takes the cfgmgr32 callback path, with every entry point loaded at
                // run time. Other systems register the window with RegisterDeviceNotification.
                if (wclOsVersion.IsWinIot)
                {
                    FCfgMgrDll = wclWinAPI.LoadLibrary("cfgmgr32.dll");
                    if (FCfgMgrDll != IntPtr.Zero)
                    {
                        FCM_Register_Notification = (wclCfgMgr.PCM_Register_Notification)wclWinAPI.GetProcAddress(
                            FCfgMgrDll, "CM_Register_Notification", 
                            typeof(wclCfgMgr.PCM_Register_Notification));
                        FCM_Unregister_Notification = (wclCfgMgr.PCM_Unregister_Notification)wclWinAPI.GetProcAddress(
                            FCfgMgrDll, "CM_Unregister_Notification",
                            typeof(wclCfgMgr.PCM_Unregister_Notification));
                        FCM_Locate_DevNode = (wclCfgMgr.PCM_Locate_DevNode)wclWinAPI.GetProcAddress(
                            FCfgMgrDll, "CM_Locate_DevNodeW",
                            typeof(wclCfgMgr.PCM_Locate_DevNode));
                        FCM_Get_DevNode_Property = (wclCfgMgr.PCM_Get_DevNode_Property)wclWinAPI.GetProcAddress(
                            FCfgMgrDll, "CM_Get_DevNode_PropertyW",
                            typeof(wclCfgMgr.PCM_Get_DevNode_Property));
                        
                        // Registration is tried only when all four entry points resolved, because
                        // WndProc and WM_DESTROY call them without checking for null.
                        if ((FCM_Register_Notification != null) &&
                            (FCM_Unregister_Notification != null) && (FCM_Locate_DevNode != null) &&
                            (FCM_Get_DevNode_Property != null))
                        {
                            wclCfgMgr.CM_NOTIFY_FILTER Filter = new wclCfgMgr.CM_NOTIFY_FILTER();
                            Filter.cbSize = (uint)Marshal.SizeOf(typeof(wclCfgMgr.CM_NOTIFY_FILTER));
                            Filter.Flags = wclCfgMgr.CM_NOTIFY_FILTER_FLAG_ALL_INTERFACE_CLASSES;

                            FCb = new wclCfgMgr.PCM_NOTIFY_CALLBACK(DeviceChangeNotification);
                            if (FCM_Register_Notification(ref Filter, FWnd, FCb, out FDevNotify) !=
                                wclCfgMgr.CR_SUCCESS)
                            {
                                FDevNotify = IntPtr.Zero;
                            }
                        }

                        // If registration failed, the DLL is unloaded, so FCfgMgrDll stays
                        // non-zero only while a cfgmgr32 registration is active.
                        if (FDevNotify == IntPtr.Zero)
                        {
                            InitCfgMgrPointers();
                        }
                    }
                }
                else
                {
                    wclUser32.DEV_BROADCAST_DEVICEINTERFACE Info = new wclUser32.DEV_BROADCAST_DEVICEINTERFACE();
                    Info.dbcc_size = (uint)Marshal.SizeOf(Info);
                    Info.dbcc_devicetype = wclUser32.DBT_DEVTYP_DEVICEINTERFACE;
                    IntPtr Buf = wclHelpers.AllocHGlobal(Marshal.SizeOf(Info));
                    if (Buf == IntPtr.Zero)
                    {
                        FError = wclMessageError.WCL_E_HARDWARE_NOTIFY;
                    }
                    else
                    {
                        Marshal.StructureToPtr(Info, Buf, false);
                        FDevNotify = wclUser32.RegisterDeviceNotification(FWnd, Buf, wclUser32.DEVICE_NOTIFY_ALL_INTERFACE_CLASSES);
                        Marshal.FreeHGlobal(Buf);
                    }
                }

                // Without a device registration the broadcaster cannot do anything, so the window
                // is destroyed and an error is reported.
                if (FDevNotify == IntPtr.Zero)
                {
                    wclUser32.wclDestroyWindow(FWnd);
                    FWnd = IntPtr.Zero;
                    FError = wclMessageError.WCL_E_HARDWARE_NOTIFY_FAIL;
                }
                else
                {
                    // The window is subclassed only after registration has succeeded; until then,
                    // messages to it go to its default procedure.
                    FWndProc = new wclUser32.WindowProc(WndProc);
                    FOldWndProc = wclUser32.SetWindowLong(FWnd, wclUser32.GWL_WNDPROC, Marshal.GetFunctionPointerForDelegate(FWndProc));
                    FError = 0;
                }
            }
            // FError must be set before this point, because the constructor reads it as soon as
            // the wait ends.
            wclWinAPI.SetEvent(FThreadEvent);
            // On failure no message loop runs and the thread ends, which lets the constructor Join
            // it.
            if (FError == 0)
            {
                wclUser32.MSG Msg;
                while (wclUser32.GetMessage(out Msg, IntPtr.Zero, 0, 0))
                {
                    wclUser32.TranslateMessage(ref Msg);
                    wclUser32.DispatchMessage(ref Msg);
                }
            }
        }

        //add a 'Receiver' to the receivers list
        //!!  all thread callbacks and events always called/fired in wclMessageBroadcaster thread context
        private int InternalSubscribe(wclMessageReceiver Receiver)
        {
            lock (FReceiversCS)
            {
                // A receiver already in the list is rejected, so each receiver is counted once in
                // RefCnt.
                if (FReceivers.IndexOf(Receiver) > -1)
                    return wclMessageError.WCL_E_RECEIVER_ALREADY_SUBSCRIBED;
                FReceivers.Add(Receiver);
                return 0;
            }
        }

        //removes a 'Receiver' from the receivers list
        //!!  all thread callbacks and events always called/fired in wclMessageBroadcast thread context
        private int InternalUnsubscribe(wclMessageReceiver Receiver)
        {
            lock (FReceiversCS)
            {
                int Index = FReceivers.IndexOf(Receiver);
                if (Index == -1)
                    return wclMessageError.WCL_E_RECEIVER_NOT_SUBSCRIBED;
                FReceivers.RemoveAt(Index);
                return 0;
            }
        }

        //creates a new broadcast object
        //!!  only call when GlobalCS is locked
        private static int CreateBroadcaster()
        {
            // Construction blocks until the thread has started and registered, and any failure is
            // returned through FError.
            Broadcaster = new wclMessageBroadcaster();
            return Broadcaster.FError;
        }

        //deletes a created broadcast object
        //!!  only call when GlobalCS is locked
        private static void DeleteBroadcaster()
        {
            // Called after a failed construction as well, so it must cope with an object whose
            // thread never started.
            Broadcaster.Dispose();
            Broadcaster = null;
        }

        //subscribe to a Receiver
        internal static int Subscribe(wclMessageReceiver Receiver)
        {
            //check incoming parameters
            if (Receiver == null)
                return wclMessageError.WCL_E_INCORRECT_FUNC_ARGS;

            //lock
            IntPtr GlobalMutex = wclHelpers.CreateMutex(WCL_MESSAGE_BROADCASTER_MUTEX, true, false);
            // CreateMutex may open an existing mutex without taking ownership, so the code always
            // waits on it explicitly afterwards.
            if (GlobalMutex == IntPtr.Zero)
                return wclMessageError.WCL_E_CANT_CREATE_MUTEX;
            int Result = 0;
            wclWinAPI.WaitForSingleObject(GlobalMutex, uint.MaxValue);

            //create broadcast object 
            if (Broadcaster == null)
            {
                Result = CreateBroadcaster();
                // A broadcaster that failed to initialize is dropped at once, so the next
                // Subscribe tries again from scratch.
                if (Result != 0)
                    DeleteBroadcaster();
            }

            if (Result == 0)
            {
                //call 'Subscribe'
                Result = Broadcaster.InternalSubscribe(Receiver);
                if (Result == 0)
                {
                    RefCnt++;
                }
                else if (RefCnt == 0)
                {
                    //delete broadcast object
                    DeleteBroadcaster();
                }
            }
            wclWinAPI.ReleaseMutex(GlobalMutex);

            //unlock
            wclWinAPI.CloseHandle(GlobalMutex);
            return Result;
        }

        //unsubscribe from a Receiver
        internal static int Unsubscribe(wclMessageReceiver Receiver)
        {
            //check incoming parameters
            if (Receiver == null)
                return wclMessageError.WCL_E_INCORRECT_FUNC_ARGS;

            //lock
            IntPtr GlobalMutex = wclHelpers.CreateMutex(WCL_MESSAGE_BROADCASTER_MUTEX, true, false);
            if (GlobalMutex == IntPtr.Zero)
                return wclMessageError.WCL_E_CANT_CREATE_MUTEX;
            wclWinAPI.WaitForSingleObject(GlobalMutex, uint.MaxValue);

            int Result = 0;
            wclMessageBroadcaster DisposeObject = null;
            if (Broadcaster == null)
                Result = wclMessageError.WCL_E_BROADCASTER_ALREADY_DESTROYED;
            else if (RefCnt <= 0)
            {
                // A live broadcaster with a count of zero or below is an inconsistent state; the
                // count is reset to one so that a later Unsubscribe can release it.
                RefCnt = 1;
                Result = wclMessageError.WCL_E_BROADCASTER_REF_COUNT_ILLEGAL;
            }
            else
            {
                //call 'Unsubscribe'
                Result = Broadcaster.InternalUnsubscribe(Receiver);
                if (Result == 0)
                {
                    RefCnt--; //decrement counter
                    if (RefCnt == 0)
                    {
                        // The broadcaster is detached while the mutex is held but disposed after
                        // release, because Dispose joins its thread and that thread's WndProc
                        // calls Broadcast, which needs the same mutex.
                        DisposeObject = Broadcaster;
                        Broadcaster = null;
                    }                   
                }
            }

            //unlock
            wclWinAPI.ReleaseMutex(GlobalMutex);
            wclWinAPI.CloseHandle(GlobalMutex);

            // Disposal happens outside the lock, for the same reason.
            if (DisposeObject != null)
                DisposeObject.Dispose();
            return Result;
        }

        //add a 'Message' to the messages queue
        //!!  called in clients thread context, so FReceivers can't be modified
        private void InternalBroadcast(wclMessage Message)
        {
            //post 'Message' to all 'Receivers'
            lock (FReceiversCS)
            {
                // Each receiver is posted the message under FReceiversCS, so subscribing or
                // unsubscribing waits until every post has been made. A copy is walked, because a
                // Normal receiver that closes in its handler changes the list in this same thread.
                foreach (wclMessageReceiver r in FReceivers.ToArray())
                    r.Post(Message, false);
            }
        }

        /// <summary>
        /// Safe to call more than once. Closing the window ends the thread's message loop, and Join
        /// waits for WM_DESTROY cleanup before the receiver list is cleared. On the broadcaster
        /// thread itself (the last reference dropped by a Broadcast that WndProc started) there is
        /// no Join: the loop runs WM_CLOSE and ends once WndProc returns.
        /// </summary>
        private void Dispose(bool Disposing)
        {
            if (FDisposed)
                return;

            if (FThread != null)
            {
                // WM_CLOSE is posted, not sent, so the close runs on the broadcaster thread that
                // owns FWnd.
                wclUser32.PostMessage(FWnd, wclUser32.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                if (FThread != System.Threading.Thread.CurrentThread)
                    FThread.Join();     //wait until the thread closes
                FThread = null;
            }

            // Only an explicit Dispose clears the receiver list; from the finalizer, FReceivers
            // may already have been collected.
            if (Disposing)
            {
                //Clean up
                FReceiversCS = null;
                FReceivers.Clear();
                FReceivers = null;
            }
            FDisposed = true;
        }

        //! create new object, called in context of the first <c>Subscribe</c> call
        //! called in clients thread context
        /// <summary>Creates a new instance of the object.</summary>
        public wclMessageBroadcaster ()
        {
            FDisposed = false;
            FReceivers = new List<wclMessageReceiver>();
            FReceiversCS = new Object();

            FCfgMgrDll = IntPtr.Zero;
            InitCfgMgrPointers();
            FDevNotify = IntPtr.Zero;
            FWndProc = null;
            FOldWndProc = IntPtr.Zero;

            // A manual-reset event with no name, used only for the start-up handshake with
            // ThreadProc.
            FThreadEvent = wclWinAPI.CreateEvent(
                IntPtr.Zero, true, false, null);    //event is non signaled
            if (FThreadEvent == IntPtr.Zero)
                FError = wclMessageError.WCL_E_CANT_CREATE_EVENT;
            else
            {
                FError = 0;

                try
                {
                    FThread = new System.Threading.Thread(new System.Threading.ThreadStart(ThreadProc));
                }
                catch
                {
                    FThread = null;
                }

                if (FThread == null)
                    FError = wclMessageError.WCL_E_CANT_START_THREAD;
                else
                {
                    //start thread
                    FThread.Start();
                    //waits until the thread create the broadcast window
                    wclWinAPI.WaitForSingleObject(FThreadEvent, uint.MaxValue);
                    // A failed thread has already returned from ThreadProc, so Join does not
                    // block.
                    if (FError != 0)
                    {
                        FThread.Join();
                        FThread = null;
                    }
                }
                // The event is needed only during construction and is closed on both the success
                // and the failure path.
                wclWinAPI.CloseHandle(FThreadEvent);
                FThreadEvent = IntPtr.Zero;
            }
        }

        //! destroy object, called in context of the last <c>Unsubscribe</c> call
        //! called in clients thread context
        /// <summary>Destroys an instance of the object.</summary>
        ~wclMessageBroadcaster()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);              
        }

        /// <summary>Sends a message to all the <see cref="wclMessageReceiver">wclMessageReceiver</see> objects subscribed.</summary>
        /// <param name="Message">A <see cref="wclMessage">wclMessage</see> object to be distributed.</param>
        /// <remarks>
        ///   <para>Use the method as a regular message broadcasting system.</para>
        /// </remarks>
        /// <returns>Returns zero on success, or a wclMessaging error code if an error occurred.</returns>
        public static int Broadcast(wclMessage Message)
        {
            if (Message == null)
                return wclMessageError.WCL_E_INCORRECT_FUNC_ARGS;

            IntPtr GlobalMutex = wclHelpers.CreateMutex(WCL_MESSAGE_BROADCASTER_MUTEX, true, false);
            if (GlobalMutex == IntPtr.Zero)
                return wclMessageError.WCL_E_CANT_CREATE_MUTEX;

            int Result;
            wclWinAPI.WaitForSingleObject(GlobalMutex, uint.MaxValue);
            if (Broadcaster == null)
                Result = wclMessageError.WCL_E_BROADCASTER_ALREADY_DESTROYED;
            else
            {
                Result = 0;
                // The count is raised before the mutex is released, so the broadcaster cannot be
                // disposed while InternalBroadcast runs outside the lock.
                RefCnt++;
            }
            wclWinAPI.ReleaseMutex(GlobalMutex);

            if (Result == 0)
            {
                Broadcaster.InternalBroadcast(Message);

                wclWinAPI.WaitForSingleObject(GlobalMutex, uint.MaxValue);
                wclMessageBroadcaster DisposeObject = null;
                RefCnt--;
                // If every receiver unsubscribed during the broadcast, this call holds the last
                // reference and disposes the broadcaster.
                if (RefCnt == 0)
                {
                    DisposeObject = Broadcaster;
                    Broadcaster = null;
                }
                wclWinAPI.ReleaseMutex(GlobalMutex);

                if (DisposeObject != null)
                    DisposeObject.Dispose();
            }
            wclWinAPI.CloseHandle(GlobalMutex);
            return Result;
        }

        //!!  all thread callbacks and events always called/fired in clients thread context

        /// <summary>Gets the synchronization method used for messages distribution.</summary>
        /// <returns>A <see cref="wclMessageSynchronizationKind">wclMessageSynchronizationKind</see> for the synchronization method.</returns>
        /// <remarks>
        ///   <para>When the method returns <b>wclMessageSynchronizationKind.Normal</b> the reception and the message processing takes place in the distributor thread context.</para>
        ///   <para>When the method returns <b>wclMessageSynchronizationKind.PostMessage</b> the reception and the message processing has been implemented through a Windows message. When the method <see cref="wclMessageBroadcaster.Broadcast">Broadcast</see> ends all the messages have already been processed.</para>
        ///   <para>When the method returns <b>wclMessageSynchronizationKind.Synchronize</b> the reception and the message processing has been implemented via a callback in the signatory thread. When the method <see cref="wclMessageBroadcaster.Broadcast">Broadcast</see> ends it's possible that not all the messages are processed, but in this case if a callback <see cref="wclMessage.OnMessage">OnMessage</see> is called to a <see cref="wclMessage">wclMessage</see> object, the <see cref="wclMessage">wclMessage</see> object will have been processed(for example, finalized if it must be).</para>
        ///   <para>When it's possible the distribution system call the event <see cref="wclMessage.OnMessage">OnMessage</see> of a <see cref="wclMessage">wclMessage</see> object, the thread where the call to the event is produced depends on the signatory method synchronization used.</para>
        /// </remarks>        
        public static wclMessageSynchronizationKind GetSyncMethod()
        {
            return SyncMethod;
        }

        /// <summary>Sets the synchronization method used for messages distribution.</summary>
        /// <param name="Kind">A <see cref="wclMessageSynchronizationKind">wclMessageSynchronizationKind</see> for the synchronization method.</param>        
        /// <remarks>
        ///   <para>When the method <see cref="wclMessageBroadcaster.Broadcast">Broadcast</see> is called, the current synchronization method is stored, so changes to the synchronization method can be used just for the next calls to <see cref="wclMessageBroadcaster.Broadcast">Broadcast</see>.</para>
        /// </remarks>
        /// <returns>Returns zero on success, or a wclMessaging error code if an error occurred.</returns>
        public static int SetSyncMethod(wclMessageSynchronizationKind Kind)
        {
            IntPtr GlobalMutex = wclHelpers.CreateMutex(WCL_MESSAGE_BROADCASTER_MUTEX, true, false);
            if (GlobalMutex == IntPtr.Zero)
                return wclMessageError.WCL_E_CANT_CREATE_MUTEX;

            int Result;
            wclWinAPI.WaitForSingleObject(GlobalMutex, uint.MaxValue);
            // The method can be changed only while no broadcaster exists, so every receiver of one
            // broadcaster uses the same method.
            if (Broadcaster != null)
                Result = wclMessageError.WCL_E_BROADCASTER_NOT_EMPTY;
            else
            {
                SyncMethod = Kind;
                Result = 0;
            }
            wclWinAPI.ReleaseMutex(GlobalMutex);

            wclWinAPI.CloseHandle(GlobalMutex);
            return Result;
        }
    }
}
