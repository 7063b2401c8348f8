/*
 * Class attributes that act as machine identity filters. Each IsSupported returns true only when
 * the identity service reports one of the listed values. SupportedOsTypes compares the OS type,
 * and SupportedLayeringModes compares the elastic layer mode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Castle.Core;
using Castle.MicroKernel;
using Castle.MicroKernel.Context;
using Castle.MicroKernel.ModelBuilder;
using Uni.Core.Base;
using Uni.Core.Base.Extensions;
using Uni.Core.Contract;
using Uni.Core.EventManager.Interfaces;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Installers.MachineIdentity
{
        [ExcludeFromCodeCoverage]
        [AttributeUsage(AttributeTargets.Class)]
        public class SupportedOsTypesAttribute : Attribute, IMachineIdentityFilter
        {
            private readonly HashSet<OSType> _supportedTypes;

            public SupportedOsTypesAttribute(params OSType[] supportedTypes)
            {
                // Duplicates collapse in the set, and with no arguments the set is empty, so
                // IsSupported is always false.
                _supportedTypes = supportedTypes.ToHashSet();
            }

            public bool IsSupported(IMachineIdentityService identityService)
            {
                return _supportedTypes.Contains(identityService.OsType);
            }
        }

        [ExcludeFromCodeCoverage]
        [AttributeUsage(AttributeTargets.Class)]
        public class SupportedLayeringModesAttribute : Attribute, IMachineIdentityFilter
        {
            private readonly HashSet<ElasticLayerMode> _supportedModes;

            public SupportedLayeringModesAttribute(params ElasticLayerMode[] supportedModes)
            {
                _supportedModes = supportedModes.ToHashSet();
            }

            public bool IsSupported(IMachineIdentityService identityService)
            {
                // For example, [SupportedLayeringModes(a, b)] yields false whenever the service
                // reports any mode other than a or b.
                return _supportedModes.Contains(identityService.ElasticLayerMode);
            }
        }
}
