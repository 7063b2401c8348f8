using System;
using System.DirectoryServices.AccountManagement;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// A connection to the domain.
    /// </summary>
    public interface IAdPrincipalContext : IDisposable
    {
        PrincipalContext DomainContext { get; }
    }
}
