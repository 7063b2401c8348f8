/*
 * Configures the drive redirection driver. SetConfiguration fills a Configuration struct with
 * defaults, overwrites them from group policy accessors, may take a UNC prefix from a native
 * PicaProvider.dll, and sends the struct to the device with the CDM_SETCONFIG ioctl inherited from
 * VirtualChannelDriver. The provider library is loaded lazily into the static PicaProvider handle,
 * which all instances share. GetUncInfo loads that library on first use and calls its GetUncInfo
 * export through a delegate. Start, Stop, Bind and Unbind are inherited from the base class
 * unchanged.
 */
using System;
using System.Runtime.InteropServices;

using Obrotro.GroupPolicy.GpfxObjects;
using Obrotro.ICA;
using Obrotro.Portica.Configuration;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;
using System.Reflection;
using Obrotro.Portica.Base;
using System.IO;

namespace Obrotro.Portica
{
    class DriveRedirector : VirtualChannelDriver
    {
        /// <summary>
        /// Managed signature for the provider's GetUncInfo export: it fills the struct passed by
        /// reference and returns a status, which SetConfiguration treats as success when it is 0.
        /// </summary>
        public delegate uint GetUncInfoDelegate(ref UNC_INFO info);
       
        /// <summary>
        /// Handle of the loaded PicaProvider.dll. IntPtr.Zero means not loaded, and in that state
        /// every GetUncInfo call tries to load it again.
        /// </summary>
        public static IntPtr PicaProvider = IntPtr.Zero;
        const int UNC_PREFIX_MAX = 32;

        public static void InitPicaProvider()
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                // The DLL is looked for only in the directory of the executing assembly.
                var executingPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var providerPath = Path.Combine(executingPath, "PicaProvider.dll");
                trace.Log("ProviderPath: {0}", providerPath);

                if (File.Exists(providerPath))
                {
                    PicaProvider = Dll.LoadWin32Library(providerPath);
                    trace.Log("Provider loaded.");
                }
                else
                {
                    trace.Log("Provider not found.");
                }
            }
            catch (System.ApplicationException e)
            {
                trace.Except(e);
                PicaProvider = IntPtr.Zero;
            }

