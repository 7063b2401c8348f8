namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    using System;

    /// <summary>
    /// VDS_SERVICE_FLAG bits.
    /// </summary>
    [Flags]
    public enum ServiceFlags : uint
    {
    }
}
