using System;

namespace Ralrelia.Guest.Core.Services.Disks
{
    /// <summary>
    /// Class and provider identifiers of the Virtual Disk Service.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// CLSID_VdsLoader, the COM class behind IVdsServiceLoader.
        /// </summary>
        public static readonly Guid ServiceLoaderClsid = new Guid("9c38ed61-d565-4728-aeee-c80952f0ecde");

        /// <summary>
        /// Id of the software provider of basic disks.
        /// </summary>
        public static readonly Guid BasicProviderId = new Guid("ca7de14f-5bbc-4ff2-bb0d-4bf1aa5fb1ab");

        /// <summary>
        /// Id of the software provider of dynamic disks.
        /// </summary>
        public static readonly Guid DynamicProviderId = new Guid("a9f4a08a-0ae0-4c2b-9ddb-7e1d4b6e5a3f");
    }
}
