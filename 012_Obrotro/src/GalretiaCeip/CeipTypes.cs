/*
 * Defines the numeric codes and display strings used to label usage data by client platform,
 * feature domain and grouping. The enums carry the numeric form and CeipConstants carries the
 * domain display names plus a length limit and a grouping hint. Nothing here links an enum value
 * to its string, so any mapping is made by the code that uses them.
 */
namespace Obrotro.GalretiaCeip
{
    /// <summary>
    /// Client platform types reported for usage data.
    /// </summary>
    public enum CEIP_CLIENT_TYPE
    {
        /// <summary>
        /// The client type values are not contiguous, so code that range-checks or indexes by them
        /// must test named members rather than assume a dense range.
        /// </summary>
        CEIP_CLIENT_TYPE_UNDEFINED = 0,
        CEIP_CLIENT_TYPE_WINDOWS = 1,
        CEIP_CLIENT_TYPE_EPOC = 10,
        CEIP_CLIENT_TYPE_OS2 = 11,
        CEIP_CLIENT_TYPE_DOS32 = 14,
        CEIP_CLIENT_TYPE_UNIX_LINUX = 81,
        CEIP_CLIENT_TYPE_MACINTOSH = 82,
        CEIP_CLIENT_TYPE_iOS = 83,
        CEIP_CLIENT_TYPE_ANDROID = 84,
        CEIP_CLIENT_TYPE_BLACKBERRY = 85,
        CEIP_CLIENT_TYPE_WINDOWSPHONE8_WINRT = 86,
        CEIP_CLIENT_TYPE_WINDOWSMOBILE = 87,
        CEIP_CLIENT_TYPE_BLACKBERRY_PLAYBOOK = 88,
        CEIP_CLIENT_TYPE_HTML5 = 257,
        CEIP_CLIENT_TYPE_JAVA = 261,
        CEIP_CLIENT_TYPE_WINDOWSCE = 7945
    }

    /// <summary>
    /// Feature domains for usage data.
    /// </summary>
    public enum CEIP_DOMAIN
    {
        CEIP_DOMAIN_UNDEFINED = 0,
        HDX_DOMAIN_MULTIMEDIA = 1,
        HDX_DOMAIN_GRAPHICS = 2,
        HDX_DOMAIN_INTEGRATION = 3,
        HDX_DOMAIN_PRINTING = 4,
        HDX_DOMAIN_IO = 5,
        HDX_DOMAIN_HOSTCORE = 6
    }

    /// <summary>
    /// Grouping of usage data.
    /// </summary>
    public enum CEIP_GROUPING
    {
        CEIP_GROUP_UNDEFINED = 0,
        CEIP_GROUP_BY_CLIENT_TYPE = 1
    }

    public static class CeipConstants
    {
        public const int CEIP_MAX_STRING_LENGTH = 1024;
        /// <summary>
        /// Has the same value, 0, as CEIP_GROUP_UNDEFINED.
        /// </summary>
        public const int CEIP_GROUPING_NO_HINT = 0;
        public const string CEIP_DOMAIN_UNDEFINED = "Undefined Domain";
        public const string HDX_DOMAIN_MULTIMEDIA = "HDX Multimedia";
        public const string HDX_DOMAIN_GRAPHICS = "HDX Graphics";
        public const string HDX_DOMAIN_INTEGRATION = "HDX Integration";
        public const string HDX_DOMAIN_PRINTING = "HDX Printing";
        public const string HDX_DOMAIN_IO = "HDX Io";
        public const string HDX_DOMAIN_HOSTCORE = "HDX Hostcore";
        /// <summary>
        /// HDX_DOMAIN_SMARTCARD has a display string here but no matching member in CEIP_DOMAIN.
        /// </summary>
        public const string HDX_DOMAIN_SMARTCARD = "HDX Smartcard";
    }
}
