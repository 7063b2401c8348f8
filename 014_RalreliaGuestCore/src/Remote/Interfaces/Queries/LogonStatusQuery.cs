using System.Runtime.Serialization;

namespace Ralrelia.Guest.Core.Remote.Interfaces.Queries
{
    /// <summary>
    /// Asks for the logon status of the calling user.
    /// </summary>
    [DataContract]
    public class LogonStatusQuery
    {
    }
}
