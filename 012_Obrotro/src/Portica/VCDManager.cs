/*
 * Owns the list of redirection drivers (drive, parallel, serial and audio) and passes each
 * lifecycle call to all of them in list order. Bind builds one IOCTL_CDM_BIND_INFO for a session,
 * including a policy bitmask from GetCdmPolicies, and hands that same struct to every driver.
 * Unbind does the same with an unbind struct. Configure, Start, Stop and the suspend and resume
 * notices only loop over the drivers. The audio slot gets an AudioRedirector when
 * AudioRedirector.IsAvailable() returns true, and otherwise a LegacyCdmRedirector on the audio
 * device.
 */
using System.Collections.Generic;
using System.Reflection;
using Obrotro.Utils.Diagnostics;
using System;

using Obrotro.GroupPolicy.GpfxObjects;
using System.Management;

namespace Obrotro.Portica
{
    /*
     * This is the managing class for all the CDM drivers
     * A single class instance is created for all session, but the separate CDM driver instances are shared across all active sessions
     * */
    class VCDManager
    {
        /// <summary>
        /// Version value placed in every bind request.
        /// </summary>
        const uint CDM_SERVICE_VERSION3 = 0x8;
        /// <summary>
        /// Filled once in the constructor and not changed afterwards. The order of the Add calls is
        /// the order of every loop below.
        /// </summary>
        List<IVirtualChannelControl> _drivers;

        /// <summary>
        /// Get the CDM policies by calling GPFX.dll
        /// </summary>
        uint GetCdmPolicies(uint SessionID)
        {
            // Bits set here: 0x1 floppy, 0x2 fixed, 0x4 network, 0x8 CD-ROM, 0x40 removable, 0x80
            // read-only mapped drives. Bits 0x10 and 0x20 are never set.
            uint cdmPolicies = 0;
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            VirtualChannelAccessors VirtualChannelPolicies = new VirtualChannelAccessors((int)SessionID);
            bool EnableVirtualChannelPolicies = false;
            EnableVirtualChannelPolicies = VirtualChannelPolicies.AllowDriveRedir ;
            // AllowDriveRedir gates everything else: when it is false the mask is 0, whatever the
            // other policies say.
            if (EnableVirtualChannelPolicies) 
            {
                //
                // Build the CDM Policies
                //
                // Convert each boolean policy value read from the GPFX API over to the actual bitmask values
                //
                if (VirtualChannelPolicies.AllowFloppyDrives)
                {
                    cdmPolicies |= 0x1;
                }
                trace.Log("AllowFloppyDrives = {0}", VirtualChannelPolicies.AllowFloppyDrives);
                
                if (VirtualChannelPolicies.AllowFixedDrives)
                {
                    cdmPolicies |= 0x2;
                }
                trace.Log("AllowFixedDrives = {0}", VirtualChannelPolicies.AllowFixedDrives);
                if (VirtualChannelPolicies.AllowNetworkDrives)
                {
                    cdmPolicies |=  0x4;
                }
                trace.Log("AllowNetworkDrives = {0}", VirtualChannelPolicies.AllowNetworkDrives);
                if (VirtualChannelPolicies.AllowCdromDrives)
                {
                    cdmPolicies |= 0x8;
                }
                trace.Log("AllowCdromDrives = {0}", VirtualChannelPolicies.AllowCdromDrives);
                if (VirtualChannelPolicies.AllowRemoveableDrives)
                {
                    // Example: with floppy, fixed and removable allowed and the rest not, the mask
                    // is 0x1 | 0x2 | 0x40 = 0x43.
                    cdmPolicies |= 0x40;
                    trace.Log("bDisableUsb: cdmpolicies = {0}", cdmPolicies);
                }
                trace.Log("AllowRemoveableDrives = {0}", VirtualChannelPolicies.AllowRemoveableDrives);
   
                // Read-only is a separate bit ORed in beside the allow bits, not a replacement for
                // them.
                if (VirtualChannelPolicies.ReadOnlyMappedDrive)
                {
                    cdmPolicies |= 0x80;
                    trace.Log("bReadOnlyMappedDrive: cdmpolicies = {0}", cdmPolicies);
                }
                trace.Log("ReadOnlyMappedDrive = {0}", VirtualChannelPolicies.ReadOnlyMappedDrive);
            }
            else
            {
                trace.Log("CDM Disabled due to policy settings. AllowdriveRedir = {0}", EnableVirtualChannelPolicies);
                cdmPolicies = 0;
            }

            trace.Log("GetCdmPolicies Exit. CDM Policies return value is: {0}", cdmPolicies);
            return cdmPolicies;
        }
        /// <summary>
        /// Device paths are fixed here, and the same driver instances serve every session bound
        /// later.
        /// </summary>
        public VCDManager()
        {
            _drivers = new List<IVirtualChannelControl>();

            // Create drive redirector instance
            _drivers.Add(new DriveRedirector("DriveRedirector", "\\\\.\\PicaDriveControl"));
            // Create port redirector instances
            _drivers.Add(new LegacyCdmRedirector("ParallelRedirector", "\\\\.\\PicaParallelRedirector"));
            _drivers.Add(new LegacyCdmRedirector("SerialRedirector", "\\\\.\\PicaSerialRedirector"));
            //
            // Check what is presently installed on the system, and select either AudioRedir or PicaAudioRedir
            //
            if (AudioRedirector.IsAvailable())
            {
                // Create new audio redirector instance
                _drivers.Add(new AudioRedirector());
            }
            else
            {
                // Fall back to standard CDM driver, here for any cases where AudioRedir service isn't available
                _drivers.Add(new LegacyCdmRedirector("AudioRedirector", "\\\\.\\PicaAudioRedirector"));
            }
        }