            trace.Exit();
        }

        public static uint GetUncInfo(ref UNC_INFO info)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            
            // Stays 0 when the provider cannot be loaded, so callers see 0 even though info is
            // untouched. SetConfiguration copes with this through its null check on Prefix.
            uint z = 0;
            if( PicaProvider == IntPtr.Zero)
            {
                InitPicaProvider();
            }            
            if (PicaProvider != IntPtr.Zero)
            {                
                // The export is looked up by name on every call; the library handle is cached, the
                // function pointer is not.
                IntPtr NativeFunctionPointer = Dll.GetProcAddress(PicaProvider, "GetUncInfo");
                var Delegate = (DriveRedirector.GetUncInfoDelegate)Marshal.GetDelegateForFunctionPointer(NativeFunctionPointer, typeof(DriveRedirector.GetUncInfoDelegate));
                z = Delegate(ref info);
            }

            trace.Exit();
            return z;
        }
        #region Declarations
        /// <summary>
        /// Sequential Unicode layout copied byte for byte to the driver: 13 uints (52 bytes)
        /// followed by an inline 32-char UncPrefix buffer (64 bytes), 116 bytes in all. Field order
        /// and sizes must match what the driver reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct Configuration
        {
            public uint            Version;
            public uint            RequestTimeout;
            public uint            MaxNetCommands;
            public uint            CacheTimeout;
            public uint            DirCacheTimeout;
            public uint            RemoveableCacheTimeout;
            public uint            CacheFlags;
            public uint            CacheSize;
            public uint            DisableAsyncRead;
            public uint            DisableAsyncWrite;
            public uint            ExecuteFromMappedDrive;
            public uint            ReadOnlyMappedDrive;
            public uint            EnableNewTime;
            /// <summary>
            /// ByValTStr keeps a fixed 32-char buffer that includes the terminator, so a prefix
            /// longer than 31 characters is cut off when marshalled.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string          UncPrefix;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct UNC_INFO
        {
            /// <summary>
            /// The caller sets Size to Marshal.SizeOf of this struct, which is 4 + 64 = 68 bytes.
            /// </summary>
            public uint Size;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Prefix;
        }
        #endregion

        public DriveRedirector(string name, string device)
            : base(name, device)
        { }

        public override bool SetConfiguration()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            ConfigurationManager cfgMgr = Singleton<ConfigurationManager>.Instance;
            string key = "/System/" + Name + "/";

            // Defaults come first, and most are overwritten below from policy. Only Version,
            // ReadOnlyMappedDrive and the "Client" prefix can survive from this block.
            Configuration cfg = new Configuration();
            cfg.Version              = 1;
            cfg.RequestTimeout       = 600;
            cfg.MaxNetCommands       = 16;
            cfg.CacheTimeout         = 60;
            cfg.DirCacheTimeout      = 30;
            cfg.RemoveableCacheTimeout=10;
            cfg.CacheFlags           =0;
            cfg.CacheSize            =4096;
            cfg.DisableAsyncRead     = 0;
            cfg.DisableAsyncWrite    = 0;
            cfg.ExecuteFromMappedDrive = 0;
            cfg.ReadOnlyMappedDrive  = 0;
            cfg.UncPrefix            = "Client";
            cfg.EnableNewTime        = 0;

            trace.Log("Attempting to obtain AD policy settings");
            // Policy values are read with the FORCE_USE_ICAFILE lock setting and the
            // CACHE_PASS_FORWARD cache setting. Each numeric value is then cast to uint as it is.
            CDMSettingsAccessors cdmSettings = new CDMSettingsAccessors(
                Obrotro.GroupPolicy.Accessors.LockSetting.FORCE_USE_ICAFILE,
                Obrotro.GroupPolicy.Accessors.CacheSetting.CACHE_PASS_FORWARD
                );
            cfg.RequestTimeout = (uint)cdmSettings.RequestTimeout;
            cfg.MaxNetCommands = (uint)cdmSettings.MaxNetCmds;
            cfg.CacheTimeout = (uint)cdmSettings.CacheTimeout;
            cfg.DirCacheTimeout = (uint)cdmSettings.DirCacheTimeout;
            cfg.RemoveableCacheTimeout = (uint)cdmSettings.RemovableCacheTimeout;
            cfg.CacheFlags = (uint) cdmSettings.CacheFlags;
            cfg.CacheSize = (uint)cdmSettings.CacheSize;
            cfg.EnableNewTime = (uint)cdmSettings.EnableNewTime;
            trace.Log("config.RequestTimeout = {0}", cfg.RequestTimeout);
            trace.Log("config.MaxNetCommands = {0}", cfg.MaxNetCommands);
            trace.Log("config.CacheTimeout = {0}", cfg.CacheTimeout);
            trace.Log("config.DirCacheTimeout = {0}", cfg.DirCacheTimeout);
            trace.Log("config.RemoveableCacheTimeout = {0}", cfg.RemoveableCacheTimeout);
            trace.Log("config.CacheFlags = {0}", cfg.CacheFlags);
            trace.Log("config.CacheSize = {0}", cfg.CacheSize);
            trace.Log("config.EnableNewTime = {0}", cfg.EnableNewTime);
            // Each of the three boolean policies can only raise its flag to 1; false leaves the 0
            // from the defaults.
            if (cdmSettings.DisableAsyncRead)
                cfg.DisableAsyncRead = 1;
            trace.Log("config.DisableAsyncRead = {0}", cfg.DisableAsyncRead);
            if (cdmSettings.DisableAsyncWrite)
                cfg.DisableAsyncWrite = 1;
            trace.Log("config.DisableAsyncWrite = {0}", cfg.DisableAsyncWrite);
            if (cdmSettings.ExecuteFromMappedDrive)
                cfg.ExecuteFromMappedDrive = 1;
            trace.Log("config.ExecuteFromMappedDrive = {0}", cfg.ExecuteFromMappedDrive);

            UNC_INFO uncInfo = new UNC_INFO();
            uncInfo.Size = (uint)Marshal.SizeOf(uncInfo);
                        
            // Prefix replaces "Client" only when the call returns 0 and Prefix was filled. With no
            // provider, GetUncInfo returns 0 but Prefix stays null, so "Client" is kept.
            if( GetUncInfo(ref uncInfo) == 0 && uncInfo.Prefix != null)
            {
                cfg.UncPrefix = uncInfo.Prefix;
            }

            // AllocCopy marshals cfg into an unmanaged buffer, and the using block disposes that
            // buffer after the ioctl returns.
            using (UnmanagedBuffer buffer = UnmanagedBuffer.AllocCopy(cfg, MethodBase.GetCurrentMethod()))
            {
                bool ret = SendIoctl(IOCTL.CDM_SETCONFIG, buffer);
                trace.Exit("Result:{0}", ret);
                return ret;
            }
        }
    }
}
