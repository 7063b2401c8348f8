namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// When an accessor reads the registry. A cached value is served by that accessor until Init
    /// runs again; a new accessor reads afresh.
    /// </summary>
    public enum CacheSetting
    {
        /// <summary>Each value is read on first use and then served from the accessor.</summary>
        Latch,
        PerSession = Latch,
        BypassOnCacheFailure = Latch,
        CACHE_PASS_FORWARD = Latch,

        /// <summary>Every value is read by Init and then served from the accessor.</summary>
        Preload,
        Cached = Preload,
        CacheSessionValues = Preload,
        All = Preload,
        LoadAllSettingsWhenCreated = Preload,
        PreloadDynamic = Preload,
        UPDATE_AND_LOAD_CACHED_VALUE = Preload,

        /// <summary>Every read goes to the registry.</summary>
        Bypass,
        BypassCache = Bypass,
        NoCache = Bypass,
        Volatile = Bypass,
    }
}
