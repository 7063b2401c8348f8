using System;
using System.Linq;
using System.Reflection;
using log4net;
using Uni.Core.Adapters.ioc.Castle.Attributes;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    /// <summary>
    /// Classifies a signing-in user by the group SIDs and claims on its Windows identity.
    /// </summary>
    public class LogonInfoService : ILogonInfoService
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        private readonly bool _supportsLocalUsers;
        private readonly ILayerSettingsService _layerSettingsService;

        // https://support.microsoft.com/en-au/help/243330/well-known-security-identifiers-in-windows-operating-systems
        public const string LocalAccountSid = "S-1-5-113"; // All local accounts - the user is a local account

        public const string AdministratorsAccountSid = "S-1-5-32-544"; // Administrators group
        // Note: Not a hard coded value (like yyyy-mm-dd) - As per msdn this is ok to use because this SID is NOT specified as a hard coded value.  It does NOT change - in ANY localized version of Windows.

        public LogonInfoService([UseAppSetting("supportsLocalUsers", Default = "false")] bool supportsLocalUsers,
            ILayerSettingsService layerSettingsService)
        {
            _supportsLocalUsers = supportsLocalUsers;
            _layerSettingsService = layerSettingsService;
        }

        public bool IsElasticLayerUser(IWindowsId user)
        {
            // When local users are supported, every user qualifies. Otherwise only non-local users
            // do, and both cases still require elastic layers to be enabled.
            var isElasticLayerUser = _supportsLocalUsers || !IsLocalUser(user);
            var el = _layerSettingsService.ElasticLayersEnabled;
            Log.InfoFormat("User {0} ({1}) is {2} elastic layer user. Elastic layers are {3}enabled.", user.Name,
                user.Sid,
                isElasticLayerUser?"an":"not an", el ? "" : "not ");
            // The non-short-circuit & is used, but both operands are plain bools already computed,
            // so the result equals &&.
            return isElasticLayerUser & el;
        }

        /// <summary>
        /// Checks for membership as a LocalUser (S-1-5-113).
        /// 
        /// Returns true if no groups are returned or if any exception are encountered.
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public bool IsLocalUser(IWindowsId user)
        {
            try
            {
                // The SID match ignores case.
                var isLocalUser = user.GroupSids.Contains(LocalAccountSid, StringComparer.OrdinalIgnoreCase);
                Log.InfoFormat("User {0} is {1} local user", user.Name, isLocalUser?"a":"not a");
                return isLocalUser;
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Caught error checking for local user: {0}", e);
                // On any error the user counts as local, which excludes them from elastic layers
                // unless local users are supported.
                return true;
            }


        }

        //https://support.microsoft.com/en-au/help/243330/well-known-security-identifiers-in-windows-operating-systems
        // Note: Not a hard coded value (like yyyy-mm-dd) - As per msdn this is ok to use because this SID is NOT specified as a hard coded value.  It does NOT change - in ANY localized version of Windows.

        /// <summary>
        /// Determine if the user logging in is an administrator.
        /// </summary>
        /// <param name="user">The user</param>
        /// <returns></returns>
        public bool IsAdminUser(IWindowsId user)
        {
            try
            {
                // The administrators SID is looked up in the user claims, not in the group SIDs as
                // in IsLocalUser.
                var isAdminUser = user.UserClaims.Contains(AdministratorsAccountSid, StringComparer.OrdinalIgnoreCase);
                Log.InfoFormat("User {0} is {1} admin user", user.Name, isAdminUser?"an":"not an");
                return isAdminUser;
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Caught error checking for local user: {0}", e);
                // On error the user is treated as not an administrator.
                return false;
            }


        }
    }
}
