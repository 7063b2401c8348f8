/*
 * Exposes a browsable Version verb that prints this app's assembly version to the console and
 * appears in help.
 */
namespace Ralrelia.Guest.LayeringService.CmdLine.Targets
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;

    using CLAP;

    using Uni.Core.Base;

    [ExcludeFromCodeCoverage]
    [Browsable(true)]
    public class About
    {
        [Verb(Description = "Displays the version of this app.")]
        public void Version()
        {
            Console.WriteLine(UniAssemblyVersion.Get());
        }
    }
}
