/*
 * Keeps the values 0, 1 and 2 explicit so they match the native enumeration.
 */
namespace Obrotro.Portica.Interop
{
    // https://learn.microsoft.com/en-us/windows/win32/api/wtsapi32/ne-wtsapi32-wts_clientprotocoltype
    enum WTS_CLIENTPROTOCOLTYPE
    {
        Console = 0,
        Reserved = 1,
        Rdp = 2
    };
}
