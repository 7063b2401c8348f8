/*
 * A serializable description of one revision of a layer. The constructor takes the layer-wide
 * fields (OS layer id and guid, script path, name and priority) from a LayerInfo, and the revision
 * and file name from one of its revision records. It combines the layer id and revision number
 * into the Id key, so each revision of a layer is a separate ElasticLayer. FileName is the only
 * member with a public setter, so it is the only one that can change after construction.
 */
using System;
using System.Runtime.Serialization;
using Uni.Core.Contract.GuestServices;
using Uni.Core.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services.Assignments.Layers
{
    [DataContract]
    public class ElasticLayer : IHaveId<ElasticLayerId>
    {
        public ElasticLayer() { }

        [DataMember]
        public ElasticLayerId Id { get; private set; }

        [DataMember]
        public long Priority { get; private set; }

        [DataMember]
        public string Name { get; private set; }

        [DataMember]
        public string ScriptPath { get; private set; }

        [DataMember]
        public long? OsLayerId { get; private set; }

        [DataMember]
        public Guid? OsLayerGuid { get; private set; }

        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public CompositingPhase CompositingPhase { get; private set; }

        [DataMember]
        public bool IsUserDisk { get; private set; }

        public ElasticLayer(LayerInfo layerInfo, LayerInfo.LayerRevisionInfo layerRevisionInfo, 
            CompositingPhase compositingPhase = CompositingPhase.MaxValue, bool isUserDisk = false)
        {
            // Both null checks run before any property is set, so a bad argument never leaves a
            // half-filled layer.
            if (layerInfo == null)
            {
                throw new ArgumentNullException(nameof(layerInfo));
            }

            if (layerRevisionInfo == null)
            {
                throw new ArgumentNullException(nameof(layerRevisionInfo));
            }

            // A layer with revisions 1 and 2 yields Ids (L,1) and (L,2), which are distinct keys
            // in ElasticLayerDataSource's dictionary.
            Id = new ElasticLayerId(layerInfo.Id, layerRevisionInfo.Revision);
            FileName = layerRevisionInfo.FileName;
            OsLayerId = layerInfo.OsLayerId;
            OsLayerGuid = layerInfo.OsLayerGuid;
            ScriptPath = layerInfo.ScriptPath;
            Name = layerInfo.Name;
            Priority = layerInfo.Priority;
            // When the caller omits the phase, the layer gets CompositingPhase.MaxValue.
            CompositingPhase = compositingPhase;
            IsUserDisk = isUserDisk;
        }
    }
}
