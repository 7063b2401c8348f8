namespace Uni.Core.Contract
{
    /// <summary>
    /// The layering mode the kernel driver is configured for (the unikcdrv ElasticLayerMode DWORD).
    /// Names that share a number are spellings of one mode.
    /// </summary>
    public enum ElasticLayerMode
    {
        None = 0,
        Disabled = None,

        /// <summary>
        /// App layers with a full user layer, as the UPL installer writes it.
        /// </summary>
        Enabled = 1,
        ElasticLayer = Enabled,
        ElasticLayering = Enabled,
        FullUserLayer = Enabled,
        Full = Enabled,
        V2_Integrated = Enabled,
        Hybrid = Enabled,

        Session = 2,
        SessionOffice365 = 3,
        Office365NewSession = SessionOffice365,
        Persistent = 4,
        PersistentOffice365 = 5,
        Office365Old = PersistentOffice365,

        /// <summary>
        /// App layers only, with no user persistence.
        /// </summary>
        ElasticLayers = 6,
        ElasticApps = 7,
        VDI = 8,
        VDI_Dynamic = 9,
        V1 = 10,
        V2 = 11,
        V2EDR = 12,
        NativeStreaming = 13,
        GhostStreaming = 14,
        SuspendedAfterInitialCommit = 15,
        PersistentUserData = 16,
        RawPhysicalDevice = 17,
        Public = 18,
    }
}
