using System;

namespace Uni.Core.Adapters.ioc.Castle.Attributes
{
    /// <summary>
    /// The constructor parameter takes the application setting of this name, or Default when the
    /// configuration has none (see UseAppSettingFacility).
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public class UseAppSettingAttribute : Attribute
    {
        public UseAppSettingAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public string Default { get; set; }
    }
}
