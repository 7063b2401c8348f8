/*
 * Records whether the current user's profile is new and, based on that, sets ALProfileCatalog to 1
 * on the user's ProfileList key under HKLM. SetUserProfileDisposition sets the flag. Until it is
 * called, the flag is false and profiles count as existing. Each gated method acts only when the
 * flag matches its case. The shared helper returns true only in ElasticLayer mode and only when
 * the key opens and the value is set.
 */
using System.Reflection;
using log4net;
using Microsoft.Win32;
using Uni.Core.Contract;
using Uni.Core.Interfaces;
using Ralrelia.Guest.Core.RegistryDefinitions;
using Ralrelia.Guest.LayeringService.Installers.MachineIdentity;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    [SupportedLayeringModes(new[] { ElasticLayerMode.ElasticLayer })]
    public class UserLayerProfileCompatService : IUserLayerProfileCompatService
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IRegistryRoot _registryRoot;
        private readonly IMachineIdentityService _identityService;
        
        // This holds state between calls, so the same instance must receive the disposition and
        // the later protection call.
        private bool userLayerCreated  = false;

        public UserLayerProfileCompatService(IRegistryRoot registryRoot, IMachineIdentityService identityService)
        {
            _registryRoot = registryRoot;
            _identityService = identityService;
        }

        public void SetUserProfileDisposition(bool profileCreated)
        {
            // true logs "new" and false logs "existing".
            Log.InfoFormat($"Setting user-profile disposition to '{(profileCreated ? "new" : "existing")}'");
            userLayerCreated = profileCreated;
        }

        public bool AddUserProfileProtectionIfExisting(IWindowsId windowsId)
        {
            // Returns false without touching the registry when the profile was reported as new.
            if (userLayerCreated) return false;
            return AddUserProfileProtection(windowsId);
        }
        
        public bool AddUserProfileProtectionIfNew(IWindowsId windowsId)
        {
            // Returns false without touching the registry when the profile was reported as
            // existing.
            if (!userLayerCreated) return false;
            return AddUserProfileProtection(windowsId);
        }

        private bool AddUserProfileProtection(IWindowsId windowsId)
        {
            // For example, "...\ProfileList\S-1-5-21-1111111111-2222222222-3333333333-1001".
            var profilePath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + windowsId.Sid;

            // In any other mode the method returns false without touching the registry.
            if (_identityService.ElasticLayerMode == ElasticLayerMode.ElasticLayer)
                {
                    Log.InfoFormat($"Setting 'ALProfileCatalog' for user profile '{profilePath}'");
                    using (IUserProfileKey userProfile = _registryRoot.LocalMachine.OpenSubKey(profilePath, RegistryKeyPermissionCheck.ReadWriteSubTree).As<IUserProfileKey>(true))
                    {
                        // When no key comes back for this SID, nothing is written and the method
                        // returns false.
                        if (userProfile != null)
                        {
                            userProfile.ALProfileCatalog = 1;
                            return true;
                        }
                    }
                }
            
            return false;
        }
    }
}
