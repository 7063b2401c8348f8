/*
 * Pairs a factory with the virtual disk it produced inside a release-scoped holder, and offers
 * static helpers that open or create disks through that factory. When a caller leaves the device
 * type as Unknown, the open and differencing-create helpers pick it from a file extension instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Uni.Core.Base.Extensions;
using Uni.Core.Lifecycle;

namespace Ralrelia.Guest.Core.Services.VirtualDisks
{
    public partial class VirtualDiskHolder : ReleaseScopedObjectHolder<IVirtualDiskFactory, IVirtualDisk>, IVirtualDiskHolder
    {
        /// <summary>
        /// Case-insensitive, so "BASE.AVHDX" maps to VHDX; the avhd forms share the type of their
        /// base formats.
        /// </summary>
        private static readonly IDictionary<string, DeviceType> DeviceTypeMap = new Dictionary<string, DeviceType>(StringComparer.OrdinalIgnoreCase)
        {
            {".iso", DeviceType.ISO},
            {".vhd", DeviceType.VHD},
            {".avhd", DeviceType.VHD},
            {".vhdx", DeviceType.VHDX},
            {".avhdx", DeviceType.VHDX},
        };

        public VirtualDiskHolder(IVirtualDiskFactory factory, IVirtualDisk disk) : base(factory, disk)
        {
        }

        public IVirtualDisk Disk
        {
            get { return ScopedObject; }
        }

        public static VirtualDiskHolder Open(IVirtualDiskFactory factory, string filePath, VirtualDiskAccess access, DeviceType type = DeviceType.Unknown)
        {
            // The type is inferred from filePath only when the caller passes Unknown; an unmapped
            // extension still sends Unknown to the factory.
            return new VirtualDiskHolder(factory, factory.Open(filePath, access, type == DeviceType.Unknown ? GetDeviceTypeFromExt(filePath) : type));
        }

        public static VirtualDiskHolder Create(IVirtualDiskFactory factory, string filePath, string parentDiskPath, VirtualDiskAccess access, CreateVirtualDiskFlag flags = CreateVirtualDiskFlag.None, DeviceType type = DeviceType.Unknown)
        {
            // For a differencing disk the type comes from the parent's extension, not the new
            // file's, so the child takes the parent's format.
            return new VirtualDiskHolder(factory, factory.Create(filePath, parentDiskPath, access, flags, type == DeviceType.Unknown ? GetDeviceTypeFromExt(parentDiskPath) : type));
        }

        public static VirtualDiskHolder Create(IVirtualDiskFactory factory, string filePath, ulong size, VirtualDiskAccess access, CreateVirtualDiskFlag flags = CreateVirtualDiskFlag.None, DeviceType type = DeviceType.VHD)
        {
            // No inference here; the type defaults to VHD.
            return new VirtualDiskHolder(factory, factory.Create(filePath, size, access, flags, type));
        }

        private static DeviceType GetDeviceTypeFromExt(string filePath)
        {
            var ext = Path.GetExtension(filePath);
            // Path.GetExtension returns null only for a null path. A path without an extension
            // yields an empty string, which is not in the map and also gives Unknown.
            return ext == null ? DeviceType.Unknown : DeviceTypeMap.GetValueOrDefault(ext, DeviceType.Unknown);
        }
    }
}
