using System.Runtime.InteropServices;

namespace Ralrelia.Guest.Core.Services.Vds.Interfaces
{
    /// <summary>
    /// COM interface of a software provider (basic or dynamic disks); QueryPacks is read through
    /// VdsInterfaceExtensions.
    /// </summary>
    [ComImport, Guid("9aa58360-ce33-4f92-b658-ed24b14425b8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVdsSwProvider
    {
        void QueryPacks(out IEnumVdsObject packs);
        VdsPack CreatePack();
    }
}
