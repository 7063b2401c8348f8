/*
 * Holds the control codes that callers send through the IOCTL calls of Pica to a connection, stack
 * or channel. It also has enums named after the Windows device-control transfer methods and access
 * rights.
 */
namespace Obrotro.Portica.ICA
{
    class Ioctl
    {
        /// <summary>
        /// A const in a class is private by default, so these four bases are visible only inside
        /// Ioctl; callers work with the finished values in IOCTL.
        /// </summary>
        const uint FILE_DEVICE_ICA = 0x00008000;
        const uint IOCTL_ICA_BASE = 0x80000000;
        const uint ICA_PRIVATE_BASE = 0x00008001;
        const uint IOCTL_PRIVATE_BASE = 0x80010000;


        #region Enums

        /// <summary>
        /// Numbered 0 to 3 in the order of the Windows buffer-transfer types that share these
        /// names.
        /// </summary>
        public enum METHOD : uint
        {
            BUFFERED = 0,
            IN_DIRECT = 1,
            OUT_DIRECT = 2,
            NEITHER = 3
        }

        /// <summary>
        /// Numbered 0 to 2 in the order of the Windows file access rights that share these names.
        /// </summary>
        public enum ACCESS : uint
        {
            ANY = 0,
            READ = 1,
            WRITE = 2
        }

        /// <summary>
        /// Every value here is above 0x7FFFFFFF, which fits only because the underlying type is
        /// uint. The Pica IOCTL methods take a uint code, so a member is passed with a cast such as
        /// (uint)IOCTL.ICA_STACK_QUERY_STATE.
        /// </summary>
        public enum IOCTL : uint
        {
            ICA_STACK_PUSH = 0x8000002B,
            ICA_STACK_QUERY_STATUS = 0x80000077,
            ICA_STACK_CANCEL_IO = 0x8000007F,
            ICA_STACK_QUERY_STATE = 0x80000083,
            ICA_STACK_QUERY_TIME_SINCE_LAST_INPUT = 0x8000008B,
            ICA_STACK_QUERY_CLIENT = 0x8000009B,
            ICA_STACK_QUERY_MODULE_DATA = 0x8000009F,
            ICA_VIDEO_ICA_ENABLE_GRAPHICS = 0x80001004,
            ICA_VIDEO_ICA_DISABLE_GRAPHICS = 0x80001008,
            ICA_QUERY_COOKIE_CAPABILITY = 0x80010047,
            ICA_QUERY_COOKIE = 0x8001004B,
            ICA_SET_COOKIE = 0x8001004F,
            ICA_SET_CDM_POLICY = 0x800100AF,
            ICA_SET_SESSION_LOGONID = 0x80010053,
            ICA_STACK_DISABLE_IO = 0x800000AB,
            ICA_STACK_SEND_KEEPALIVE_PDU = 0x80001817,
            ICA_SET_EXTENDED_TERMINATE_REASON = 0x80010113,
            ICA_STACK_GET_MSI_CAPABILTY_FLAGS = 0x800000E7,
            ICA_STACK_MSI_USER_POLICY_ENABLE = 0x800000EF,
            ICA_STACK_CONNECTION_SEND = 0x80000053,
            ICA_KEYBOARD_TYPEINFO = 0x8001015B,
            ICA_KEYBOARD_ICA_INPUT = 0x80000803,
            ICA_STACK_DISABLE_DRIVER = 0x8000010F,
            ICA_UNBIND_VIRTUAL_CHANNEL = 0x80000013,
            ICA_STACK_QUERY_ICA_WRAPPERS = 0x80000137,
            ICA_STACK_SET_CONNECTION_AS_ICA_XD_CONNECTION = 0x8000013B,
            ICA_STACK_SEND_ENV_VARIABLE_DATA = 0x80000153,
            ICA_STACK_SET_VC_EVENT_THROTTLING = 0x80000157,
            ICA_STACK_AAD_SSON_INFO = 0x80010217,
            ICA_STACK_GET_HDX_DIRECT_CAPABILTY_FLAGS = 0x80000C27,
            ICA_STACK_HDX_DIRECT_KILL_DUMMY_SEND_CLIENT = 0x80000C43,
            ICA_VIRTUAL_BOUND = 0x8000017B,
            ICA_VIRTUAL_QUERY_MODULE_DATA = 0x80000187,
            ICA_SET_THINWIRE_SETTINGS = 0x8001002F,
            ICA_QUERY_THINWIRE_SETTINGS = 0x80010033,
            ICA_SET_MAX_COLOR_DEPTH = 0x8001006B,
            ICA_SET_SESSION_RESOLUTION_INFO = 0x80010037,
            ICA_SET_MONITOR_LAYOUT_INFO = 0x8001013B,
            ICA_QUERY_WANSCALER_OPTIMIZED_CONNECTION = 0x80010140,
            ICA_CTXSR_ENABLE = 0x800100DB,
            ICA_CTXSR_DISABLE = 0x800100DF,
            ICA_CTXSR_SETSID = 0x800100E3,
            ICA_CTXSR_GET_STATUS = 0x800101D3,
        }
        #endregion
    }
}
