using System.Runtime.InteropServices;

namespace Ralrelia.Guest.Core.Services.Vds.Interfaces
{
    /// <summary>
    /// A VDS disk object with all the disk interfaces it has. A cast queries IVdsDisk, and each member
    /// call queries the interface that declares it.
    /// </summary>
    [ComImport, Guid("07e5c822-f00c-47a1-8fce-b244da56fd06"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface VdsDisk : IVdsDisk, IVdsDisk3, IVdsAdvancedDisk, IVdsDiskOnline
    {
    }
}
