/*
 * Exercises wclThread, wclMessageBroadcaster and wclMessageReceiver from outside. A recording
 * thread subclass checks which thread runs each hook. Receivers that feed blocking collections let
 * the test thread wait for deliveries made on other threads. Device changes come from rewriting a
 * device file in the working directory, one line per plugged interface holding its symbolic link
 * and, optionally, its device class.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using wclCommon;
using Xunit;

// The broadcaster is one per process, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class wclCommonTests
{
    private const string USB_LINK = @"\\?\USB#VID_0483&PID_DF11#6&1a2b3c4d&0&1#{a5dcbf10-6530-11d2-901f-00c04fb951ed}";
    private static readonly Guid USB_INTF = new Guid("a5dcbf10-6530-11d2-901f-00c04fb951ed");
    private static readonly Guid USB_CLASS = new Guid("36fc9e60-c465-11cf-8056-444553540000");
    /// <summary>The device file line that plugs the USB device with its class.</summary>
    private static readonly string USB_LINE = USB_LINK + " {" + USB_CLASS + "}\n";
    /// <summary>
    /// Milliseconds any wait may take before a test fails.
    /// </summary>
    private const int WAIT = 5000;
    /// <summary>The device file that the stand-in reads, in the current directory.</summary>
    private static readonly string DEVICES = Path.Combine(Directory.GetCurrentDirectory(), "devices.txt");

    /// <summary>Records the thread and arguments of each hook.</summary>
    private class TestThread : wclThread
    {
        /// <summary>
        /// Set to false to make the next Run fail in OnInitialize.
        /// </summary>
        public bool InitResult = true;
        public int InitThread;
        public int TerminateThread;
        public List<int> SignalThreads = new List<int>();
        public List<uint> Signals = new List<uint>();
        public wclMessageReceiver Receiver;

        protected override bool OnInitialize()
        {
            InitThread = Environment.CurrentManagedThreadId;
            // Opened here on the worker, so the windowed kinds deliver to this thread.
            if (Receiver != null)
                Receiver.Open();
            return InitResult;
        }

        protected override void OnSignal(uint Id)
        {
            SignalThreads.Add(Environment.CurrentManagedThreadId);
            Signals.Add(Id);
        }

        protected override void OnTerminate()
        {
            TerminateThread = Environment.CurrentManagedThreadId;
            if (Receiver != null)
                Receiver.Close();
        }
    }

    private static wclMessageReceiver Collect(BlockingCollection<wclMessage> Messages)
    {
        wclMessageReceiver Receiver = new wclMessageReceiver();
        // The handler may run on another thread; the blocking collection lets the test thread wait
        // for it.
        Receiver.OnMessage += (Sender, Message) => Messages.Add(Message);
        return Receiver;
    }

    [Fact]
    public void ThreadRunsEachHookOnItsWorkerThread()
    {
        TestThread Thread = new TestThread();
        Assert.Equal(0, Thread.Run());
        Assert.True(Thread.Running);
        Assert.Equal(0, Thread.Signal(1));
        // An Id with the high bit set still reaches OnSignal unchanged.
        Assert.Equal(0, Thread.Signal(0x80000001));
        Assert.Equal(0, Thread.Terminate());
        Assert.False(Thread.Running);

        Assert.NotEqual(Environment.CurrentManagedThreadId, Thread.InitThread);
        Assert.Equal(new uint[] { 1, 0x80000001 }, Thread.Signals);
        // Every signal and the terminate hook run on the one worker thread that ran OnInitialize.
        Assert.All(Thread.SignalThreads, Id => Assert.Equal(Thread.InitThread, Id));
        Assert.Equal(Thread.InitThread, Thread.TerminateThread);
    }

    [Fact]
    public void ThreadErrors()
    {
        TestThread Thread = new TestThread();
        // Before any Run there is no worker to signal or stop.
        Assert.Equal(wclCommonError.WCL_E_THREAD_NOT_CREATED, Thread.Signal(1));
        Assert.Equal(wclCommonError.WCL_E_THREAD_NOT_CREATED, Thread.Terminate());

        Assert.Equal(0, Thread.Run());
        Assert.Equal(wclCommonError.WCL_E_THREAD_ALREADY_STARTED, Thread.Run());
        Assert.Equal(0, Thread.Terminate());

        // After Terminate the same object can Run again; here OnInitialize returns false, so Run
        // fails and no thread is left running.
        Thread.InitResult = false;
        Assert.Equal(wclCommonError.WCL_E_THREAD_INIT_FAIL, Thread.Run());
        Assert.False(Thread.Running);
    }

    [Fact]
    public void BroadcastReachesEverySubscribedReceiverUntilTheLastCloses()
    {
        BlockingCollection<wclMessage> First = new BlockingCollection<wclMessage>();
        BlockingCollection<wclMessage> Second = new BlockingCollection<wclMessage>();
        wclMessageReceiver FirstReceiver = Collect(First);
        wclMessageReceiver SecondReceiver = Collect(Second);
        // Both receivers use the Normal kind, so Broadcast calls each handler before returning and
        // Take does not wait.
        Assert.Equal(0, FirstReceiver.Open());
        Assert.Equal(0, SecondReceiver.Open());

        wclMessage Message = new wclMessage();
        Assert.Equal(0, wclMessageBroadcaster.Broadcast(Message));
        Assert.Same(Message, First.Take());
        Assert.Same(Message, Second.Take());

        Assert.Equal(0, FirstReceiver.Close());
        // The same message can be broadcast again, and only receivers still subscribed get it.
        Assert.Equal(0, wclMessageBroadcaster.Broadcast(Message));
        Assert.Empty(First);
        Assert.Same(Message, Second.Take());

        // The last Close disposes the broadcaster.
        Assert.Equal(0, SecondReceiver.Close());
        Assert.Equal(wclMessageError.WCL_E_BROADCASTER_ALREADY_DESTROYED, wclMessageBroadcaster.Broadcast(Message));
    }

    [Fact]
    public void BroadcastErrors()
    {
        // Null is refused before any check for the broadcaster; no receiver is open at this point.
        Assert.Equal(wclMessageError.WCL_E_INCORRECT_FUNC_ARGS, wclMessageBroadcaster.Broadcast(null));

        wclMessageReceiver Receiver = new wclMessageReceiver();
        // With no receiver open there is no broadcaster, so even Close on a never-opened receiver
        // reports it gone.
        Assert.Equal(wclMessageError.WCL_E_BROADCASTER_ALREADY_DESTROYED, Receiver.Close());
        Assert.Equal(0, Receiver.Open());
        Assert.Equal(wclMessageError.WCL_E_RECEIVER_ALREADY_SUBSCRIBED, Receiver.Open());
        Assert.Equal(wclMessageError.WCL_E_BROADCASTER_NOT_EMPTY,
            wclMessageBroadcaster.SetSyncMethod(wclMessageSynchronizationKind.PostMessage));
        Assert.Equal(0, Receiver.Close());
        // The refused change left the kind as it was.
        Assert.Equal(wclMessageSynchronizationKind.Normal, wclMessageBroadcaster.GetSyncMethod());
    }

    [Theory]
    [InlineData(wclMessageSynchronizationKind.Normal)]
    [InlineData(wclMessageSynchronizationKind.PostMessage)]
    [InlineData(wclMessageSynchronizationKind.Synchronize)]
    public void EachSyncMethodDeliversInThePromisedThread(wclMessageSynchronizationKind Kind)
    {
        // Set while no receiver is open, as the broadcaster requires; the finally below restores
        // Normal so later tests start from the default.
        Assert.Equal(0, wclMessageBroadcaster.SetSyncMethod(Kind));
        try
        {
            int HandlerThread = 0;
            bool Returned = false;
            bool HandledBeforeReturn = false;
            ManualResetEventSlim Handled = new ManualResetEventSlim();
            TestThread Thread = new TestThread();
            Thread.Receiver = new wclMessageReceiver();
            Thread.Receiver.OnMessage += (Sender, Message) =>
            {
                HandlerThread = Environment.CurrentManagedThreadId;
                // True when the handler runs before Broadcast has returned to the test thread.
                HandledBeforeReturn = !Volatile.Read(ref Returned);
                Handled.Set();
            };
            Assert.Equal(0, Thread.Run());

            wclMessage Sent = new wclMessage();
            Assert.Equal(0, wclMessageBroadcaster.Broadcast(Sent));
            Volatile.Write(ref Returned, true);
            // The creator's reference is released after Broadcast; a queued copy keeps its own
            // reference until handled.
            Sent.Release();
            Assert.True(Handled.Wait(WAIT));
            Assert.Equal(0, Thread.Terminate());

            if (Kind == wclMessageSynchronizationKind.Normal)
                Assert.Equal(Environment.CurrentManagedThreadId, HandlerThread);
            else
                Assert.Equal(Thread.InitThread, HandlerThread);
            // Normal calls the handler directly and PostMessage sends and waits, so both finish
            // inside Broadcast; Synchronize posts and may run later, so that case is not checked.
            if (Kind != wclMessageSynchronizationKind.Synchronize)
                Assert.True(HandledBeforeReturn);
        }
        finally
        {
            wclMessageBroadcaster.SetSyncMethod(wclMessageSynchronizationKind.Normal);
        }
    }

    /// <summary>
    /// Opens a receiver over an empty device file, writes Lines to it, then empties it again, and
    /// returns the first two messages.
    /// </summary>
    private static List<wclHardwareChangeMessage> PlugAndPull(string Lines)
    {
        // Emptied before Open so the receiver starts with no devices and only the written lines
        // count as changes.
        File.WriteAllText(DEVICES, "");
        BlockingCollection<wclMessage> Messages = new BlockingCollection<wclMessage>();
        wclMessageReceiver Receiver = Collect(Messages);
        Assert.Equal(0, Receiver.Open());
        List<wclHardwareChangeMessage> Result = new List<wclHardwareChangeMessage>();
        try
        {
            File.WriteAllText(DEVICES, Lines);
            wclMessage Message;
            Assert.True(Messages.TryTake(out Message, WAIT));
            Result.Add((wclHardwareChangeMessage)Message);
            // Emptying the file again pulls the device, which gives the removal message.
            File.WriteAllText(DEVICES, "");
            Assert.True(Messages.TryTake(out Message, WAIT));
            Result.Add((wclHardwareChangeMessage)Message);
        }
        finally
        {
            // Closed even when an assert fails, so the broadcaster does not outlive this helper
            // into the next test.
            Receiver.Close();
            File.Delete(DEVICES);
        }
        return Result;
    }

    [Fact]
    public void DeviceArrivalAndRemovalReachTheReceiver()
    {
        List<wclHardwareChangeMessage> Changes = PlugAndPull(USB_LINE);
        Assert.True(Changes[0].Arrived);
        Assert.False(Changes[1].Arrived);
        Assert.All(Changes, Change =>
        {
            // The expected instance ID is derived from the link: the \\?\ prefix and the interface
            // GUID are dropped, each # becomes \, and letters are upper-cased.
            Assert.Equal(@"USB\VID_0483&PID_DF11\6&1A2B3C4D&0&1", Change.DevName);
            // The interface class is the GUID at the end of the link.
            Assert.Equal(USB_INTF, Change.IntfClass);
            Assert.Equal(USB_CLASS, Change.DevClass);
        });
    }

    [Fact]
    public void DeviceOfUnknownClassIsNotBroadcast()
    {
        // Lines are plugged and pulled in file order, so a broadcast of the classless device
        // would come before each of the classed one's.
        List<wclHardwareChangeMessage> Changes = PlugAndPull(
            @"\\?\HID#VID_0001&PID_0002#7&1#{4d1e55b2-f16f-11cf-88cb-001111000030}" + "\n" +
            USB_LINE);
        Assert.All(Changes, Change => Assert.Equal(USB_INTF, Change.IntfClass));
    }

    [Fact]
    public void LastReceiverClosingOnADeviceMessageLeavesTheNextWorking()
    {
        File.WriteAllText(DEVICES, "");
        ManualResetEventSlim Closed = new ManualResetEventSlim();
        int CloseResult = -1;
        wclMessageReceiver Receiver = new wclMessageReceiver();
        // Runs on the broadcaster thread, inside the Broadcast that its WndProc started; the
        // result is checked here, as a failed assert there would end the test host.
        Receiver.OnMessage += (Sender, Message) =>
        {
            CloseResult = Receiver.Close();
            Closed.Set();
        };
        Assert.Equal(0, Receiver.Open());
        File.WriteAllText(DEVICES, USB_LINE);
        Assert.True(Closed.Wait(WAIT));
        // Closing the last receiver from inside its own handler still succeeds.
        Assert.Equal(0, CloseResult);

        // The old broadcaster's thread must end, or the next device change never arrives.
        Assert.True(PlugAndPull(USB_LINE)[0].Arrived);
    }
}
