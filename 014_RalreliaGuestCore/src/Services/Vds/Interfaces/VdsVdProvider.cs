using System.Runtime.InteropServices;

namespace Ralrelia.Guest.Core.Services.Vds.Interfaces
{
    /// <summary>
    /// The VDS virtual disk provider. A cast queries IVdsVdProvider, so only that provider converts.
    /// </summary>
    [ComImport, Guid("b481498c-8354-45f9-84a0-0bdd2832a91f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface VdsVdProvider : IVdsProvider
    {
    }
}
