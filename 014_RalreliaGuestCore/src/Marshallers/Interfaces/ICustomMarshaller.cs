using System.Runtime.InteropServices;

namespace Ralrelia.Guest.Core.Marshallers.Interfaces
{
    /// <summary>
    /// A custom marshaller that the container finds by the native and managed types it converts
    /// between; WindsorCustomMarshaller hands the interop runtime's calls to it.
    /// </summary>
    public interface ICustomMarshaller<TNative, TManaged> : ICustomMarshaler
    {
    }
}
