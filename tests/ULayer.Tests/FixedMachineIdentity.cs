using System.Collections.Generic;
using Ralrelia.Guest.LayeringService.Interfaces;
using Uni.Core.Contract;

namespace ULayer.Tests
{
    /// <summary>
    /// A machine whose identity the test sets, in place of MachineIdentityService (which reads it
    /// from the registry and the image's files).
    /// </summary>
    internal sealed class FixedMachineIdentity : IMachineIdentityService
    {
        public ElasticLayerMode ElasticLayerMode { get; set; }
        public OSType OsType { get; set; }
        public ImageInfo ImageInfo { get; set; } = new ImageInfo();
        public string WindowsVersion { get; set; }
        public bool UplInstalled { get; set; }
        public string[] MachineGroupSids { get; set; } = new string[0];

        public IEnumerable<string> GetMachineGroupSids() => MachineGroupSids;
    }
}
