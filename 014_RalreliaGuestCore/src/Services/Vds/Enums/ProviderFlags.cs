namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    using System;

    /// <summary>
    /// VDS_PROVIDER_FLAG bits.
    /// </summary>
    [Flags]
    public enum ProviderFlags : uint
    {
    }
}
