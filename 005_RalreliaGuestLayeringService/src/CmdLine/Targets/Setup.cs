namespace Ralrelia.Guest.LayeringService.CmdLine.Targets
{
    using System.Diagnostics.CodeAnalysis;

    using CLAP;

    using Uni.Core.Interfaces;

    using Ralrelia.Guest.LayeringService.Services;
    using log4net;

    /// <summary>
    /// What the installer and upl-support run to set the service up on the machine.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class Setup
    {
        public const string WinlogonComponentsKeyName = @"SYSTEM\CurrentControlSet\Control\Winlogon\Notifications\Components";

        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private readonly IRegistryRoot _registryRoot;

        public Setup(IRegistryRoot registryRoot)
        {
            _registryRoot = registryRoot;
        }

        [Verb(Description = "Registers the service as the Winlogon component that gets the logon and logoff notifications.")]
        public void Register()
        {
            // The component is named as the service registers for the notifications when it starts.
            string name = SessionEventRegistrar.ServiceName;
            using (var key = _registryRoot.LocalMachine.CreateSubKey(WinlogonComponentsKeyName + "\\" + name))
            {
                key.SetValue("ServiceName", name);
                key.SetValue("Events", "Logon,Logoff");
            }

            Log.InfoFormat("Registered {0} in {1}", name, WinlogonComponentsKeyName);
        }
    }
}
