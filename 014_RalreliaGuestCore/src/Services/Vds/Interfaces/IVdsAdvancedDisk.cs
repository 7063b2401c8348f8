using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Ralrelia.Guest.Core.Marshallers;
using Ralrelia.Guest.Core.Services.Vds.Enums;
using Ralrelia.Guest.Core.Services.Vds.Marshallers;
using Ralrelia.Guest.Core.Services.Vds.Structs;

namespace Ralrelia.Guest.Core.Services.Vds.Interfaces
{
    /// <summary>
    /// COM interface for the partitions of a basic disk; member order follows the native vtable.
    /// The operations that return an async object come back as Tasks through the custom
    /// marshaller.
    /// </summary>
    [ComImport, Guid("6e6f6b40-977c-4069-bddd-ac710059f8c0"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVdsAdvancedDisk
    {
        /// <summary>
        /// A partition is named by its byte offset on the disk, and the other members use the same
        /// offset.
        /// </summary>
        PartitionProperties GetPartitionProperties(ulong offset);
        /// <summary>
        /// count is parameter 1, so SizeParamIndex 1 sizes the returned array from it.
        /// </summary>
        void QueryPartitions([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] out PartitionProperties[] partitions, out int count);
        /// <summary>
        /// The native async object is wrapped in a Task that completes with the partition result.
        /// </summary>
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(WindsorCustomMarshaller<IVdsAsync, Task<CreatePartitionResult>>))]
        Task<CreatePartitionResult> CreatePartition(ulong offset, ulong size, ref CreatePartitionParameters parameters);
        void DeletePartition(ulong offset, [MarshalAs(UnmanagedType.Bool)] bool force, [MarshalAs(UnmanagedType.Bool)] bool forceProtected);
        void ChangeAttributes(ulong offset, ref ChangePartitionAttributesParameters parameters);
        /// <summary>
        /// Drive letters cross as 16-bit characters to match the native WCHAR. A plain char would
        /// otherwise be marshalled differently.
        /// </summary>
        void AssignDriveLetter(ulong offset, [MarshalAs(UnmanagedType.U2)] char letter);
        void DeleteDriveLetter(ulong offset, [MarshalAs(UnmanagedType.U2)] char letter);
        [return: MarshalAs(UnmanagedType.U2)]
        char GetDriveLetter(ulong offset);
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(WindsorCustomMarshaller<IVdsAsync, Task>))]
        Task FormatPartition(ulong offset, FileSystemType type, [MarshalAs(UnmanagedType.LPWStr)] string label, uint unitAllocationSize, [MarshalAs(UnmanagedType.Bool)] bool force, [MarshalAs(UnmanagedType.Bool)] bool quickFormat, [MarshalAs(UnmanagedType.Bool)] bool enableCompression);
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(WindsorCustomMarshaller<IVdsAsync, Task>))]
        Task Clean([MarshalAs(UnmanagedType.Bool)] bool force, [MarshalAs(UnmanagedType.Bool)] bool forceOem, [MarshalAs(UnmanagedType.Bool)] bool fullClean);
    }
}
