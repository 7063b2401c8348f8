using Ralrelia.Guest.Core.Services.Vds.Enums;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    /// The managed copy of NativeVolumeProperties2, with the unique ID read into an array.
    /// </summary>
    public struct VolumeProperties2
    {
        public string Name;
        public VolumeStatus Status;
        public VolumeFlags Flags;
        public byte[] UniqueId;
    }
}
