using System;

namespace Obrotro.Diagnostics
{
    /// <summary>
    /// Names a CDF trace module and gives the GUID under which it is registered as an ETW provider.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class TracingModuleAttribute : Attribute
    {
        public TracingModuleAttribute(string name, string guid)
        {
            Name = name;
            Guid = new Guid(guid);
        }

        public string Name { get; private set; }

        public Guid Guid { get; private set; }
    }
}
