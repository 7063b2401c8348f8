/*
 * Style bits for a modal dialog, in groups: buttons in the low four bits, icons from 0x10 to 0x80,
 * default button from 0x100 to 0x300, modality at 0x1000 and 0x2000, and single-bit options above.
 */
using System;

namespace Obrotro.Portica.Base
{
    [Flags]
    public enum ModalDialogFlags
    {
        /// <summary>
        /// MB_OK, MB_DEFBUTTON1 and MB_APPLMODAL are zero, so each means an empty group and cannot
        /// be found by a bit test.
        /// </summary>
        MB_OK                       = 0x00000000,
        MB_OKCANCEL                 = 0x00000001,
        MB_ABORTRETRYIGNORE         = 0x00000002,
        /// <summary>
        /// Button sets are numbered, not separate bits: 3 is 1 | 2, so masking MB_YESNOCANCEL with
        /// MB_OKCANCEL gives a nonzero result.
        /// </summary>
        MB_YESNOCANCEL              = 0x00000003,
        MB_YESNO                    = 0x00000004,
        MB_RETRYCANCEL              = 0x00000005,
        MB_CANCELTRYCONTINUE        = 0x00000006,
        MB_ICONHAND                 = 0x00000010,
        MB_ICONQUESTION             = 0x00000020,
        MB_ICONEXCLAMATION          = 0x00000030,
        MB_ICONASTERISK             = 0x00000040,
        MB_USERICON                 = 0x00000080,
        /// <summary>
        /// These four are aliases that share their target's value.
        /// </summary>
        MB_ICONWARNING              = MB_ICONEXCLAMATION,
        MB_ICONERROR                = MB_ICONHAND,
        MB_ICONINFORMATION          = MB_ICONASTERISK,
        MB_ICONSTOP                 = MB_ICONHAND,
        MB_DEFBUTTON1               = 0x00000000,
        MB_DEFBUTTON2               = 0x00000100,
        MB_DEFBUTTON3               = 0x00000200,
        MB_DEFBUTTON4               = 0x00000300,
        MB_APPLMODAL                = 0x00000000,
        MB_SYSTEMMODAL              = 0x00001000,
        MB_TASKMODAL                = 0x00002000,
        MB_HELP                     = 0x00004000,
        MB_NOFOCUS                  = 0x00008000,
        MB_SETFOREGROUND            = 0x00010000,
        MB_DEFAULT_DESKTOP_ONLY     = 0x00020000,
        MB_TOPMOST                  = 0x00040000,
        MB_RIGHT                    = 0x00080000,
        MB_RTLREADING               = 0x00100000,    
    }
}
