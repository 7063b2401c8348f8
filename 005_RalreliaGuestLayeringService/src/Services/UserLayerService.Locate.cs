using System;
using System.Linq;
using System.Security.Principal;
using Uni.Core.Contract.GuestServices;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    public partial class UserLayerService
    {
        /// <summary>
        /// The user's existing disk on the share, under the account name the SID resolves to or
        /// under the logon name: at this OS layer's path (VHDX, then VHD; a disk locked by another
        /// session counts), else under the folder of any OS layer. Null when there is none.
        /// </summary>
        private string LocateUepForUser(IWindowsId windowsId, ShareInfo shareInfo, bool bySid)
        {
            var id = windowsId;
            if (bySid)
            {
                try
                {
                    id = new FakeWindowsId(new SecurityIdentifier(windowsId.Sid).Translate(typeof(NTAccount)).Value, windowsId.Sid, null);
                }
                catch (Exception ex)
                {
                    Log.InfoFormat("The SID {0} of {1} could not be resolved to an account: {2}", windowsId.Sid, windowsId.Name, ex.Message);
                    return null;
                }
            }

            var vhdxFirst = new[] { true, false };
            if (string.IsNullOrEmpty(_pathGenerator.BuildUserLayerPath(id, shareInfo, true)))
            {
                return null;
            }

            var uepPath = vhdxFirst.Select(vhdx => _pathGenerator.BuildUserLayerPath(id, shareInfo, vhdx)).FirstOrDefault(_advancedFile.FileExists)
                ?? vhdxFirst.SelectMany(vhdx => _pathService.GetPathMatches(_pathGenerator.BuildUserLayerPathPattern(id, shareInfo, vhdx))).FirstOrDefault();
            Log.InfoFormat("User layer of {0} found by {1}: {2}", id.Name, bySid ? "SID" : "logon name", uepPath ?? "(none)");
            return uepPath;
        }
    }
}
