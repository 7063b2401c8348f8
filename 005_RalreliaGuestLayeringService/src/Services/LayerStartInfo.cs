/*
 * Plain data holder for one layer to start: its services, a script path, the layer id, its
 * revision number and a priority value.
 */
using System.Collections.Generic;
using Uni.Core.Contract.GuestServices;

namespace Ralrelia.Guest.LayeringService.Services
{
    public class LayerStartInfo
    {
        public List<LayerWinServices.LayerWinService> Services { get; set; }
        public string ScriptPath { get; set; }
        public long LayerId { get; set; }
        public int RevisionNumber { get; set; }
        public long Priority { get; set; }
    }
}
