// Stand-in for the .NET Framework's System.DirectoryServices.AccountManagement, which Mono lacks.
// Not part of the product: it holds only the members ULayer (005) names, and stands for a machine
// that no domain knows. A domain context cannot be made, as where no domain controller answers,
// and its callers (the AD machine-group poll, the AD attribute lookups) log that failure.
namespace System.DirectoryServices.AccountManagement
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Security.Principal;

    public enum ContextType
    {
        // the value the framework gives it, which callers built against the framework pass
        Domain = 1,
    }

    public enum IdentityType
    {
        Name = 1,
        Sid = 4,
    }

    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message)
            : base(message)
        {
        }
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType)
        {
            throw new PrincipalServerDownException("The server could not be contacted.");
        }

        public void Dispose()
        {
        }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> _items = new List<T>();

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A principal is only ever found through a context, which cannot be made here: the finds
    /// find nothing.
    /// </summary>
    public abstract class Principal : IDisposable
    {
        public SecurityIdentifier Sid { get; }

        public PrincipalSearchResult<Principal> GetGroups() => new PrincipalSearchResult<Principal>();

        public object GetUnderlyingObject() => null;

        public void Dispose()
        {
        }
    }

    public class ComputerPrincipal : Principal
    {
        public static ComputerPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return null;
        }
    }

    public class UserPrincipal : Principal
    {
        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            return null;
        }
    }

    public class GroupPrincipal : Principal
    {
        public bool? IsSecurityGroup { get; }

        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return null;
        }
    }
}
