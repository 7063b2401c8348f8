/*
 * Holds one user's logon error, share details, user layer path and a concurrent collection of
 * layer configurations; the collection is created once and filled by adding to it.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Uni.Core.Contract.GuestServices;
using Uni.Core.Contract.Results;
using Ralrelia.Guest.LayeringService.Interfaces;


namespace Ralrelia.Guest.LayeringService.Services
{
    [ExcludeFromCodeCoverage]
    class UserData: IUserData
    {
        public ApplicationError LogonError { get; set; }
        public ShareInfo ShareInfo { get; set; }
        public IProducerConsumerCollection<ILayerConfig> Layers { get; } = new ConcurrentBag<ILayerConfig>();
        public string UepPath { get; set; }
    }
}
