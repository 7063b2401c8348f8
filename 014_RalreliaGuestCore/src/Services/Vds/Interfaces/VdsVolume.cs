using System.Runtime.InteropServices;

namespace Ralrelia.Guest.Core.Services.Vds.Interfaces
{
    /// <summary>
    /// A VDS volume object with all the volume interfaces it has. A cast queries IVdsVolume, and each
    /// member call queries the interface that declares it.
    /// </summary>
    [ComImport, Guid("88306bb2-e71f-478c-86a2-79da200a0f11"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface VdsVolume : IVdsVolume, IVdsVolume2, IVdsVolumeMF, IVdsVolumeMF2, IVdsVolumeMF3, IVdsVolumeShrink
    {
    }
}
