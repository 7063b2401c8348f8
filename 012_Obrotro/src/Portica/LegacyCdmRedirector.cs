/*
 * Drives the parallel, serial and fallback audio redirectors, which share one configuration
 * format. Start builds a Configuration from I/O group policy plus fixed audio buffer values and
 * sends it with CDM_START. Stop sends CDM_STOP with an empty buffer. Bind, Unbind and
 * SetConfiguration come from VirtualChannelDriver.
 */
using System.Reflection;
using Obrotro.GroupPolicy.GpfxObjects;
using Obrotro.ICA;
using Obrotro.Portica.Configuration;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;
using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    /// <summary>
    /// Class responsible for "redirecting" legacy CDM components
    /// namely parallel port redirection, serial port redirection and
    /// audio redirection
    /// </summary>
    class LegacyCdmRedirector : VirtualChannelDriver
    {
        /// <summary>
        /// No StructLayout attribute, so the default sequential layout applies: eleven uints, 44
        /// bytes, copied to the driver in this order.
        /// </summary>
        struct Configuration
        {
            public uint Size;
            public uint Version;
            public uint LockAndReadQuota;
            public uint RequestTimeOut;
            public uint MaxNetThreads;
            public uint MaxThreads;
            public uint AudioAdaptiveBufferEnable;
            public uint AudioInitialBufferNumber;
            public uint AudioMinBufferNumber;
            public uint AudioBufferToLatencyRatio;
            public uint AudioMinPlaybackTime;
        }

        public LegacyCdmRedirector(string name, string device)
            : base(name, device)
        { }

		public override bool Start()
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            ConfigurationManager cfgMgr = Singleton<ConfigurationManager>.Instance;

            // Declared without new, so the compiler requires every field to be assigned before
            // AllocCopy reads cfg. A field added to the struct needs an assignment in this method.
            Configuration cfg;
            cfg.Size = 0;
            cfg.Version = 1;

            trace.Log("Attempting to obtain AD policy settings");
            IOSettingsAccessors iOSettingsAccessors = new IOSettingsAccessors(
                Obrotro.GroupPolicy.Accessors.LockSetting.FORCE_USE_ICAFILE,
                Obrotro.GroupPolicy.Accessors.CacheSetting.CACHE_PASS_FORWARD
                );

            // The four policy values are cast to uint without range checks.
            cfg.LockAndReadQuota = (uint)iOSettingsAccessors.CdmLockAndReadQuota;
            cfg.RequestTimeOut = (uint)iOSettingsAccessors.CdmRequestTimeout;
            cfg.MaxNetThreads = (uint)iOSettingsAccessors.CdmMaxNetCommands;
            cfg.MaxThreads = (uint)iOSettingsAccessors.CdmMaxThreads;
            trace.Log("config.LockAndReadQuota = {0}", cfg.LockAndReadQuota);
            trace.Log("config.RequestTimeOut = {0}", cfg.RequestTimeOut);
            trace.Log("config.MaxNetThreads = {0}", cfg.MaxNetThreads);
            trace.Log("config.MaxThreads = {0}", cfg.MaxThreads);

            // The audio values are fixed here rather than read from policy. Every instance sends
            // them, including the parallel and serial ones.
            cfg.AudioAdaptiveBufferEnable = 1;
            cfg.AudioInitialBufferNumber = 10;
            cfg.AudioMinBufferNumber = 5;
            cfg.AudioBufferToLatencyRatio = 4;
            cfg.AudioMinPlaybackTime = 150;
			using (UnmanagedBuffer buffer = UnmanagedBuffer.AllocCopy(cfg, MethodBase.GetCurrentMethod()))
			{
				bool ret = SendIoctl(VirtualChannelDriver.IOCTL.CDM_START, buffer);
				trace.Exit("Result:{0}", ret);

				return ret;
			}
		}

		public override bool Stop()
		{
			var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			// Zero-byte buffer, because CDM_STOP carries no input data.
			UnmanagedBuffer buffer = new UnmanagedBuffer(0, MethodBase.GetCurrentMethod());
			bool ret = SendIoctl(VirtualChannelDriver.IOCTL.CDM_STOP, buffer);
			trace.Exit("Result:{0}", ret);

			return ret;
		}        		
    }
}
