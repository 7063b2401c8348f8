using System.Runtime.Serialization;

namespace Ralrelia.Guest.Core.Remote.Interfaces.Commands
{
    /// <summary>
    /// Asks the service to fire the layering service event of this name.
    /// </summary>
    [DataContract]
    public class FireEventCommand
    {
        [DataMember]
        public string EventName { get; set; }
    }
}
