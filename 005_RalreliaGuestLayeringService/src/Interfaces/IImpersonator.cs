using System;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Runs code as the service's own account, whoever the thread is impersonating.
    /// </summary>
    public interface IImpersonator
    {
        T RunAsSelf<T>(Func<T> func);
    }
}
