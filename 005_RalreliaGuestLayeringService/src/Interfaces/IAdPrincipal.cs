using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// A principal of the domain.
    /// </summary>
    public interface IAdPrincipal : IDisposable
    {
        IEnumerable<IAdGroupPrincipal> GetGroups();

        Dictionary<string, ICollection> GetAdAttributes();

        Dictionary<string, ICollection> GetAdAttributes(SearchScope scope, params string[] properties);
    }
}
