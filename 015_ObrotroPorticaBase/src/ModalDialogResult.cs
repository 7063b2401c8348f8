/*
 * Results a modal dialog can report; zero is undefined, 1 to 11 name buttons, and 32000 and 32001
 * mark timeout and async.
 */
namespace Obrotro.Portica.Base
{
    public enum ModalDialogResult
    {
        UNDEFINED   = 0,
        IDOK        = 1,
        IDCANCEL    = 2,
        IDABORT     = 3,
        IDRETRY     = 4,
        IDIGNORE    = 5,
        IDYES       = 6,
        IDNO        = 7,
        IDCLOSE     = 8,
        IDHELP      = 9,
        IDTRYAGAIN  = 10,
        IDCONTINUE  = 11,
        IDTIMEOUT   = 32000,
        IDASYNC     = 32001
    }
}
