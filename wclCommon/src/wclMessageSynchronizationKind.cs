namespace wclCommon
{
    /// <summary>Different methods for wclMessageReceiver synchronization.</summary>
    public enum wclMessageSynchronizationKind
    {
        /// <summary>No synchronization, use critical sections.</summary>
        Normal,
        /// <summary>Sends a message to the message wclMessageReceiver, when the message is processed the call returns.</summary>
        PostMessage,
        /// <summary>Calls a callback to the message wclMessageReceiver in the wclMessageReceiver thread context.</summary>
        Synchronize
    }
}
