/*
 * Disposable registry view of one filter-driver instance with a nullable Altitude.
 */
using System;

namespace Ralrelia.Guest.Core.RegistryDefinitions
{
    public interface IFilterDriverInstance : IDisposable
    {
         int? Altitude { get;  }
    }
}
