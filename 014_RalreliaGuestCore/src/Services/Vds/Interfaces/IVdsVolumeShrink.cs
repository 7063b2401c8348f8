/*
 * Declares a COM interface that reports how many bytes a volume can give up, then starts a shrink
 * given requested and minimum byte counts, with its asynchronous result marshalled into a Task of
 * ulong.
 */
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Ralrelia.Guest.Core.Marshallers;

namespace Ralrelia.Guest.Core.Services.Vds.Interfaces
{
    [ComImport, Guid("d68168c9-82a2-4f85-b6e9-74707c49a58f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVdsVolumeShrink
    {
        ulong QueryMaxReclaimableBytes();
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(WindsorCustomMarshaller<IVdsAsync, Task<ulong>>))]
        Task<ulong> Shrink(ulong requested, ulong minimum);
    }
}
