/*
 * Says whether an application was prelaunched; TypeIdentifier lets this embedded interop enum
 * match its COM library equivalent.
 */
using System.Runtime.InteropServices;

namespace Obrotro.StackControlCallback
{
    [TypeIdentifier("0C860399-91FC-47E1-9C16-F42FB139A7EB", "Obrotro.StackControlCallback.APPLICATION_FLAGS")]
    public enum APPLICATION_FLAGS
    {
        APPLICATION_FLAG_NONE,
        APPLICATION_FLAG_PRELAUNCH
    }
}
