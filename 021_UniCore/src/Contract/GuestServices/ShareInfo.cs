using System.Collections.Generic;
using Uni.Core.Interfaces;

namespace Uni.Core.Contract.GuestServices
{
    /// <summary>
    /// A share that user layers are kept on, with the messages shown when a user layer fails.
    /// </summary>
    public class ShareInfo : IHaveId<long>
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string Path { get; set; }

        public int Priority { get; set; }

        public bool IsDefault { get; set; }

        public string LayerInUseMessage { get; set; }

        public string LayerUnavailableMessage { get; set; }

        public string OsDiskNotRevertedMessage { get; set; }

        public string DriversNotSignedMessage { get; set; }

        public string UserLayerRepairFailureMessage { get; set; }

        public ShareInfo Clone() => (ShareInfo)MemberwiseClone();
    }

    /// <summary>
    /// Shares.json.
    /// </summary>
    public class ShareInfoFile
    {
        public IList<ShareInfo> Shares { get; set; } = new List<ShareInfo>();
    }

    /// <summary>
    /// Assigns a share to a user or group SID.
    /// </summary>
    public class ShareAssignment : IAssignment<long>
    {
        public long ShareId { get; set; }

        public string Name { get; set; }

        public string Sid { get; set; }

        long IAssignment<long>.ItemId => ShareId;
    }
}
