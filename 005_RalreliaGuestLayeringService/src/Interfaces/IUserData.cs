using System.Collections.Concurrent;
using Uni.Core.Contract.GuestServices;
using Uni.Core.Contract.Results;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// One logged-on user: the error of the logon, the user layer share and path, and the layers
    /// attached.
    /// </summary>
    public interface IUserData
    {
        ApplicationError LogonError { get; set; }

        ShareInfo ShareInfo { get; set; }

        IProducerConsumerCollection<ILayerConfig> Layers { get; }

        string UepPath { get; set; }
    }
}
