/*
 * Lists application lifecycle events as an embedded interop enum that TypeIdentifier matches to
 * the COM type.
 */
using System.Runtime.InteropServices;

namespace Obrotro.StackControlCallback
{
    [TypeIdentifier("0C860399-91FC-47E1-9C16-F42FB139A7EB", "Obrotro.StackControlCallback.AppEvent")]
    public enum AppEvent
    {
        AppEvent_AppLaunch,
        AppEvent_AppKilled,
        /// <summary>
        /// Shares AppKilled's value 1, so exit and kill cannot be told apart.
        /// </summary>
        AppEvent_AppExited = AppEvent_AppKilled
    }
}
