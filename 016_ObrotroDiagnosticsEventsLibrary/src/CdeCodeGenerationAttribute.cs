using System;

namespace Obrotro.Diagnostics.Events.Library
{
    /// <summary>
    /// An attribute to be applied to types that should have client and instantiable implementations generated.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public class CdeCodeGenerationAttribute : Attribute { }
}
