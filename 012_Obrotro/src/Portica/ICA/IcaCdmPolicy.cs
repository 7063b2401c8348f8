/*
 * Builds an ICA_SET_CDM_POLICY block for one session and sends it down the client stack with the
 * ICA_SET_CDM_POLICY IOCTL. PushCdmPoliciesToWd calls MarshalCdmPolicies, which starts from fixed
 * defaults. It then narrows the drive-type mask from the session's virtual channel policy
 * accessors and switches the COM, LPT, printer and async write options. For COM and LPT, a value
 * under the deprecated registry key, read through GetDeprecatedVCPolicies, is checked before the
 * policy accessor. Several of these choices are also recorded through the CtxCeipProv singleton,
 * grouped by the client product id read from the locked IcaSession.
 */
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;
using System;
using System.Reflection;
using Microsoft.Win32;
using Obrotro.GroupPolicy.GpfxObjects;
using Obrotro.GalretiaCeip;


namespace Obrotro.Portica.ICA
{
    internal static class IcaCdmPolicy
    {
        // CDM Policy constant flags
        //
        // Driver policy enable/disable flags
        [Flags]
        private enum CdmDriveDeviceFlags : uint
        {
            /// <summary>
            /// Each flag is one bit of UserPolicy_Driver, and MarshalCdmPolicies clears a bit when
            /// the matching allow policy is off.
            /// </summary>
            CDM_REMOVEABLE = 0x00000001,
            CDM_FIXED      = 0x00000002,
            CDM_REMOTE     = 0x00000004,
            CDM_CDROM      = 0x00000008,
            CDM_USB        = 0x00000040,
        };

        /// <summary>
        /// All five drive bits together: 0x01|0x02|0x04|0x08|0x40 = 0x4F, the starting mask before
        /// any drive policy is applied.
        /// </summary>
        private const uint CDM_DRIVER_POLICY_ALL_FLAG = (uint)(
            CdmDriveDeviceFlags.CDM_REMOVEABLE                          |
            CdmDriveDeviceFlags.CDM_FIXED                               |
            CdmDriveDeviceFlags.CDM_REMOTE                              |
            CdmDriveDeviceFlags.CDM_CDROM                               |
            CdmDriveDeviceFlags.CDM_USB );

        // Policies to send down to Workstation driver via IOCTL ICA_SET_CDM_POLICY
        public static bool PushCdmPoliciesToWd(IcaClientStack stack, uint SessionID)
        {
            bool fret = false;
            // The struct built for this session is placed in an unmanaged buffer that exists only
            // for the IOCTL call; the using block releases it whether or not the call succeeds.
            using (UnmanagedBuffer obuf = UnmanagedBuffer.AllocCopy(MarshalCdmPolicies(SessionID), System.Reflection.MethodBase.GetCurrentMethod()))
            {
                // The stack's result is returned as is; no output buffer is passed, so nothing is
                // read back from the driver.
                fret = stack.DeviceIoControl(Ioctl.IOCTL.ICA_SET_CDM_POLICY, obuf, null);
            }
            return fret;
        }

        // Deprecated product: Device Access. 
        // Try reading from registry whether deprecated feature is requested.
        public static bool GetDeprecatedVCPolicies(string Value, ref int Result)
        {
            bool fret = false;
            // Result is zeroed before the read, so a missing value, a failed cast or an exception
            // always leave it at 0, with false returned.
            Result = 0;
            
            FunctionTrace e = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            try
            {
                // Only the value name varies; every deprecated setting is read from this one key.
                object temp = RegistryUtilities.GetRegValue(
                    "SOFTWARE\\Obrotro\\GroupPolicy\\Defaults\\Deprecated", Value);

                if (temp != null)
                {
                    // The unboxing cast (int)temp throws InvalidCastException when the stored
                    // value is not a boxed int, and the catch below turns that into a false
                    // return.
                    e.Log("Value of Data is {0} and type is {1}", (int)temp, temp.GetType().Name);
                    Result = (int)temp;
                    fret = true;
                }
                else
                {
                    e.Log("Failed to read value of registry: HKLM\\SOFTWARE\\Obrotro\\GroupPolicy\\Deprecated\\{0}", Value);
                }
            }
            catch (Exception exception)
            {
                // Exceptions from the read and the cast are logged and not rethrown, so
                // MarshalCdmPolicies treats an error the same as an absent value.
                e.Log("Exception caught: {0}", exception.Message);
            }

            e.Exit();
            return fret;
        }

