using System;
using System.Linq;
using Castle.MicroKernel;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Installers.MachineIdentity
{
    public sealed partial class MachineIdentitySelector
    {
        /// <summary>
        /// Picks the first implementation whose machine identity attributes all accept this
        /// machine, else the first without such attributes (a stub registered beside them). Null,
        /// when neither is there, leaves the choice to the kernel.
        /// </summary>
        public IHandler SelectHandler(string key, Type service, IHandler[] handlers)
        {
            var identity = _kernel.Resolve<IMachineIdentityService>();
            var handler = handlers.FirstOrDefault(h => Filters(h).Any() && Filters(h).All(f => f.IsSupported(identity)))
                ?? handlers.FirstOrDefault(h => !Filters(h).Any());
            Log.DebugFormat("{0}: {1} selected for {2} on {3}", service, handler?.ComponentModel.Implementation, identity.ElasticLayerMode, identity.OsType);
            return handler;
        }

        private static IMachineIdentityFilter[] Filters(IHandler handler)
        {
            return handler.ComponentModel.Implementation?.GetCustomAttributes(false).OfType<IMachineIdentityFilter>().ToArray()
                ?? new IMachineIdentityFilter[0];
        }
    }
}
