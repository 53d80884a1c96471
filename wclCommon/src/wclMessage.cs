using System.Threading;

namespace wclCommon
{
    /// <summary>The base class of every message that wclMessageBroadcaster distributes.</summary>
    /// <remarks>
    ///   <para>The creator holds the first reference and releases it after Broadcast. A receiver that
    ///   keeps a message to handle it later takes its own reference first and releases it when done.</para>
    /// </remarks>
    public class wclMessage
    {
        private int FRefCount;

        /// <summary>Creates a message holding one reference.</summary>
        public wclMessage()
        {
            FRefCount = 1;
        }

        /// <summary>Takes one more reference; safe from any thread.</summary>
        public void AddRef()
        {
            Interlocked.Increment(ref FRefCount);
        }

        /// <summary>Gives one reference back; safe from any thread.</summary>
        public void Release()
        {
            Interlocked.Decrement(ref FRefCount);
        }
    }
}
