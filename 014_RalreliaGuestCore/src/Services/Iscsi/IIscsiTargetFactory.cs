/*
 * Builds an IIscsiTarget from a target name and the session id its login returned, and can be
 * released.
 */
using Uni.Core.Lifecycle;
using Ralrelia.Guest.Core.Services.Iscsi.Native.Structs;

namespace Ralrelia.Guest.Core.Services.Iscsi
{
    internal interface IIscsiTargetFactory : IRelease
    {
        IIscsiTarget Create(string targetName, UniqueSessionId sessionId);
    }
}
