/*
 * Defines a WCF service contract in which each of the four operations takes a single command or
 * query object and returns a single result object. A factory interface, which is itself an
 * IRelease, creates clients of that contract.
 */
using System.ServiceModel;
using Uni.Core.Lifecycle;
using Ralrelia.Guest.Core.Remote.Interfaces.Commands;
using Ralrelia.Guest.Core.Remote.Interfaces.Queries;
using Ralrelia.Guest.Core.Remote.Interfaces.Results;

namespace Ralrelia.Guest.Core.Remote.Interfaces
{
    [ServiceContract]
    public interface IRemoteLayeringService
    {
        [OperationContract]
        CompositeLayerResult CompositeLayer(CompositeLayerCommand command);
        [OperationContract]
        FireEventResult FireEvent(FireEventCommand command);
        [OperationContract]
        LogonStatusResult QueryLogonStatus(LogonStatusQuery query);
        [OperationContract]
        ExtraFontsResult QueryExtraUserFonts(ExtraFontsQuery query);
    }

    public interface IRemoteLayeringServiceFactory : IRelease
    {
        IRemoteLayeringService Create();
    }
}
