/*
 * Runs a wclThread whose worker opens a message receiver, prints the hardware-change and text
 * messages it gets, and broadcasts a text message on each signal. Main picks the synchronization
 * kind from the first argument, and that kind must be set before the worker opens its receiver.
 */
using System;
using wclCommon;

namespace wclCommonExample
{
    /// <summary>A message of the example's own.</summary>
    class TextMessage : wclMessage
    {
        public readonly string Text;

        public TextMessage(string Text)
        {
            this.Text = Text;
        }
    }

    /// <summary>Receives every broadcast message in its own thread and broadcasts one on each signal.</summary>
    class ReceiverThread : wclThread
    {
        private wclMessageReceiver FReceiver;

        protected override bool OnInitialize()
        {
            // Opened here, so PostMessage and Synchronize deliver in this thread.
            FReceiver = new wclMessageReceiver();
            FReceiver.OnMessage += ReceiverMessage;
            int Res = FReceiver.Open();
            if (Res != 0)
                Console.WriteLine("Open failed: 0x{0:X8}", Res);
            // Returning false makes Run fail with WCL_E_THREAD_INIT_FAIL.
            return Res == 0;
        }

        protected override void OnSignal(uint Id)
        {
            TextMessage Message = new TextMessage("signal " + Id);
            wclMessageBroadcaster.Broadcast(Message);
            // Gives back the creator's reference once Broadcast returns; receivers that queue the
            // message have already taken their own.
            Message.Release();
        }

        protected override void OnTerminate()
        {
            // Runs on the worker, the thread that opened the receiver, as the windowed kinds
            // require.
            FReceiver.Close();
        }

        private void ReceiverMessage(Object Sender, wclMessage Message)
        {
            if (Message is wclHardwareChangeMessage)
            {
                wclHardwareChangeMessage Change = (wclHardwareChangeMessage)Message;
                Console.WriteLine("{0} {1} (interface class {2}, device class {3})",
                    Change.Arrived ? "Arrived" : "Removed", Change.DevName, Change.IntfClass, Change.DevClass);
            }
            else if (Message is TextMessage)
                Console.WriteLine("Message: " + ((TextMessage)Message).Text);
        }
    }

    class Program
    {
        static int Main(string[] args)
        {
            wclMessageSynchronizationKind Kind = wclMessageSynchronizationKind.Normal;
            // This Enum.TryParse overload is case-sensitive and also accepts numeric text such as
            // "1".
            if ((args.Length > 0) && !Enum.TryParse(args[0], out Kind))
            {
                Console.WriteLine("usage: example [Normal|PostMessage|Synchronize]");
                return 1;
            }
            // Set before Run because the receiver reads the kind when it opens, and the
            // broadcaster refuses a change while any receiver is subscribed.
            wclMessageBroadcaster.SetSyncMethod(Kind);

            ReceiverThread Thread = new ReceiverThread();
            int Res = Thread.Run();
            if (Res != 0)
            {
                Console.WriteLine("Run failed: 0x{0:X8}", Res);
                return 1;
            }
            // OnSignal runs on the worker, so these two broadcasts come from that thread.
            Thread.Signal(1);
            Thread.Signal(2);

            Console.WriteLine("Synchronization: {0}. Add or remove lines of the device file; Enter ends.", Kind);
            Console.ReadLine();
            Thread.Terminate();
            return 0;
        }
    }
}
