namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    using System;

    /// <summary>
    /// The VDS_QUERY_*_PROVIDERS bits that IVdsService.QueryProviders takes. Software and
    /// hardware agree with VDS_PROVIDER_TYPE, the Type of ProviderProperties.
    /// </summary>
    [Flags]
    public enum ProviderType : uint
    {
        Software = 0x1,
        Virtualdisk = 0x4
    }
}
