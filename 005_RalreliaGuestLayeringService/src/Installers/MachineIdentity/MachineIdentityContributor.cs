/*
 * For each component whose implementation class carries an IMachineIdentityFilter attribute,
 * passes every service it registers to the shared MachineIdentitySelector's
 * ShouldHaveOpinionAbout.
 */
using Castle.Core;
using Castle.MicroKernel;
using Castle.MicroKernel.ModelBuilder;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Ralrelia.Guest.LayeringService.Installers.MachineIdentity
{
    [ExcludeFromCodeCoverage]
    public class MachineIdentityContributor : IContributeComponentModelConstruction
    {
        private readonly MachineIdentitySelector _selector;

        public MachineIdentityContributor(MachineIdentitySelector selector)
        {
            _selector = selector;
        }

        public void ProcessModel(IKernel kernel, ComponentModel model)
        {
            // Skips components with no implementation type or no such attribute. Inherited
            // attributes are ignored because false is passed.
            if (model.Implementation?.GetCustomAttributes(false).OfType<IMachineIdentityFilter>().Any() != true)
                return;

            foreach (var service in model.Services)
            {
                _selector.ShouldHaveOpinionAbout(service);
            }
        }
    }
}
