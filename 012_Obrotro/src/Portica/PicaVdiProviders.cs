using System;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    /// <summary>
    /// Tells a virtual machine from a physical one by the system maker and model the firmware
    /// reports, matched against the hypervisors that host VDI desktops.
    /// </summary>
    internal static class PicaVdiProviders
    {
        private const string BiosKeyPath = @"HARDWARE\DESCRIPTION\System\BIOS";

        private static readonly string[] Hypervisors =
        {
            "VMware", "Virtual Machine", "Xen", "KVM", "QEMU", "VirtualBox", "Nutanix", "Amazon EC2", "Google Compute Engine"
        };

        /// <summary>
        /// False when the firmware values are missing.
        /// </summary>
        public static bool IsVM()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool isVM = false;
            using (RegistryKey bios = Registry.LocalMachine.OpenSubKey(BiosKeyPath))
            {
                if (bios != null)
                {
                    string system = string.Format("{0} {1}", bios.GetValue("SystemManufacturer"), bios.GetValue("SystemProductName"));
                    trace.Log("System: {0}", system);
                    isVM = Hypervisors.Any(h => system.IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0);
                }
            }
            trace.Exit("Result: {0}", isVM);
            return isVM;
        }
    }
}
