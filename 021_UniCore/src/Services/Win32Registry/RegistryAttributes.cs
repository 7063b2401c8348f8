using System;
using Microsoft.Win32;

namespace Uni.Core.Services.Win32Registry
{
    /// <summary>
    /// What a registry view does with a stored value it cannot convert to the property's type.
    /// </summary>
    public enum ConversionErrorBehavior
    {
        UseDefault,
        ThrowException,
    }

    /// <summary>
    /// How a property of a registry view is stored: the value's kind (by default taken from the
    /// property's type), how it is read, and what a bad value does.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class RegistryValueAttribute : Attribute
    {
        public RegistryValueAttribute()
            : this(RegistryValueKind.Unknown)
        {
        }

        public RegistryValueAttribute(RegistryValueKind kind)
        {
            Kind = kind;
        }

        public RegistryValueKind Kind { get; }

        public RegistryValueOptions Options { get; set; }

        public ConversionErrorBehavior ConversionErrorBehavior { get; set; }
    }

    /// <summary>
    /// How the sub-key behind a property (or behind every view of an interface) is created. A
    /// map marked IsSelfReference holds the key's own sub-keys.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Interface)]
    public class RegistryKeyAttribute : Attribute
    {
        public RegistryOptions Options { get; set; }

        public bool IsSelfReference { get; set; }
    }
}