        // Read policy settings from AD Group Policy objects or Obrotro group policy objects in registry
        // and build ICA_SET_CDM_POLICY struct
        private static ICA_SET_CDM_POLICY MarshalCdmPolicies(uint sessionID)
        {
            FunctionTrace e = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            e.Log("Attempting to obtain AD policy settings.  Session ID = {0}", sessionID);

            GraphicsAccessors gfxAccessors = new GraphicsAccessors((int)sessionID);
            // Policy values are looked up per session through this accessor; the uint session ID
            // is cast to int for it.
            VirtualChannelAccessors vcAccessors = new VirtualChannelAccessors((int)sessionID);

            ICA_SET_CDM_POLICY result = new ICA_SET_CDM_POLICY();

            // Set some defaults
            result.UserPolicy_Driver = CDM_DRIVER_POLICY_ALL_FLAG;
            result.UserPolicy_Com = 0;
            result.UserPolicy_Lpt = 0;
            result.UserPolicy_Printer = 1;
            // Audio, AudioIn, DiskReadAhead, DirectoryCaching and the 500 ms directory cache
            // timeout are not changed anywhere below, so they always reach the driver with these
            // values.
            result.UserPolicy_Audio = 1;
            result.UserPolicy_AudioIn = 1;
            result.UserPolicy_AsyncDiskWrites = 0;
            result.UserPolicy_DiskReadAhead = 1;
            result.UserPolicy_DirectoryCaching = 1;
            result.UserPolicy_DirCacheTimeoutInMs = 500;

            // When drive redirection is off, the whole drive mask is cleared. Otherwise each
            // disallowed drive type removes only its own bit from the 0x4F default.
            bool driveRedirection = false;
            driveRedirection = vcAccessors.AllowDriveRedir;

            int clientProductId = 0;
            // The product id is copied out under the session lock, so the lock is held only for
            // this read; the value is used only to group the CeipSetStringValue records below.
            using (LockedItem<IcaSession> session = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
            {
                clientProductId = session.Item.ClientConfig.ClientProductId;
            }

            if (driveRedirection)
            {
                // Example: with floppy and network drives disallowed and the rest allowed, 0x4F &
                // ~0x01 & ~0x04 = 0x4A is sent.
                if (!vcAccessors.AllowFloppyDrives)
                {
                    result.UserPolicy_Driver &= ~((uint)CdmDriveDeviceFlags.CDM_REMOVEABLE);
                }
                e.Log("AllowFloppyDrives = {0}", vcAccessors.AllowFloppyDrives);

                if (!vcAccessors.AllowFixedDrives)
                {
                    result.UserPolicy_Driver &= ~((uint)CdmDriveDeviceFlags.CDM_FIXED);
                }
                e.Log("AllowFixedDrives = {0}", vcAccessors.AllowFixedDrives);

                if (!vcAccessors.AllowNetworkDrives)
                {
                    result.UserPolicy_Driver &= ~((uint)CdmDriveDeviceFlags.CDM_REMOTE);
                }
                e.Log("AllowNetworkDrives = {0}", vcAccessors.AllowNetworkDrives);

                if (!vcAccessors.AllowCdromDrives)
                {
                    result.UserPolicy_Driver &= ~((uint)CdmDriveDeviceFlags.CDM_CDROM);
                }
                e.Log("AllowCdromDrives = {0}", vcAccessors.AllowCdromDrives);

                // AllowRemoveableDrives controls the CDM_USB bit, not CDM_REMOVEABLE;
                // CDM_REMOVEABLE is controlled by AllowFloppyDrives above.
                if (!vcAccessors.AllowRemoveableDrives)
                {
                    // Send policy to driver to disable USB drives
                    result.UserPolicy_Driver &= ~((uint)CdmDriveDeviceFlags.CDM_USB);

                    // CEIP Live
                    Singleton<CtxCeipProv>.Instance.CeipSetStringValue(
                        "HDX Hostcore", "CDM", "AllowRemoveableDrivesPolicy",
                        "Disabled", CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE, clientProductId);
                }
                e.Log("AllowRemoveableDrives = {0}", vcAccessors.AllowRemoveableDrives);

                // ReadOnlyMappedDrive is only logged and recorded here; it sets no field of the
                // struct.
                if (vcAccessors.ReadOnlyMappedDrive)
                {
                    Singleton<CtxCeipProv>.Instance.CeipSetStringValue(
                        "HDX Hostcore", "CDM", "ReadOnlyMappedDrivePolicy",
                        "Enabled", CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE, clientProductId);
                }
                e.Log("ReadOnlyMappedDrive = {0}", vcAccessors.ReadOnlyMappedDrive);

            }
            else
            {
                // A zero mask is sent, and the individual drive-type policies are not consulted in
                // this case.
                result.UserPolicy_Driver = 0;
            }

            // Shared by both deprecated lookups. GetDeprecatedVCPolicies resets it to 0 on each
            // call, so the LPT check never sees the COM value.
            int deprecatedValue = 0;

            // Check deprecated registry policies first, give highest priority.
            if (GetDeprecatedVCPolicies("AllowComPortRedirection", ref deprecatedValue) == true)
            {
                // Only a stored value of exactly 1 enables COM. Any other value, such as 0, leaves
                // UserPolicy_Com at 0, and the policy check below can still enable it, so the
                // registry can force the port on but not off.
                bool comAllowed = ((deprecatedValue == 1) ? true : false);
                if (comAllowed)
                {
                    result.UserPolicy_Com = 1;

                    // CEIP Live
                    Singleton<CtxCeipProv>.Instance.CeipSetStringValue(
                        "HDX Hostcore", "LPTCOM", "AllowComPortRedirectionByRegistry",
                        "Enabled", CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE, clientProductId);
                }
            }

            // Skipped when the registry already enabled COM, so at most one of the two COM
            // "Enabled" records is written per call.
            if (result.UserPolicy_Com != 1)
            {
                if (vcAccessors.AllowComPortRedirection)
                {
                    result.UserPolicy_Com = 1;

                    // CEIP Live
                    Singleton<CtxCeipProv>.Instance.CeipSetStringValue(
                        "HDX Hostcore", "LPTCOM", "AllowComPortRedirectionByPolicy",
                        "Enabled", CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE, clientProductId);
                }
            }

            // Check deprecated registry policies first, give highest priority.
            if (GetDeprecatedVCPolicies("AllowLptPortRedirection", ref deprecatedValue) == true)
            {
                // Same rule as for COM: a stored 1 enables LPT, and any other stored value defers
                // to the policy check below.
                bool lptAllowed = ((deprecatedValue == 1) ? true : false);
                if (lptAllowed)
                {
                    result.UserPolicy_Lpt = 1;

                    // CEIP Live
                    Singleton<CtxCeipProv>.Instance.CeipSetStringValue(
                        "HDX Hostcore", "LPTCOM", "AllowLptPortRedirectionByRegistry",
                        "Enabled", CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE, clientProductId);
                }
            }

            if (result.UserPolicy_Lpt != 1)
            {
                if (vcAccessors.AllowLptPortRedirection)
                {
                    result.UserPolicy_Lpt = 1;

                    // CEIP Live
                    Singleton<CtxCeipProv>.Instance.CeipSetStringValue(
                        "HDX Hostcore", "LPTCOM", "AllowLptPortRedirectionByPolicy",
                        "Enabled", CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE, clientProductId);
                }
            }


            // Printer redirection defaults to 1 and only policy can turn it off.
            if (!vcAccessors.AllowPrinterRedir)
            {
                result.UserPolicy_Printer = 0;
            }

            // Async disk writes default to 0 and only policy can turn them on.
            if (vcAccessors.UseAsyncWrites)
            {
                result.UserPolicy_AsyncDiskWrites = 1;
            }

            // The final values go to the trace on exit, with the drive mask in hex, e.g. 0x4F when
            // every drive type is allowed.
            e.Exit("Driver flags=0x{0:X}, COM={1}, LPT={2}, Printer={3}, Audio={4}, AudioIn={5}, AsyncDiskWrites={6}, DiskReadAhead={7}, DirCaching={8}, DirCacheTimeout={9}",
                   result.UserPolicy_Driver,
                   result.UserPolicy_Com,
                   result.UserPolicy_Lpt,
                   result.UserPolicy_Printer,
                   result.UserPolicy_Audio,
                   result.UserPolicy_AudioIn,
                   result.UserPolicy_AsyncDiskWrites,
                   result.UserPolicy_DiskReadAhead,
                   result.UserPolicy_DirectoryCaching,
                   result.UserPolicy_DirCacheTimeoutInMs
                   );

            return result;
        }
    }
}
