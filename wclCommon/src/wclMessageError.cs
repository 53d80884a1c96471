/*
 * Error codes of the broadcaster and the receiver, numbered upward from 0x00020001.
 */
namespace wclCommon
{
    /// <summary>The error codes of wclMessageBroadcaster and wclMessageReceiver.</summary>
    public static class wclMessageError
    {
        public const int WCL_E_INCORRECT_FUNC_ARGS = 0x00020001;
        public const int WCL_E_CANT_CREATE_MUTEX = 0x00020002;
        public const int WCL_E_CANT_CREATE_EVENT = 0x00020003;
        public const int WCL_E_CANT_START_THREAD = 0x00020004;
        public const int WCL_E_WINDOW_CANT_CREATED = 0x00020005;
        public const int WCL_E_HARDWARE_NOTIFY = 0x00020006;
        public const int WCL_E_HARDWARE_NOTIFY_FAIL = 0x00020007;
        /// <summary>
        /// Returned by a second Open on a receiver that is already open.
        /// </summary>
        public const int WCL_E_RECEIVER_ALREADY_SUBSCRIBED = 0x00020008;
        public const int WCL_E_RECEIVER_NOT_SUBSCRIBED = 0x00020009;
        /// <summary>
        /// Returned by Broadcast and Close when no receiver is subscribed, since the broadcaster
        /// lasts only while one is.
        /// </summary>
        public const int WCL_E_BROADCASTER_ALREADY_DESTROYED = 0x0002000A;
        public const int WCL_E_BROADCASTER_REF_COUNT_ILLEGAL = 0x0002000B;
        /// <summary>
        /// Returned by SetSyncMethod while any receiver is subscribed.
        /// </summary>
        public const int WCL_E_BROADCASTER_NOT_EMPTY = 0x0002000C;
    }
}
