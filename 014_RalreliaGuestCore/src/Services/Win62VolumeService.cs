/*
 * Lists a physical drive's volumes after asking the drive, through the AreVolumesReady control
 * code, to wait until its volumes are ready. If the drive cannot be opened or the wait fails, this
 * is only logged, and GetVolumeList runs in every case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using Uni.Core.Interfaces;
using Ralrelia.Guest.Core.Services.Interfaces;


namespace Ralrelia.Guest.Core.Services
{
    public class Win62VolumeService : VolumeService
    {
        public Win62VolumeService(INativeMethods nativeMethods, IRegistryRoot registryRoot) : base(nativeMethods, registryRoot)
        {

        }

        public override IEnumerable<string> EnumerateVolumesOnDrive(string physicalDrivePath)
        {
            using (var driveHandle = NativeMethods.CreateFile(physicalDrivePath, FileAccess.Read, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, FileAttributes.Normal, IntPtr.Zero))
            {
                if (driveHandle.IsInvalid)
                {
                    // The exception object that LogWin32Error returns is not thrown here, so the
                    // method falls through to enumeration.
                    NativeMethodLogger.LogWin32Error(NativeMethods.GetLastWin32Error(), "Failed to open handle to drive {0}.  Can't wait for volumes to come online.  Enumerating volumes anyway", physicalDrivePath);
                }
                else
                {
                    uint bytesReturned;
                    // The call carries no input or output buffers, so only its result code
                    // matters.
                    var err = NativeMethods.DeviceIoControl(driveHandle,
                        DeviceControlCodes.AreVolumesReady,
                        IntPtr.Zero,
                        0,
                        IntPtr.Zero,
                        0,
                        out bytesReturned,
                        IntPtr.Zero);
                    if (err != 0)
                        NativeMethodLogger.LogWin32Error(err, "Failed to wait for volumes of {0} to come online. Enumerating volumes anyway.", physicalDrivePath);
                }
            }

            // The drive handle is already closed by the time enumeration begins.
            return GetVolumeList(physicalDrivePath);
        }
    }
}
