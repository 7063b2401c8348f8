using System.Runtime.InteropServices;

namespace Ralrelia.Guest.Core.Services.Vds.Interfaces
{
    /// <summary>
    /// A VDS software provider. A cast queries IVdsSwProvider, so only software providers convert.
    /// </summary>
    [ComImport, Guid("9aa58360-ce33-4f92-b658-ed24b14425b8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface VdsSwProvider : IVdsProvider, IVdsSwProvider
    {
    }
}
