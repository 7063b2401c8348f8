/*
 * Exposes a virtual disk through a holder that callers dispose when they are done.
 */
using System;

namespace Ralrelia.Guest.Core.Services.VirtualDisks
{
    public interface IVirtualDiskHolder : IDisposable
    {
        IVirtualDisk Disk { get; }
    }
}
