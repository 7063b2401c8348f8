/*
 * Links one user or group record to one of its layer assignments. Sid and Name are read through
 * the stored record each time they are accessed. ItemId is built once, in the constructor, from
 * the assignment's layer id and revision number.
 */
using System;
using Uni.Core.Contract.GuestServices;
using Uni.Core.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services.Assignments.Layers
{
    public class ElasticLayerAssignment : IAssignment<ElasticLayerId>
    {
        private readonly UserLayerInfo _userLayerInfo;

        public string Sid => _userLayerInfo.Sid;

        public ElasticLayerId ItemId { get; private set; }

        public string Name => _userLayerInfo.Name;

        public ElasticLayerAssignment(UserLayerInfo userLayerInfo, UserLayerInfo.LayerAssignment layerAssignment)
        {
            if (userLayerInfo == null)
            {
                throw new ArgumentNullException(nameof(userLayerInfo));
            }

            if (layerAssignment == null)
            {
                throw new ArgumentNullException(nameof(layerAssignment));
            }

            _userLayerInfo = userLayerInfo;
            // ItemId uses the same (layer, revision) key as ElasticLayer.Id, which lets an
            // assignment be matched to a layer revision.
            ItemId = new ElasticLayerId(layerAssignment.LayerId, layerAssignment.RevisionNumber);
        }
    }
}
