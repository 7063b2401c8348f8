/*
 * Holds the Win32 MessageBox style flags, which are combined with bitwise OR into one uType value.
 */
namespace Obrotro.Portica
{
    /// <summary>
    /// Message box style flags.
    /// </summary>
    internal static class MessageBoxStyles
    {
        /// <summary>
        /// Button choices use the values 0 to 6 and only one fits in a value. MB_OK, MB_DEFBUTTON1
        /// and MB_APPLMODAL are 0, the default of their groups, so OR-ing them in changes nothing.
        /// </summary>
        public const uint MB_OK = 0x00000000;
        public const uint MB_OKCANCEL = 0x00000001;
        public const uint MB_ABORTRETRYIGNORE = 0x00000002;
        public const uint MB_YESNOCANCEL = 0x00000003;
        public const uint MB_YESNO = 0x00000004;
        public const uint MB_RETRYCANCEL = 0x00000005;
        public const uint MB_CANCELTRYCONTINUE = 0x00000006;
        public const uint MB_ICONHAND = 0x00000010;
        public const uint MB_ICONQUESTION = 0x00000020;
        public const uint MB_ICONEXCLAMATION = 0x00000030;
        public const uint MB_ICONASTERISK = 0x00000040;
        public const uint MB_USERICON = 0x00000080;
        /// <summary>
        /// These aliases reuse the bits of the icons above, so MB_ICONERROR, MB_ICONSTOP and
        /// MB_ICONHAND all equal 0x10.
        /// </summary>
        public const uint MB_ICONWARNING = MB_ICONEXCLAMATION;
        public const uint MB_ICONERROR = MB_ICONHAND;
        public const uint MB_ICONINFORMATION = MB_ICONASTERISK;
        public const uint MB_ICONSTOP = MB_ICONHAND;
        public const uint MB_DEFBUTTON1 = 0x00000000;
        /// <summary>
        /// Example: MB_YESNO | MB_ICONQUESTION | MB_DEFBUTTON2 gives 0x4 | 0x20 | 0x100 = 0x124.
        /// </summary>
        public const uint MB_DEFBUTTON2 = 0x00000100;
        public const uint MB_DEFBUTTON3 = 0x00000200;
        public const uint MB_DEFBUTTON4 = 0x00000300;
        public const uint MB_APPLMODAL = 0x00000000;
        public const uint MB_SYSTEMMODAL = 0x00001000;
        public const uint MB_TASKMODAL = 0x00002000;
        public const uint MB_HELP = 0x00004000;
        public const uint MB_NOFOCUS = 0x00008000;
        public const uint MB_SETFOREGROUND = 0x00010000;
        public const uint MB_DEFAULT_DESKTOP_ONLY = 0x00020000;
        public const uint MB_TOPMOST = 0x00040000;
        public const uint MB_RIGHT = 0x00080000;
        public const uint MB_RTLREADING = 0x00100000;
        public const uint MB_SERVICE_NOTIFICATION = 0x00200000;
        /// <summary>
        /// Uses the same bit as MB_TOPMOST, 0x00040000.
        /// </summary>
        public const uint MB_SERVICE_NOTIFICATION_NT3X = 0x00040000;
    }
}
