/*
 * Wraps System.DirectoryServices.AccountManagement lookups behind the service's interfaces.
 * AdPrincipalContext opens a domain PrincipalContext, and AdFindBy borrows it to look up groups by
 * SID, computers by name and users by any identity string. Each finder returns a wrapped
 * principal, or null when nothing matches. PrincipalBase holds the wrapped principal, enumerates
 * its group memberships and reads raw directory attributes through a DirectorySearcher; disposing
 * a wrapper disposes the principal inside it. AdSecurityIdentifier gives SIDs value equality.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    [ExcludeFromCodeCoverage]
    public sealed class AdPrincipalContext : IAdPrincipalContext
    {
        /// <summary>
        /// Bound to the domain of the current machine or user at construction. The finders below
        /// only borrow this context and never dispose it, so its lifetime belongs to whoever
        /// created the AdPrincipalContext.
        /// </summary>
        public PrincipalContext DomainContext { get; } = new PrincipalContext(ContextType.Domain);
        public void Dispose()
        {
            DomainContext.Dispose();
        }
    }
    [ExcludeFromCodeCoverage]
    public class AdFindBy : IAdFindBy
    {
        /// <summary>
        /// Returns null when no group has that SID, so callers must check the result before using
        /// it; ctx must not have been disposed yet.
        /// </summary>
        public IAdGroupPrincipal FindGroupBySidInDomain(IAdPrincipalContext ctx, string sid)
        {
            var result = GroupPrincipal.FindByIdentity(ctx.DomainContext, IdentityType.Sid, sid);

            return result != null ? new AdGroupPrincipal(result) : null;
        }

        public IAdComputerPrincipal FindComputerByNameInDomain(IAdPrincipalContext ctx, string name)
        {
            var result = ComputerPrincipal.FindByIdentity(ctx.DomainContext, IdentityType.Name, name);

            return result != null ? new AdComputerPrincipal(result) : null;
        }

        public IAdUserPrincipal FindUserByDomainUserName(IAdPrincipalContext ctx, string name)
        {
            var result = UserPrincipal.FindByIdentity(ctx.DomainContext, name);

            return result != null ? new AdUserPrincipal(result) : null;
        }
    }

    [ExcludeFromCodeCoverage]
    public abstract class PrincipalBase<T> : IAdPrincipal where T : Principal
    {
        /// <summary>
        /// May be null when a wrapper is built around a missing principal; every member that
        /// touches it checks first and throws NullReferenceException instead.
        /// </summary>
        protected readonly T Principal;

        protected PrincipalBase(T principal)
        {
            Principal = principal;
        }

        /// <summary>
        /// Enumerated lazily: the membership search runs only when iteration starts, and its result
        /// collection is disposed when iteration ends or is abandoned. A member that is not a
        /// GroupPrincipal becomes a wrapper around null.
        /// </summary>
        public IEnumerable<IAdGroupPrincipal> GetGroups()
        {
            if (Principal == null) throw new NullReferenceException("Encapsulated object is null.");
            using (var groups = Principal.GetGroups())
            {
                foreach (var group in groups)
                {
                    using (var adGroup = new AdGroupPrincipal(group as GroupPrincipal))
                    {
                        yield return adGroup;
                    }
                }
            }
        }

        public Dictionary<string, System.Collections.ICollection> GetAdAttributes()
        {
            // Uses Base scope with no property names, so the search covers only this principal's
            // own object, and the empty PropertiesToLoad makes DirectorySearcher return every
            // attribute.
            return GetAdAttributes(SearchScope.Base);
        }

        public Dictionary<string, System.Collections.ICollection> GetAdAttributes(SearchScope scope, params string[] properties)
        {
            if (Principal == null) throw new NullReferenceException("Encapsulated object is null.");
            // The searcher is rooted at the principal's own directory entry, so scope decides
            // whether it looks at that object alone or also beneath it; FindOne keeps only the
            // first hit.
            using (var groupEntry = (DirectoryEntry)Principal.GetUnderlyingObject())
            using (var searcher = new DirectorySearcher(groupEntry))
            {
                searcher.SearchScope = scope;
                // A null properties array is treated as empty, which loads all attributes.
                searcher.PropertiesToLoad.AddRange(properties ?? new string[0]);
                var result = searcher.FindOne();
                // No match yields an empty dictionary rather than null. Keys are compared
                // case-insensitively, so "cn" and "CN" find the same values.
                return result
                           ?.Properties.Cast<System.Collections.DictionaryEntry>()
                            .ToDictionary(
                                x => x.Key.ToString(),
                                x => (System.Collections.ICollection)x.Value,
                                StringComparer.OrdinalIgnoreCase)
                       ?? new Dictionary<string, System.Collections.ICollection>(StringComparer.OrdinalIgnoreCase);
            }
        }
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        /// <summary>
        /// Disposes the wrapped principal only on an explicit Dispose; the null check covers
        /// wrappers built around null.
        /// </summary>
        protected virtual void Dispose(bool disposing) { if (disposing) { Principal?.Dispose(); } }
    }
    [ExcludeFromCodeCoverage]
    public class AdComputerPrincipal : PrincipalBase<ComputerPrincipal>, IAdComputerPrincipal
    {
        public AdComputerPrincipal(ComputerPrincipal computer) : base(computer) {  }
    }

    [ExcludeFromCodeCoverage]
    public class AdGroupPrincipal : PrincipalBase<GroupPrincipal>, IAdGroupPrincipal
    {
        public AdGroupPrincipal(GroupPrincipal group) : base(group) {}

        public bool? IsSecurityGroup
        {
            get
            {
                if (Principal == null) throw new NullReferenceException("Encapsulated object is null.");
                return Principal.IsSecurityGroup;
            }
        }

        /// <summary>
        /// Returns a fresh wrapper on every read. AdSecurityIdentifier equality compares the
        /// underlying SIDs, so two reads of the same group compare equal.
        /// </summary>
        public IAdSecurityIdentifier Sid
        {
            get
            {
                if (Principal == null) throw new NullReferenceException("Encapsulated object is null.");
                return new AdSecurityIdentifier(Principal.Sid);
            }
        }
    }

    [ExcludeFromCodeCoverage]
    public class AdSecurityIdentifier : IAdSecurityIdentifier
    {
        readonly System.Security.Principal.SecurityIdentifier _sid;
        public AdSecurityIdentifier(System.Security.Principal.SecurityIdentifier sid)
        {
            // A null SID is rejected here, so Equals, GetHashCode and ToString never need their
            // own null check.
            if (sid == null) throw new ArgumentNullException("sid");
            _sid = sid;
        }

        public override bool Equals(object obj)
        {
            var other = obj as AdSecurityIdentifier;
            // Any argument that is not an AdSecurityIdentifier, including null, throws instead of
            // returning false.
            if (other == null) throw new InvalidCastException("I can only work with AdSecurityIdentifier.");
            return _sid.Equals(other._sid);
        }

        public override int GetHashCode()
        {
            // Delegates to the same underlying SID as Equals, so equal wrappers share a hash and
            // work as dictionary or set keys.
            return _sid.GetHashCode();
        }

        public override string ToString()
        {
            return _sid.ToString();
        }
    }

    [ExcludeFromCodeCoverage]
    public class AdUserPrincipal : PrincipalBase<UserPrincipal>, IAdUserPrincipal
    {
        public AdUserPrincipal(UserPrincipal user) : base(user) {  }
    }
}
