using System;

namespace Uni.Core.Contract
{
    /// <summary>
    /// The OS layer the image was built from (ImageInfo.json).
    /// </summary>
    public class ImageInfo
    {
        public long OsLayerId { get; set; }

        public Guid? OsLayerGuid { get; set; }

        public string OsLayerName { get; set; }
    }
}
