/*
 * Queries the domain for the group SIDs of a computer and for the attributes of a user. Both
 * public methods create a principal context through the factory, look up the principal, and throw
 * ArgumentException when it is not found. When the setting enables it, group SIDs come from one
 * read of the computer's tokenGroups attribute. Otherwise they come from a recursive walk in which
 * each group is looked up by SID and its own parent groups are visited in turn, and only security
 * groups are returned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using Uni.Core.Lifecycle;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    /// <summary>
    /// This is a service to query the active directory to determine which Machine Groups a computer belongs to
    /// </summary>
    public class ActiveDirectoryQueryService : IActiveDirectoryQueryService
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IAdPrincipalContextFactory _principalContextFactory;
        private readonly IAdFindBy _findBy;
        private readonly ILayerSettingsService _layerSettingsService;

        public ActiveDirectoryQueryService(IAdPrincipalContextFactory principleContextFactory,
                                           IAdFindBy findBy,
                                           ILayerSettingsService layerSettingsService)
        {
            _principalContextFactory = principleContextFactory;
            _findBy = findBy;
            _layerSettingsService = layerSettingsService;
        }
        
        public IList<string> GetSecurityGroupSidsForComputer(string computerName)
        {
            // The context and the found computer are disposed when this block ends;
            // FindAllGroupSidsFor finishes with ToList, so no lazy query runs after they are gone.
            using (var contextResult = _principalContextFactory.ScopeResultOf(x => x.Create()))
            using (IAdComputerPrincipal computer = _findBy.FindComputerByNameInDomain(contextResult.Value, computerName))
            {
                if (computer == null)
                {
                    Log.WarnFormat("Unable to find computer [{0}] in domain", computerName);
                    throw new ArgumentException("Computer [" + computerName + "] specified was not found in domain");
                }

                return FindAllGroupSidsFor(computer, contextResult.Value);
            }
        }

        public Dictionary<string, object> GetAdAttributes(string adUserName)
        {
            using (var contextResult = _principalContextFactory.ScopeResultOf(x => x.Create()))
            {
                using (IAdUserPrincipal user = _findBy.FindUserByDomainUserName(contextResult.Value, adUserName))
                {
                    if (user == null)
                    {
                        Log.WarnFormat("Unable to find user [{0}] in domain", adUserName);
                        throw new ArgumentException("User [" + adUserName + "] specified was not found in domain");
                    }
                    // Each attribute maps only to its first value; an attribute with no values
                    // makes First throw InvalidOperationException.
                    return user.GetAdAttributes().ToDictionary(x => x.Key, x => x.Value.Cast<object>().First());
                }
            }
        }

        private IList<string> FindAllGroupSidsFor(IAdComputerPrincipal computer, IAdPrincipalContext context)
        {
            if (_layerSettingsService.UtilizeTokenGroups)
            {
                Log.InfoFormat("Going to use tokenGroups for detecting group sids.");
                ICollection tokenGroups;
                // Reads the attribute with a base-scope search on the computer's own entry; when
                // the attribute is absent, the result is an empty list rather than an error.
                if (!computer.GetAdAttributes(SearchScope.Base, new[] {"tokenGroups"}).TryGetValue("tokenGroups", out tokenGroups))
                {
                    return new List<string>();
                }
                // Each value is parsed as a binary SID starting at offset 0, and values that are
                // not byte arrays are skipped by OfType. This path does not filter by group type.
                return tokenGroups.OfType<byte[]>().Select(s => new SecurityIdentifier(s, 0).ToString()).ToList();
            }

            // set for fast lookups.
            // first item is the sid of the group, second indicates whether the group is a security group
            var foundGroups = new HashSet<Tuple<IAdSecurityIdentifier, bool>>();
            AddGroupsRecursively(computer.GetGroups(), context, foundGroups);

            // only return security groups
            return foundGroups.Where(x => x.Item2).Select(x => x.Item1.ToString()).ToList();
        }

        private void AddGroupsRecursively(IEnumerable<IAdGroupPrincipal> groups, IAdPrincipalContext context, HashSet<Tuple<IAdSecurityIdentifier, bool>> results)
        {
            //Important -- we will purposely skip the Directory Service query requests for groups that we have visited before
            foreach (var group in groups)
            {
                // Add returns false for a pair already present, so each group is expanded only
                // once, which ends cycles in nested memberships and avoids repeated lookups.
                // Whether a group counts as visited depends on how IAdSecurityIdentifier compares
                // for equality.
                if (results.Add(Tuple.Create(group.Sid, group.IsSecurityGroup == true)))
                {
                    // Recurses into the groups this group belongs to, so the depth of recursion
                    // follows the depth of membership nesting.
                    AddGroupsRecursively(GetGroupsForGroup(group.Sid, context), context, results);
                }
            }
        }

        /// <summary>
        /// SID for the group should be provided
        /// </summary>
        private IEnumerable<IAdGroupPrincipal> GetGroupsForGroup(IAdSecurityIdentifier groupSid, IAdPrincipalContext context)
        {
            // This is an iterator, so the lookup and its disposal run only as the caller
            // enumerates, and the group is disposed after its last parent group is yielded.
            using (IAdGroupPrincipal group = _findBy.FindGroupBySidInDomain(context, groupSid.ToString()))
            {
                if (group == null)
                {
                    Log.WarnFormat("Unable to find group [{0}] in the domain.", groupSid);
                    // Thrown during enumeration inside AddGroupsRecursively, which aborts the
                    // whole GetSecurityGroupSidsForComputer call.
                    throw new ArgumentException(string.Format("Group [{0}] was not found.", groupSid));
                }

                foreach (var directSubGroup in group.GetGroups())
                {
                    yield return directSubGroup;
                }
            }
        }
    }
}
