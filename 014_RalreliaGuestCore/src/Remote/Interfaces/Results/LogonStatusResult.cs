using System.Runtime.Serialization;
using Uni.Core.Contract.Results;

namespace Ralrelia.Guest.Core.Remote.Interfaces.Results
{
    /// <summary>
    /// A failed logon comes back as the Error of the result.
    /// </summary>
    [DataContract]
    public class LogonStatusResult : ResultBase
    {
    }
}
