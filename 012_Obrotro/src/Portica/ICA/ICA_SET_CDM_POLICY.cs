using System.Runtime.InteropServices;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Input of the ICA_SET_CDM_POLICY ioctl: the client drive and port mapping policies of a
    /// session. UserPolicy_Driver holds CdmDriveDeviceFlags bits; the others are 0 or 1, except
    /// the directory cache timeout in milliseconds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ICA_SET_CDM_POLICY
    {
        public uint UserPolicy_Driver;
        public uint UserPolicy_Com;
        public uint UserPolicy_Lpt;
        public uint UserPolicy_Printer;
        public uint UserPolicy_Audio;
        public uint UserPolicy_AudioIn;
        public uint UserPolicy_AsyncDiskWrites;
        public uint UserPolicy_DiskReadAhead;
        public uint UserPolicy_DirectoryCaching;
        public uint UserPolicy_DirCacheTimeoutInMs;
    }
}
