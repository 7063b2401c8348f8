/*
 * Adds a Windsor handler selector that claims unkeyed resolution of the service types marked on
 * it. Init builds one selector and shares it with a model contributor that can mark services
 * through ShouldHaveOpinionAbout. The selector joins the kernel only after registration completes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using Castle.Core;
using Castle.MicroKernel;
using Castle.MicroKernel.Facilities;
using Castle.MicroKernel.ModelBuilder;
using log4net;
using Uni.Core.Base;
using Uni.Core.Base.Extensions;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Installers.MachineIdentity
{
    [ExcludeFromCodeCoverage]
    public class MachineIdentityFacility : AbstractFacility
    {
        private MachineIdentitySelector _selector;

        protected override void Init()
        {
            _selector = new MachineIdentitySelector(Kernel);

            Kernel.ComponentModelBuilder.AddContributor(new MachineIdentityContributor(_selector));
            // Adding the selector waits until registration completes, after component models have
            // passed through the contributor.
            Kernel.RegistrationCompleted += Kernel_RegistrationCompleted;
        }

        private void Kernel_RegistrationCompleted(object sender, EventArgs e)
        {
            Kernel.AddHandlerSelector(_selector);
            // Unsubscribing keeps the selector from being added a second time if registration
            // completes again.
            Kernel.RegistrationCompleted -= Kernel_RegistrationCompleted;
        }
    }

    public sealed partial class MachineIdentitySelector : IHandlerSelector
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.PrettyFullName());

        private readonly HashSet<Type> _services = new HashSet<Type>();
        private readonly IKernel _kernel;

        public MachineIdentitySelector(IKernel kernel)
        {
            _kernel = kernel;
        }

        public void ShouldHaveOpinionAbout(Type service)
        {
            _services.Add(service);
        }

        public bool HasOpinionAbout(string key, Type service)
        {
            // Only unkeyed requests are claimed, so resolving a marked service by a key such as
            // "x" bypasses the selector.
            return string.IsNullOrEmpty(key) && _services.Contains(service);
        }
    }
}
