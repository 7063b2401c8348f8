/*
 * Holds a hidden command target whose Deliver verb asks the remote layering service to composite a
 * layer by id and revision. It logs the request and the returned disposition. The factory comes in
 * through the constructor from the Windsor container, and a fresh client is created for each call.
 */
namespace Ralrelia.Guest.LayeringService.CmdLine.Targets
{
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;

    using CLAP;

    using Uni.Core.Lifecycle;

    using Ralrelia.Guest.Core.Remote.Interfaces;
    using Ralrelia.Guest.Core.Remote.Interfaces.Commands;
    using log4net;

    /// <summary>
    /// Not browsable, so Runner registers and lists this target only when a magic argument such as
    /// sesame is on the command line.
    /// </summary>
    [Browsable(false)]
    [ExcludeFromCodeCoverage]
    public class App
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private readonly IRemoteLayeringServiceFactory _remoteLayeringServiceFactory;

        public App(IRemoteLayeringServiceFactory remoteLayeringServiceFactory)
        {
            _remoteLayeringServiceFactory = remoteLayeringServiceFactory;
        }

        [Verb(Description = "Composite the given layer on the current system and launch the application.")]
        public void Deliver(
            [Parameter(Required = true, Description = "The ID of the layer to composite.")]
            long id,
            [Parameter(Required = true, Aliases = "rev", Description = "The revision of the layer to composite.")]
            int revision)
        {
            Log.InfoFormat("Deliver layer id: {0} rev: {1}", id, revision.ToString());

            // The created client is held in a disposable scope, so it is released once
            // CompositeLayer returns or throws.
            using (var client = _remoteLayeringServiceFactory.ScopeResultOf(f => f.Create()))
            {
                var result = client.Value.CompositeLayer(
                    new CompositeLayerCommand
                    {
                        Id = id,
                        Revision = revision
                    });
                Log.InfoFormat("Composite completed with disposition: {0}", result.Disposition);
            }
        }
    }
}
