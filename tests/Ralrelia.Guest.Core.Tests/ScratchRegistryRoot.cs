using System;
using Uni.Core.Interfaces;
using Uni.Core.Services.Win32Registry;

namespace Ralrelia.Guest.Core.Tests
{
    /// <summary>
    /// A local machine of its own for one test: an empty key of Mono's registry, deleted at the end where Mono can.
    /// </summary>
    internal sealed class ScratchRegistryRoot : IRegistryRoot, IDisposable
    {
        private readonly string _path = @"SOFTWARE\Ralrelia.Guest.Core.Tests\" + Guid.NewGuid().ToString("N");

        public IRegKey LocalMachine => new RegKey(Microsoft.Win32.Registry.LocalMachine.CreateSubKey(_path), true);

        public void Dispose()
        {
            try
            {
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(_path, false);
            }
            catch (InvalidOperationException)
            {
                // Mono 6.8 cannot delete a tree that held volatile keys; the key stays in the run's
                // scratch registry.
            }
        }
    }
}
