/*
 * Prepares the unirsd service: it creates or opens the service's HKLM key, writes the machine
 * state, the hive template path and the mount path, and then sets the service to manual start. The
 * mount path ends in RSD_UepMount, the same root under which the task schedule code reads the user
 * layer's tasks.
 */
using System.ServiceProcess;
using Microsoft.Win32;
using Uni.Core.Interfaces;
using Ralrelia.Guest.Core.RegistryDefinitions;
using Ralrelia.Guest.Core.Services.Interfaces;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    public class UniRsdConfigurationService : IUniRsdConfigurationService
    {
        private readonly IRegistryRoot _registryRoot;
        private readonly IWindowsServiceControl _serviceControl;
        public const string UnirsdPath = @"SYSTEM\CurrentControlSet\services\unirsd";
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.
            MethodBase.GetCurrentMethod().DeclaringType);

        public UniRsdConfigurationService(IRegistryRoot registryRoot, IWindowsServiceControl serviceControl)
        {
            _registryRoot = registryRoot;
            _serviceControl = serviceControl;
        }

        public void Configure()
        {
            Log.InfoFormat("Configuring unirsd");

            // CreateSubKey opens the key if it already exists, so repeated calls overwrite the
            // same three values.
            using (var unirsd = (_registryRoot.LocalMachine.CreateSubKey(UnirsdPath, Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree)).As<IUniRsdKey>(true))
            {
                unirsd.MachineState = 1;
                unirsd.HivePath = @"\Program Files\Ralrelia\Etc\PUEPTemplate.hive";
                unirsd.MountPath = @"\Registry\Machine\RSD_UepMount";
            }

            _serviceControl.SetStartType("unirsd", ServiceStartMode.Manual);
        }
    }
}