        public void Start()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            foreach (IVirtualChannelControl driver in _drivers)
            {
                // Each driver is started in list order, and any false result is ignored.
                driver.Start();
            }

            trace.Exit();
        }

        public void Stop()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            foreach (IVirtualChannelControl driver in _drivers)
            {
                driver.Stop();
            }

            trace.Exit();
        }

        public void Configure()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            foreach (IVirtualChannelControl driver in _drivers)
            {
                /*
                 * each virtual channel driver has it's own Configuration methods
                 * defined in the derived class 
                 * */
                driver.SetConfiguration();
            }

            trace.Exit();
        }

        public bool Bind(uint SessionID)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool ret = true;

            // One struct is built per call and passed by ref to each driver in turn. The base Bind
            // only copies it into an unmanaged buffer.
            IOCTL_CDM_BIND_INFO bindInfo = new IOCTL_CDM_BIND_INFO();
            bindInfo.Status = 0;
            bindInfo.FaultParameter = 0;
            bindInfo.IcaDeviceHandle = 0;
            bindInfo.Version = CDM_SERVICE_VERSION3;
            bindInfo.QualityOfService = 0;
            bindInfo.CacheSize = 0;
            bindInfo.CacheAlwaysWT = 0;
            bindInfo.UserPolicy_Driver = GetCdmPolicies(SessionID);
            trace.Log("cdm driver policy :{0}", bindInfo.UserPolicy_Driver);

            // LogonId and TransportName both come from the session id; the name is its decimal
            // text.
            bindInfo.LogonId = SessionID;
            bindInfo.TransportName = SessionID.ToString();
            // Byte length of the UTF-16 name at two bytes per char: session 12 gives "12", length
            // 2, so 4.
            bindInfo.TransportNameLength = (uint)bindInfo.TransportName.Length * 2;

            foreach (IVirtualChannelControl driver in _drivers)
            {
                // ret is overwritten on each pass, so the method returns the last driver's result
                // and an earlier failure shows only in the log. Every driver is tried whatever the
                // earlier results were.
                ret = driver.Bind(ref bindInfo);

                if (!ret)
                {
                    trace.Log("Return:{0}", ret);
                }
            }

            trace.Exit("Return:{0}", ret);

            return ret;
        }

        public void Unbind(uint SessionID)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            IOCTL_CDM_UNBIND_INFO unbindInfo = new IOCTL_CDM_UNBIND_INFO();
            unbindInfo.Status = 0;
            unbindInfo.FaultParameter = 0;
            unbindInfo.IcaDeviceHandle = 0;
            // ForceLevel 1 is sent to every driver. The name and length follow the same rule as in
            // Bind.
            unbindInfo.ForceLevel = 1;
            unbindInfo.LogonId = SessionID;
            unbindInfo.TransportName = SessionID.ToString();
            unbindInfo.TransportNameLength = (uint)unbindInfo.TransportName.Length * 2;

            foreach (IVirtualChannelControl driver in _drivers)
            {
                // Results are discarded, and every driver is unbound even if one returns false.
                driver.Unbind(ref unbindInfo);
            }

            trace.Exit();
        }

        public void NotifySuspended(uint SessionID)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            foreach (IVirtualChannelControl driver in _drivers)
            {
                // The base versions return true without acting, and the result is ignored here.
                driver.NotifySuspended(SessionID);
            }

            trace.Exit();
        }

        public void NotifyResumed(uint SessionID)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            foreach (IVirtualChannelControl driver in _drivers)
            {
                driver.NotifyResumed(SessionID);
            }

            trace.Exit();
        }
    }
}
