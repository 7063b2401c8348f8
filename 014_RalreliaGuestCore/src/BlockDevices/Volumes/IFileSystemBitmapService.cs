/*
 * Contract for paging a volume's allocation bitmap into a buffer that the caller owns.
 */
using System.Collections.Generic;
using Ralrelia.Guest.Core.Components.Interfaces;

namespace Ralrelia.Guest.Core.BlockDevices.Volumes
{
    internal interface IFileSystemBitmapService
    {
        IEnumerable<BitmapBufferInfo> EnumerateBitmap(IOverlappedFile volume, long[] buffer);
    }
}
