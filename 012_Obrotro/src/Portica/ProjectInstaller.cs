using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using Obrotro.Portica.ComServer;

namespace Obrotro.Portica
{
    /// <summary>
    /// Run by the -install and -uninstall switches: installs PorticaService as a LocalSystem
    /// service with its service SID, and registers StackControl's class factory so COM starts the
    /// service for the broker agent (AppID = CLSID, default access and launch rights).
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private const string ServiceName = "PorticaService";
        private const string FileName = "PicaSvc2.exe";
        private static readonly Guid ClassId = typeof(StackControl).GUID;

        public ProjectInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller { ServiceName = ServiceName, StartType = ServiceStartMode.Automatic });
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            ServiceControl.AddServiceSid(ServiceName, ServiceControl.SERVICE_SID_TYPE.SERVICE_SID_TYPE_UNRESTRICTED);
            ComClassFactory.RegisterClassFactory(ClassId, ClassId, ServiceName, ServiceName, FileName, null, null);
        }

        public override void Uninstall(IDictionary savedState)
        {
            ComClassFactory.UnregisterClassFactory(ClassId, ClassId, FileName);
            base.Uninstall(savedState);
        }
    }
}
