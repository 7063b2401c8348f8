using System.Collections.Generic;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Queries Active Directory for computers and users.
    /// </summary>
    public interface IActiveDirectoryQueryService
    {
        IList<string> GetSecurityGroupSidsForComputer(string computerName);

        Dictionary<string, object> GetAdAttributes(string adUserName);
    }
}
