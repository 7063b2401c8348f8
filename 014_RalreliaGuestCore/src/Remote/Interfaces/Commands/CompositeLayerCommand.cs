using System.Runtime.Serialization;

namespace Ralrelia.Guest.Core.Remote.Interfaces.Commands
{
    /// <summary>
    /// Asks the service to composite a layer; a null Revision means the latest one.
    /// </summary>
    [DataContract]
    public class CompositeLayerCommand
    {
        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public int? Revision { get; set; }
    }
}
