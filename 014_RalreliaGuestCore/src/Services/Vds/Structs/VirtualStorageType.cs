/*
 * Identifies a virtual storage device by its device type and vendor GUID.
 */
using System;
using System.Runtime.InteropServices;
using Ralrelia.Guest.Core.Services.Vds.Enums;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    public struct VirtualStorageType
    {
        public VirtualDeviceType Type;
        public Guid VendorId;
    }
}
