using System.Runtime.Serialization;
using Uni.Core.Contract.Results;

namespace Ralrelia.Guest.Core.Remote.Interfaces.Results
{
    [DataContract]
    public class ExtraFontsResult : ResultBase
    {
        /// <summary>
        /// Only members marked DataMember are serialized with a DataContract type.
        /// </summary>
        [DataMember]
        public string[] ExtraFontsToInstall { get; set; }
    }
}
