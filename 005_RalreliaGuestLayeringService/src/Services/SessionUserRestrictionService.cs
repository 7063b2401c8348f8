/*
 * Implements user restriction for the session-host modes listed in its attribute by working
 * directly with each user's SID.
 */
using System.Reflection;
using Ralrelia.Guest.LayeringService.Installers.MachineIdentity;
using Ralrelia.Guest.LayeringService.Interfaces;
using Uni.Core.Contract;

namespace Ralrelia.Guest.LayeringService.Services
{
    // ReSharper disable once InconsistentNaming
    [SupportedLayeringModes(ElasticLayerMode.Session, ElasticLayerMode.PersistentOffice365, ElasticLayerMode.SessionOffice365, ElasticLayerMode.Persistent)]
    public class SessionUserRestrictionService : IUserRestrictionService
    {
        static private readonly log4net.ILog Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IUnifltrConfigurationService _unifltrConfiguration;

        public SessionUserRestrictionService(IUnifltrConfigurationService unifltrConfiguration)
        {
            _unifltrConfiguration = unifltrConfiguration;
        }

        public void Restrict(IWindowsId user)
        {
            // Restricting here only clears the restricted-volume list for the SID through the
            // filter configuration service.
            Log.InfoFormat("Cleared the restricted user list volumes for sid ({0})", user.Sid);
            _unifltrConfiguration.ClearARestrictedUsersVolumes(user.Sid);
        }

        public void GrantAccess(IWindowsId user, ILayerConfig layerConfig)
        {
            // Access is granted on the layer config itself; the log shows the layer id and its
            // revision number.
            layerConfig.GrantAccessTo(user.Sid);
            Log.InfoFormat("Allowing package id {0} version {1} for sid ({2})", layerConfig.Layer.Id, layerConfig.Layer.Id.RevisionNumber, user.Sid);
        }

        public string GetRestrictedSid(IWindowsId user)
        {
            // The SID is returned unchanged.
            return user.Sid;
        }
    }
}
