using System;
using System.Collections.Generic;

namespace Uni.Core.Contract.GuestServices
{
    /// <summary>
    /// An app layer and its revisions, as the layer file lists them.
    /// </summary>
    public class LayerInfo
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public long Priority { get; set; }

        public string ScriptPath { get; set; }

        public long? OsLayerId { get; set; }

        public Guid? OsLayerGuid { get; set; }

        public CompositingPhase? CompositingPhase { get; set; }

        public IList<LayerRevisionInfo> RevisionInfos { get; set; } = new List<LayerRevisionInfo>();

        public class LayerRevisionInfo
        {
            public long Id { get; set; }

            public string FileName { get; set; }

            public int Revision { get; set; }
        }
    }

    /// <summary>
    /// Layers.json.
    /// </summary>
    public class LayerInfoFile
    {
        public IList<LayerInfo> LayerInfos { get; set; } = new List<LayerInfo>();
    }

    /// <summary>
    /// The layer revisions assigned to one user or group SID.
    /// </summary>
    public class UserLayerInfo
    {
        public string Sid { get; set; }

        public string Name { get; set; }

        public IList<LayerAssignment> LayerAssignments { get; set; } = new List<LayerAssignment>();

        public class LayerAssignment
        {
            public long LayerId { get; set; }

            public int RevisionNumber { get; set; }
        }
    }

    /// <summary>
    /// Machine-name wildcards that place machines in a group SID.
    /// </summary>
    public class MachineAssociationFile
    {
        public MachineAssociation[] MachineAssociations { get; set; } = new MachineAssociation[0];

        public class MachineAssociation
        {
            public string Sid { get; set; }

            public string NameWildcard { get; set; }
        }
    }

    /// <summary>
    /// The layer revisions to take out of a user layer in a repair.
    /// </summary>
    public class UserLayerRepairLayerRevisions
    {
        public UserLayerRepairLayerRevision[] LayerRevisions { get; set; }

        public class UserLayerRepairLayerRevision
        {
            public ulong Id { get; set; }

            public string Name { get; set; }

            public int Revision { get; set; }
        }
    }

    /// <summary>
    /// The Windows services a layer brings (P&lt;id&gt;.json).
    /// </summary>
    public class LayerWinServices
    {
        public List<LayerWinService> Services { get; set; } = new List<LayerWinService>();

        public class LayerWinService
        {
            public string Name { get; set; }

            public string DisplayName { get; set; }

            public string ImagePath { get; set; }

            public string ObjectName { get; set; }

            public int ErrorControl { get; set; }

            public int Type { get; set; }

            public int Start { get; set; }
        }
    }
}
