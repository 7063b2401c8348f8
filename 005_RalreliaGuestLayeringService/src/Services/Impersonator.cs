using System;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    /// <summary>
    /// The service's own identity is given at registration, taken when the service starts.
    /// </summary>
    public class Impersonator : IImpersonator
    {
        private readonly IWindowsIdentity _self;

        public Impersonator(IWindowsIdentity self)
        {
            _self = self;
        }

        public T RunAsSelf<T>(Func<T> func)
        {
            return _self.Execute(func);
        }
    }
}
