/*
 * Holds the fixed names of virtual channels and protocol layers, and two length limits, used when
 * reporting channel data. Every member is a const, so its value is copied into each calling
 * assembly at build time. Changing a string here has no effect on callers until they are rebuilt.
 */
namespace Obrotro.GalretiaNsap
{
    public static class NsapConstants
    {
        /// <summary>
        /// Nothing in this class enforces these limits, 64 for the shorter strings and 512 for
        /// value strings. They are only numbers for callers to check against.
        /// </summary>
        public const int NSAP_MAX_STRING_LENGTH = 64;
        public const int NSAP_VALUE_MAX_STRING_LENGTH = 512;
        public const string HDX_VIRTUALCHANNEL_UNDEFINED = "Undefined Virtual Channel";
        /// <summary>
        /// The strings mix case and include spaces and dots, as in "Thinwire3.0", so a caller
        /// comparing with ordinary string equality must match them character for character.
        /// </summary>
        public const string HDX_VIRTUALCHANNEL_TD_TCPIP = "TCPIP";
        public const string HDX_VIRTUALCHANNEL_TD_TCPIP_FTP = "TCPIP_FTP";
        public const string HDX_VIRTUALCHANNEL_TD_TCPIP_NOVELL_LAN = "TCPIP_Novell_Lan_WorkPlace";
        public const string HDX_VIRTUALCHANNEL_TD_TCPIP_MICROSOFT = "TCPIP_Microsoft";
        public const string HDX_VIRTUALCHANNEL_TD_TCPIP_VSL = "TCPIP_VSL";
        public const string HDX_VIRTUALCHANNEL_WD_ICA30 = "ICA30";
        public const string HDX_VIRTUALCHANNEL_PD_RFRAME = "RFrame";
        public const string HDX_VIRTUALCHANNEL_PD_FRAME = "Frame";
        public const string HDX_VIRTUALCHANNEL_PD_ENCRYPT = "Encrypt";
        public const string HDX_VIRTUALCHANNEL_PD_COMPRESS = "Compress";
        public const string HDX_VIRTUALCHANNEL_THINWIRE30 = "Thinwire3.0";
        public const string HDX_VIRTUALCHANNEL_CLIENTDRIVE = "ClientDrive";
        public const string HDX_VIRTUALCHANNEL_CLIENTPRINTERQUEUE = "ClientPrinterQueue";
        public const string HDX_VIRTUALCHANNEL_CLIENTPRINTERPORT = "ClientPrinterPort";
        public const string HDX_VIRTUALCHANNEL_CLIPBOARD = "Clipboard";
        public const string HDX_VIRTUALCHANNEL_CLIENTCOMM = "ClientComm";
        public const string HDX_VIRTUALCHANNEL_CLIENTAUDIO = "ClientAudio";
        public const string HDX_VIRTUALCHANNEL_TWI = "TWI";
        public const string HDX_VIRTUALCHANNEL_LICENSEHANDLER = "LicenseHandler";
        public const string HDX_VIRTUALCHANNEL_ZL_FONT = "ZL_FONT";
        public const string HDX_VIRTUALCHANNEL_ZLC = "ZLC";
        public const string HDX_VIRTUALCHANNEL_SMARTCARD = "SmartCard";
        public const string HDX_VIRTUALCHANNEL_ICACTL = "ICACTL";
        public const string HDX_VIRTUALCHANNEL_MULTIMEDIA = "Multimedia";
        public const string HDX_VIRTUALCHANNEL_SSPI = "SSPI";
        public const string HDX_VIRTUALCHANNEL_TWAINRDR = "TwainRdr";
        public const string HDX_VIRTUALCHANNEL_USEREXPERIENCE = "UserExperience";
        public const string HDX_VIRTUALCHANNEL_GENERICUSB = "GenericUSB";
        public const string HDX_VIRTUALCHANNEL_VDTUI = "VDTUI";
        public const string HDX_VIRTUALCHANNEL_DVCADAPTER = "DVCAdapter";
        public const string HDX_VIRTUALCHANNEL_MOBILERECEIVER = "MobileReceiver";
        public const string HDX_VIRTUALCHANNEL_SENSOR = "Sensor";
        public const string HDX_VIRTUALCHANNEL_MULTITOUCH = "Multitouch";
        public const string HDX_VIRTUALCHANNEL_VDIME = "VDIME";
        /// <summary>
        /// The HDX_VCNAME_ entries are a separate naming set, and the two TWI names differ: "TWI"
        /// above versus "CTXTWI" here, so those constants are not interchangeable.
        /// </summary>
        public const string HDX_VCNAME_BASE_CHANNEL = "Base Channel";
        public const string HDX_VCNAME_EUEM = "CTXEUEM";
        public const string HDX_VCNAME_TWI = "CTXTWI";
    }
}
