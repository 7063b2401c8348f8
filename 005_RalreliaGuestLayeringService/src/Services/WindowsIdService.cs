using System;
using System.Diagnostics.CodeAnalysis;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using log4net;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    [ExcludeFromCodeCoverage]
    public static class WindowsIdExtensions
    {
        public static string DomainName(this IWindowsId windowsId)
        {
            return windowsId.Name.Split('\\')[0];
        }

        public static string CanonicalName(this IWindowsId windowsId)
        {
            return windowsId.Name.Split('\\')[1];
        }
    }
    [Serializable]
    [ExcludeFromCodeCoverage]
    public class WindowsId : IWindowsIdentity
    {
        private readonly WindowsIdentity _windowsIdentity;
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public WindowsId(WindowsIdentity windowsIdentity)
        {
            _windowsIdentity = windowsIdentity;
        }

        public string Name => _windowsIdentity.Name;
        /// <summary>
        /// Null when the identity has no user SID.
        /// </summary>
        public string Sid => _windowsIdentity.User?.Value;
        public string[] UserClaims => _windowsIdentity.UserClaims?.Select(g => g.Value).ToArray();

        /// <summary>
        /// Each group is translated to SID form with no exception handling. The whole array is null
        /// when the identity carries no group list.
        /// </summary>
        public string[] GroupSids => _windowsIdentity.Groups?.Select(g => g.Translate(typeof(SecurityIdentifier)))
            .Where(sid => sid != null).Select(sid => sid.Value).ToArray();

        /// <summary>
        /// Groups whose SIDs cannot be mapped to account names come back null from TryTranslate and
        /// are dropped, so this array can be shorter than GroupSids.
        /// </summary>
        public string[] Groups => _windowsIdentity.Groups?.Select(g => TryTranslate(g, typeof(NTAccount)))
            .Where(sid => sid != null).Select(sid => sid.Value).ToArray();

        private static IdentityReference TryTranslate(IdentityReference reference, Type targetType)
        {
            try
            {
                return reference.Translate(targetType);
            }
            catch (IdentityNotMappedException)
            {
                return null;
            }
        }

        /// <summary>
        /// The impersonation context is disposed when the using block exits, which reverts the
        /// thread to its own identity even if func throws. The finishing line is logged only when
        /// func returns normally.
        /// </summary>
        public T Execute<T>(Func<T> func)
        {
            Log.InfoFormat("Impersonating {0}", _windowsIdentity.Name);
            using (_windowsIdentity.Impersonate())
            {
                var result = func();
                Log.InfoFormat("Finished impersonating {0}", _windowsIdentity.Name);
                return result;
            }
        }
    }

    [ExcludeFromCodeCoverage]
    public class FakeWindowsId : IWindowsIdentity
    {
        /// <summary>
        /// token is not stored. groupSids feeds GroupSids, UserClaims and Groups alike, so all
        /// three return the same array instance.
        /// </summary>
        public FakeWindowsId(string name, string sid, string token, params string[] groupSids)
        {
            Name = name;
            Sid = sid;
            GroupSids = groupSids;
            UserClaims = groupSids;
            Groups = GroupSids;
        }
        public string Name { get; private set; }
        public string Sid { get; private set; }
        public string[] GroupSids { get; private set; }
        public string[] UserClaims { get; private set; }
        public string[] Groups { get; private set; }

        public T Execute<T>(Func<T> func)
        {
            // Runs func directly on the caller's identity, with no impersonation or logging.
            return func();
        }
    }
    [ExcludeFromCodeCoverage]
    public class WindowsPassthroughService : IWindowsPassthroughService
    {
        public IWindowsIdentity GetCurrentId(bool ifImpersonating)
        {
            // With ifImpersonating set to true, GetCurrent returns null when the thread is not
            // impersonating. In that case this method returns null.
            var identity = WindowsIdentity.GetCurrent(ifImpersonating);
            return identity == null ? null : new WindowsId(identity);
        }

        public string GetMachineName()
        {
            return Environment.MachineName;
        }
    }
}
