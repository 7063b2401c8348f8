/*
 * Registry view with a read-write MachineState and a read-only 64-bit BicTaskId.
 */
using System;
using Microsoft.Win32;
using Uni.Core.Services.Win32Registry;

namespace Ralrelia.Guest.Core.RegistryDefinitions
{
    public interface IUniserviceKey : IDisposable
    {
        int MachineState { get; set; }

        /// <summary>
        /// Stored as a QWord registry value, which matches the long type.
        /// </summary>
        [RegistryValue(RegistryValueKind.QWord)]
        long BicTaskId { get;  }
    }
}
