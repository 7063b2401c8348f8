using System.Runtime.InteropServices;
using Ralrelia.Guest.Core.Services.Vds.Structs;

namespace Ralrelia.Guest.Core.Services.Vds.Interfaces
{
    /// <summary>
    /// COM interface every VDS provider has.
    /// </summary>
    [ComImport, Guid("10c5e575-7984-4e81-a56b-431f5f92ae42"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVdsProvider
    {
        ProviderProperties GetProperties();
    }
}
