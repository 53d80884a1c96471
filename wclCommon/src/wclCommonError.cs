/*
 * Error codes that wclThread returns, all with 0x0001 in the high word, apart from
 * wclMessageError's 0x0002 range.
 */
namespace wclCommon
{
    /// <summary>The error codes of wclThread.</summary>
    public static class wclCommonError
    {
        public const int WCL_E_REG_CALL_SIGNAL_MSG_FAIL = 0x00010001;
        public const int WCL_E_THREAD_WINDOW_CANT_CREATE = 0x00010002;
        public const int WCL_E_THREAD_INIT_FAIL = 0x00010003;
        public const int WCL_E_THREAD_ALREADY_STARTED = 0x00010004;
        public const int WCL_E_CANT_CREATE_EVENT = 0x00010005;
        public const int WCL_E_CANT_START_THREAD = 0x00010006;
        /// <summary>
        /// Returned by Signal and Terminate before the first Run.
        /// </summary>
        public const int WCL_E_THREAD_NOT_CREATED = 0x00010007;
        public const int WCL_E_CANT_POST_THREAD_MESSAGE = 0x00010008;
    }
}
