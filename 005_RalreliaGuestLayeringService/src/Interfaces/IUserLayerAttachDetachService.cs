using System;
using Ralrelia.Guest.Core.Services.VirtualDisks;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Attaches, expands and detaches the user layer disk, and records why a user layer failed.
    /// </summary>
    public interface IUserLayerAttachDetachService
    {
        VolumeInfo OpenAttachUserDiskVdi(IRequestContext context);

        void DetachUserDiskVdi(IRequestContext context);

        void MaybeExpandUserLayer(IRequestContext context, UserLayerMountedResult userLayerResult);

        void SaveLogonError(IWindowsId windowsId, Exception caughtException);

        void LeaveDiagnosticFile(string path, IWindowsId windowsId, bool isAttach, string diagString = "");
    }
}
