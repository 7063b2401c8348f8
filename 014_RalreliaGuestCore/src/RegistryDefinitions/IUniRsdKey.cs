/*
 * Disposable read-write registry view holding integer MachineState and EnableVirtRsd values and
 * string HivePath and MountPath values.
 */
using System;
using Uni.Core.Adapters.ioc.Castle.Facilities.Injectable;
using Uni.Core.Services.Win32Registry;

namespace Ralrelia.Guest.Core.RegistryDefinitions
{
    public interface IUniRsdKey : IDisposable
    {
        int MachineState { get; set; }
        string HivePath { get; set; }
        string MountPath { get; set; }
        int EnableVirtRsd { get; set; }
    }
}
