using System.Runtime.Serialization;
using Uni.Core.Contract.Results;

namespace Ralrelia.Guest.Core.Remote.Interfaces.Results
{
    /// <summary>
    /// Whether the named event was fired, and the names of all events that can be.
    /// </summary>
    [DataContract]
    public class FireEventResult : ResultBase
    {
        [DataMember]
        public bool FiredEvent { get; set; }

        [DataMember]
        public string[] AvailableEvents { get; set; }
    }
}
