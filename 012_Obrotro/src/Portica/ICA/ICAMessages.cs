using System.Runtime.InteropServices;
using System;
namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// the type of callback
    /// </summary>
    internal enum CALLBACKCLASS
    {
        DISABLE,
        ROVING,
        FIXED
    };

    /// <summary>
    /// Explicit layout with a fixed size of 6 bytes pins the three 16-bit fields at offsets 0, 2
    /// and 4, so the struct matches a packed six-byte capability block with no padding.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 6)]
    [CLSCompliant(false)]
    public struct CAP_HDXDIRECT
    {
        [FieldOffset(0)]
        public ushort byteCount;

        [FieldOffset(2)]
        public ushort signature;
        [FieldOffset(4)]
        public ushort version;
    }

    /// <summary>
    /// Explicit offsets pack byte and uint fields back to back, so uints sit at unaligned offsets
    /// 6, 11, 16 and 21; the total is 21 + 4 = 25 bytes, matching Size.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 25)]
    [CLSCompliant(false)]
    public struct CAP_MULTI_STREAM_ICA
    {
        [FieldOffset(0)]
        public ushort byteCount;
        [FieldOffset(2)]
        public ushort signature;
        [FieldOffset(4)]
        public byte MaximumNumberOfStreams;
        [FieldOffset(5)]
        public byte IcaClientProtocolVersion;

        /// <summary>
        /// This field starts right after two bytes at offsets 4 and 5; moving any field changes
        /// every later offset, so offsets must be kept contiguous by hand.
        /// </summary>
        [FieldOffset(6)]
        public uint IcaClientFlags;
        [FieldOffset(10)]
        public byte ClientBrProtocolVersion;
        [FieldOffset(11)]
        public uint ClientBrFlags;
        [FieldOffset(15)]
        public byte ServerBrProtocolVersion;
        [FieldOffset(16)]
        public uint ServerBrFlags;
        [FieldOffset(20)]
        public byte ServerProtocolVersion;
        [FieldOffset(21)]
        public uint ServerFlags;
    }

    /// <summary>
    /// ICA channel types
    /// </summary>
    internal enum CHANNELCLASS
    {
        KEYBOARD,
        MOUSE,
        VIDEO,
        BEEP,
        COMMAND,
        VIRTUAL
    };

    /// <summary>
    /// Client Msi Indicator constants
    /// </summary>
    [Flags]
    internal enum CapMsiClientFlags : uint
    {
        /// <summary>
        /// Bit values are fixed by the wire format and combine with bitwise OR; existing values
        /// must not be renumbered.
        /// </summary>
        MSI_SUPPORTED = 0x00000001,  // MSI is supported if this flag is set
        MSI_ENABLED = 0x00000002,  // MSI is enabled on Client if this flag is set
        SECONDARY_STREAM = 0x00000004,  // Client indicates a secondary stream if this flag is set
        CGP_CONNECT = 0x00000008,  // IcaClientProtocolVersion supports CGP connections.
        GATEWAY_CONNECT_SUPPORTS_MSI = 0x00000010,  // NetScaler Gateway supports Enhanced MSI and can receive Actual Client Redirect packet.
        GATEWAY_CONNECT = 0x00000020,  // Connected through a NetScaler Gateway.
        MSI_NO_AUTO_RECONNECT_ON_SECONDARY_STREAM = 0x00000040, // Client indicates not to auto reconnect the secondary stream if it gets disconnect 
    }

    [Flags]
    internal enum CdmDriveDeviceFlags : uint
    {
        /// <summary>
        /// Values are single bits that may be combined; 0x10 and 0x20 are not defined here, so they
        /// are left unused.
        /// </summary>
        CDM_REMOVEABLE = 0x01,
        CDM_FIXED = 0x02,
        CDM_REMOTE = 0x04,
        CDM_CDROM = 0x08,
        CDM_USB = 0x40,
        CDM_READONLY = 0x80
    }
    /// <summary>
    /// connection type
    /// </summary>
    internal enum ConnectionType
    {
        ICA_CONNECTION,
        ICA_LISTENER
    };
    /// <summary>
    /// Reason for Display change
    /// </summary>
	internal enum DisplayChangeReason
    {
        /// <summary>
        /// Members take implicit values starting at zero, so inserting a member would shift the
        /// values of all later ones.
        /// </summary>
        ICA_VIDEO_MODE_STEPDOWN_UNKNOWN,
        ICA_VIDEO_MODE_STEPDOWN_CLIENT,
        ICA_VIDEO_MODE_STEPDOWN_LICENSE,
        ICA_VIDEO_MODE_STEPDOWN_LVBSIZE,
        ICA_VIDEO_MODE_STEPDOWN_BETA,
        ICA_VIDEO_MODE_STEPDOWN_RECONNECT,
        /// <summary>
        /// Placed last, so its value is the count of the reasons before it.
        /// </summary>
        ICA_VIDEO_MODE_STEPDOWN_MAX
    }

    // Send this structure in the outbuf of ICA_NSID_ENV_VAR_INFO ioctl for each env var at login time.
    [StructLayout(LayoutKind.Sequential)]
    internal struct ENVIRONMENT_VARIABLE_DATA
    {
        /// <summary>
        /// Name and value are passed as pointers with separate lengths, so the memory behind them
        /// must stay valid while the native side reads the struct.
        /// </summary>
        public int nameLength;
        public IntPtr name;
        public int valueLength;
        public IntPtr value;
    }

    internal enum EXTENDED_TERMINATE_REASONS
    {
        /// <summary>
        /// Values are set explicitly so the numeric reason stays stable regardless of member order.
        /// </summary>
        DISCONNECT = 0,
        LOGOFF = 1,
        ACK = 2,
        SHUTDOWN = 3,
        RESTART = 4,
        STANDBY = 5, //DeviceSleep/Suspend (BIG-86561)
        HIBERNATE = 6 //DeviceSleep/Hibernate (BIG-86561)
    }

    /// <summary>
    /// Pack = 1 removes padding between the byte and ushort fields, but the byte array fields
    /// marshal as references rather than inline data, so this layout does not by itself give a flat
    /// byte buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct HDX_DIRECT_DATA_TO_STACK
    {
        public byte PolicyFlags;
        public ushort ListenerPort;
        /// <summary>
        /// Holds the length of the bytes in FQDN; the two must be kept in step by whoever fills the
        /// struct.
        /// </summary>
        public ushort FQDNLength;
        public byte[] FQDN;
        public byte NumPublicIp;
        public ushort PublicIpLen;
        public byte[] PublicIp;
        public byte NumPrivateIp;
        public ushort PrivateIpLen;
        public byte[] PrivateIp;
    };

    internal struct HDX_DIRECT_IP_ADDRESS
    {
        public byte IpFamily;
        public byte IpLength;
        public byte[] IpAddress;
    };

    internal enum HdxDirectPolicyFlags
    {
        /// <summary>
        /// Values are distinct bits, so an encryption setting can be combined with one of the
        /// routing choices.
        /// </summary>
        InternalOnly = 0x1,
        InternalFirst = 0x2,
        ExternalOnly = 0x4,
        DisableEncryption = 0x8
    };

    /// <summary>
    /// Broken connection (CC id = ICA_CC_BROKEN) message 
    /// Indicates that the connection is broken and how to take care of it.
    /// </summary>
    /// <remarks>Uses <see cref="ICA_CHANNEL_COMMAND"/> with value ICA_CC_BROKEN.</remarks>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ICA_BROKEN_CONNECTION
    {
        public ICA_CHANNEL_COMMAND Cmd; // ICA_CC_BROKEN 
        public BROKENCLASS Reason;
        public IntPtr pIcaStack;

    }

    /// <summary>
    /// Session cache status
    /// </summary>
    public struct ICA_CACHE
    {
        public THINWIRECACHE ThinWireCache0;
        public THINWIRECACHE ThinWireCache1;
        public THINWIRECACHE ThinWireCache2;
        public THINWIRECACHE ThinWireCache3;
    }

    /// <summary>
    /// value of ICA channel commands call
    /// </summary>
    internal enum ICA_CHANNEL_COMMAND
    {
        /// <summary>
        /// Values are implicit from zero up to PING_CLIENT_TIMEOUT at 11; 12 is skipped because
        /// CONNECTION_SUSPEND is pinned to 13.
        /// </summary>
        SWITCH_LOCAL,       /* Disconnect                      */
        BROKEN_CONNECTION,  /* Handling of a broken connection */
        REDRAW_RECTANGLE,   /* Update area                     */
        REDRAW_SCREEN,      /* Do a full screen update         */
        STOP_SCREEN_UPDATES,/* Pause/Resume display updates    */
        SOFT_KEYBOARD,      /* Display/remove soft keyboard    */
        SHADOW_HOTKEY,
        DISPLAY_IOCTL,      /* Let miniITD pass this to tshrdisp */
        REDRAW_EXTENDED_RECTANGLE,
        PING_CLIENT,	    /* Ping client in parameter string */
        NEW_CLIENTINFO,     /* In a shadow state toggle from  input+notify to no input no notify*/
        PING_CLIENT_TIMEOUT,/*Ping Client Timeout stack connection process */
        /// <summary>
        /// Explicitly 13 so the commands after it, 14 and 15, keep their values even though 12 is
        /// unused.
        /// </summary>
        CONNECTION_SUSPEND = 13,   /* We Are loosing connection to client */
        CONNECTION_RESUME,    /* We are back in action to client */
        NOTIFY_AAD_SSON       /* Notify client for Azure AD SSO*/
    } 

    /// <summary>
    /// Constant ICA lengths
    /// </summary>
    internal static class ICA_CONST
    {
        public const int CLIENTVERSION_LENGTH = 64;
        public const int CLIENTNAME_LENGTH = 20;
        public const int DEVICE_NAME_LENGTH = 128;
        public const int DLL_NAME_LENGTH = 32;
        public const int DOMAIN_LENGTH = 256;
        public const int TICKET_LENGTH = 30;
        public const int TICKETTYPE_LENGTH = 16;
        public const int LAUNCHREF_BASE64LENGTH = 64; 
        public const int FARM_NAME_LENGTH = 256;
        public const int MAX_DISPLAY_IOCTL_DATA = 2041; /* Max size of DISPLAY_IOCTL data */
        public const int MAX_PDCONFIG = 10;	/* Number of available PD slots */
        public const int PASSWORD_LENGTH = 256;   /* 256 bytes plaintext */
        /// <summary>
        /// 256 plaintext + 64 HMAC + 16 IV + 128 padding and length = 464, so this constant leaves
        /// room above that total.
        /// </summary>
        public const int PASSWORD_ENCRYPTED_SIZE = 528; /* 256 bytes plaintext, 64 byte HMAC-SHA512, 16 byte IV, and 128 bytes padding and length to achieve block alignment */
        public const int SERVERNAME_LENGTH = 1024;
        public const int STACK_ADDRESS_LENGTH = 128;
        public const int ICA_ENDPOINT_LENGTH = 244;
        public const int USERNAME_LENGTH = 256;
        public const int VCPRIORITY_LENGTH = 256;	/* Max VC name length */
        public const int VCBUFFERING_LENGTH = 256;	/* Max VC name length */
        public const int VCBANDWIDTH_LENGTH = 256;	/* Max VC name length */
        public const int WDPREFIX_LENGTH = 12;
        public const int WINSTATIONCOMMENT_LENGTH = 60;
        public const int WINSTATIONNAME_LENGTH = 32;
        public const int MAXIMUM_COLOR_DEPTH = 32;
        public const int DIRECTORY_LENGTH = 256;
        public const int ACR_KEY_LENGTH = 32; /* this is the max acr cookie from the client */
        public const int VC_NAME_LENGTH = 7;
        public const int MAX_GUID_LENGTH = 50;  /* Max GUID stream size {uuidof(IClientGeometry)} */
    }

    /// <summary>
    /// Default sequential layout puts one padding byte after Version, so MaxCookieSize sits at
    /// offset 2.
    /// </summary>
    internal struct ICA_COOKIE_CAPABILITY
    {
        public byte Version;
        public ushort MaxCookieSize;
    }

    /// <summary>
    /// session counters
    /// </summary>
	public struct ICA_COUNTERS
    {
        public int Reserved;
    }

    /// <summary>
    /// display ioctl channel command
    /// </summary>
    internal struct ICA_DISPLAY_IOCTL
    {
        public ICA_CHANNEL_COMMAND Cmd;
        public uint DisplayIOCtlFlags;
        public uint cbDisplayIOCtlData;
    }

    // We have 1 flag in the extended reason. (1 in order to extend it to uint32 we use byte twice)
    // bit0 = PartialLogoff
    // If this bit is 1 it means, we're doing a reconnect, failover or shadow and registry is locked. should not take any action on registry
    /// <summary>
    /// Reason for session termination
    /// </summary>
    internal struct ICA_EXTENDED_TERMINATE_REASON
    {
        public byte reason;
    }

    /// <summary>
    ///  ICA client keyboard parameters
    /// </summary>
	internal struct ICA_KEYBOARD_TYPEINFO
    {
        public uint reserved;
        public uint keyboardType;
        public uint keyboardSubType;
        public uint keyboardFunctionKey;
    }

    /// <summary>
    /// maximum client color depth
    /// </summary>
    internal struct ICA_MAX_COLOR_DEPTH
    {
        public uint reserved;
        public uint MaxColorDepth;
    }

    /// <summary>
    /// send msg to client that we support azuread sso 
    /// </summary>
    internal struct ICA_NOTIFY_AAD_SSON
    {
        public ICA_CHANNEL_COMMAND Cmd;
        public Guid CorrelationId;
    }

    /// <summary>
	/// Notify Hdx Direct Version Supported by stack
	/// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ICA_NOTIFY_HDXDIRECT_VERSION
    {
        public ICA_CHANNEL_COMMAND Cmd;
        public byte HdxDirectVersion;
    }

    /// <summary>
    /// Redraw Request with rectangle Information (CC id = ICA_CC_REDRAW_RECT) message 
    /// Requests a stack to redraw the screen rectangle.
    ///  Uses ICA_CHANNEL_COMMAND with value ICA_CC_REDRAW_RECT. 
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ICA_REDRAW_RECTANGLE
    {
        public ICA_CHANNEL_COMMAND Cmd;     // ICA_CC_REDRAW_RECT 
        public SMALL_RECT Rect;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ICA_RENDEZVOUS
    {
        public uint Protocol;
        public uint Version;
        public RDVZPROXYTYPE ProxyType;
        public ICA_STACK_ADDRESS ProxyAddress; // HTTP Proxy
        public ICA_STACK_ADDRESS RendezvousAddress; // Actual Client Redirect (ACR) Rendezvous Address
        public uint NsgRendezvousTokenLength;
        public uint RendezvousFqdnLength;
        public uint ProxyFqdnLength;
        public uint TransactionIdLength;
    };

    [StructLayout(LayoutKind.Sequential)]
    internal struct ICA_SESSIONID_DATA
    {
        public uint Reserved;
        public uint SessionId;
    }
    /// <summary>
    /// Session resolution and BPP
    /// </summary>
	internal struct ICA_SESSION_RES_INFO
    {
        public uint reserved;
        public uint RequestedXRes;
        public uint RequestedYRes;
        public uint RequestedBPP;

        public uint SessionXRes;
        public uint SessionYRes;
        public uint SessionBPP;

        public uint Reason;
    }
    /// <summary>
    /// Time since last User input
    /// </summary>
	internal struct ICA_TIME_SINCE_LAST_INPUT
    {
        public ulong timeSinceLastInput;
    }
    internal struct ICA_TWRECTI
    {
        public short left;
        public short top;
        public short right;
        public short bottom;
    }
    /// <summary>
    /// Thinwire monitor info
    /// </summary>
	internal struct ICA_TW_MONITOR_INFO
    {
        public ICA_TWRECTI Rect;
        public ICA_TWRECTI WorkArea;
    }

    /// <summary>
    /// thinwire settings control messages 
    /// </summary>
    internal struct ICA_TW_SETTINGS_DATA
    {
        /// <summary>
        /// Must equal the number of settings the native side sends, because ByValArray copies
        /// exactly this many uints inline.
        /// </summary>
        private const int NUM_OF_THINWIRE_REG_SETTINGS = 15;
        public uint noise;

        /// <summary>
        /// The array must have exactly SizeConst elements when marshalled to native; a shorter
        /// array fails to marshal.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = NUM_OF_THINWIRE_REG_SETTINGS)]
        public uint[] TwRegSettings;

        // large item cache
        public uint LargeMemSize;
        public uint LargeMemNum;
    }

    internal enum IcaTransportProtocol
    {
        IcaTransportNone,
        IcaTransportTCP,
        IcaTransportEDT // UDT/UDP
    }

    internal struct KEEP_ALIVE_INFO
    {
        public uint KeepAliveDelay;
        public uint ForcePing;
        public uint WritePingTimeToReg;
        public long LastTick;
    }

    internal struct MSI_RESULTANT_INFO
    {
        public uint Enabled;
        public uint Timeout;
    };

    /// <summary>
    /// Version-independent session client data (from PICA_CLIENT_DATA)
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct PICADDAPI_CLIENT_DATA
    {
        /// <summary>
        /// ByValTStr SizeConst counts characters including the terminator, so the name holds at
        /// most USERNAME_LENGTH characters; longer strings are truncated.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.USERNAME_LENGTH + 1)]
        public string UserName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.DOMAIN_LENGTH + 1)]
        public string Domain;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.SERVERNAME_LENGTH + 1)]
        public string ServerName;
    }

    /// <summary>
    /// Version-independent client parameters (from various PICA_RECON_V*_INFO structs)
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct PICADDAPI_CONFIG
    {
        public uint KeyboardLayout;
        public uint KeyboardType;
        public uint PreferredIconBPP;
        public uint KeyboardSubType;
        public uint KeyboardFunctionKey;
        public uint InputLocale;
        public uint MaxColorDepth;
        public uint HorizontalRes;
        public uint VerticalRes;
        public uint EncodingType;
        public uint SerialNumber;
        public uint ClientBuildNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.CLIENTVERSION_LENGTH + 1)]
        public string ClientVersion;
        public uint ClientHardwareId;
        public ushort ClientProductId;
        /// <summary>
        /// bool fields marshal as 4-byte Win32 BOOL values by default, which sets the offsets of
        /// every later field.
        /// </summary>
        public bool MousePresent;
        public bool ClientDoubleClickSupport;
        public bool EnableWindowsKey;
        public bool IsAutoReconnect;
        public bool IsPassthrough;
        public bool PromptForPassword;
        public bool DisableCtrlAltDel;
        public bool IsSmartCard;
        public bool IsAzureADSSOn;  // Define a Credential Response
        public Guid CorrelationId;  // ref CLIENT_NAME_INFO_V3
        public bool IsSeamless;
        public bool WantThinwire2;
        public byte HightestSupportedVersion;
        public byte LowestSupportedVersion;
        public byte ClientEncryptionLevel;
        public uint WDVersionHigh;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.CLIENTNAME_LENGTH + 1)]
        public string ClientName;

        public uint ICABufferLength;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.DIRECTORY_LENGTH + 1)]
        public string ClientDirectory;
        /// <summary>
        /// Unlike the fields above, these sizes have no +1, so one character of the given length
        /// goes to the terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.LAUNCHREF_BASE64LENGTH)]
        public string LaunchRef;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.DIRECTORY_LENGTH)]
        public string InitialProgram;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.DIRECTORY_LENGTH)]
        public string WorkDirectory;
        public byte Tw2CachePower;
        public byte Tw2CacheHandlePower;
        public uint Tw2MaxCacheObjSize;
        public uint Tw2MinDiskCacheObjSize;

        public bool bWanScalersPresent;

        public bool bNsapAllowed;
        public CTX_SOCKADDR ClientSockAddress;
        public CTX_SOCKADDR SrcSockAddress;
        public CTX_SOCKADDR DstSockAddress;
        public bool IsRcgSSOn;
    }

    /// <summary>
    /// Version-independent user credentials for connecting host session
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct PICADDAPI_CREDENTIALS
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.USERNAME_LENGTH + 1)]
        public string UserName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.DOMAIN_LENGTH + 1)]
        public string Domain;
        public uint PasswordSize;
        /// <summary>
        /// The password is passed by pointer with an explicit byte count, so the buffer's lifetime
        /// is managed outside this struct.
        /// </summary>
        public IntPtr PasswordData;
        /// <summary>
        /// 17 and 31 are TICKETTYPE_LENGTH + 1 and TICKET_LENGTH + 1, written as literals; they
        /// must change along with those constants.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
        public string TicketType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)]
        public string Ticket;
    }

    /// <summary>
    /// Protocol counters
    /// </summary>
    internal struct PROTOCOLCOUNTERS
    {
        public uint WdBytes;                      /* Bytes after WD */
        public uint WdFrames;                     /* Frames after WD */
        public uint WaitForOutBuf;                /* waiting for an out buf */
        public uint Frames;                       /* Frames encoded */
        public uint Bytes;                        /* Bytes encoded */
        public uint CompressedBytes;              /* Compressed bytes encoded */
        public uint CompressFlushes;              /* number of flushes performed on compression history */
        public uint Errors;                       /* Input/Output errors */
        public uint Timeouts;                     /* Timeouts */
        public uint AsyncFramingError;            /* Serial Driver Err */
        public uint AsyncOverrunError;            /* Serial Driver Err */
        public uint AsyncOverflowError;           /* Serial Driver Err */
        public uint AsyncParityError;             /* Serial Driver Err */
        public uint TdErrors;                     /* Stack errors */
        public ushort ProtocolType;
        public ushort Length;
        /// <summary>
        /// Counts in this struct are unsigned 32-bit values and wrap back to zero on overflow.
        /// </summary>
        public SPECIFIC Specific;

        /*
         * Calculations are made on the server 4-byte boundaries
         */

        [StructLayout(LayoutKind.Explicit, Size = 400)]
        public struct SPECIFIC
        {
            [FieldOffset(0)]
            public ICA_COUNTERS IcaCounters;              /* Protocol Specific Counters */
            [FieldOffset(0)]
            public TSHARE_COUNTERS TShareCounters;
            [FieldOffset(0)]
            public RESERVED Reserved;               /* Reserved space */
        }

        /// <summary>
        /// 100 ints of 4 bytes each fill exactly the 400-byte union above, so adding or removing
        /// fields here breaks that match.
        /// </summary>
        public struct RESERVED
        {
            public int R0;
            public int R1;
            public int R2;
            public int R3;
            public int R4;
            public int R5;
            public int R6;
            public int R7;
            public int R8;
            public int R9;
            public int R10;
            public int R11;
            public int R12;
            public int R13;
            public int R14;
            public int R15;
            public int R16;
            public int R17;
            public int R18;
            public int R19;
            public int R20;
            public int R21;
            public int R22;
            public int R23;
            public int R24;
            public int R25;
            public int R26;
            public int R27;
            public int R28;
            public int R29;
            public int R30;
            public int R31;
            public int R32;
            public int R33;
            public int R34;
            public int R35;
            public int R36;
            public int R37;
            public int R38;
            public int R39;
            public int R40;
            public int R41;
            public int R42;
            public int R43;
            public int R44;
            public int R45;
            public int R46;
            public int R47;
            public int R48;
            public int R49;
            public int R50;
            public int R51;
            public int R52;
            public int R53;
            public int R54;
            public int R55;
            public int R56;
            public int R57;
            public int R58;
            public int R59;
            public int R60;
            public int R61;
            public int R62;
            public int R63;
            public int R64;
            public int R65;
            public int R66;
            public int R67;
            public int R68;
            public int R69;
            public int R70;
            public int R71;
            public int R72;
            public int R73;
            public int R74;
            public int R75;
            public int R76;
            public int R77;
            public int R78;
            public int R79;
            public int R80;
            public int R81;
            public int R82;
            public int R83;
            public int R84;
            public int R85;
            public int R86;
            public int R87;
            public int R88;
            public int R89;
            public int R90;
            public int R91;
            public int R92;
            public int R93;
            public int R94;
            public int R95;
            public int R96;
            public int R97;
            public int R98;
            public int R99;
        }

    }

    /// <summary>
    /// Protocol Status
    /// </summary>
	internal struct PROTOCOLSTATUS
    {
        public PROTOCOLCOUNTERS Output;               /* Output counters */
        public PROTOCOLCOUNTERS Input;                /* Input counters */
        public CACHE_STATISTICS Cache;                /* Cache statistics */
        public uint AsyncSignal;                      /* Signal (bits) that were sent */
        public uint AsyncSignalMask;                  /* Signal (bits) enable mask */
    }
    /// <summary>
    /// value of rendezvous type sent by CGP.
    /// </summary>
    internal enum RDVZPROXYTYPE
    {
        PROXY_NOTSET = 0, /* Not Set       */
        PROXY_DIRECT = 1, /* Direct        */
        PROXY_HTTP = 2, /* HTTP          */
        PROXY_SOCKS5 = 3, /* SOCKS5        */
        PAC_DIRECT = 4, /* PAC Direct    */
        PAC_HTTP = 5, /* PAC HTTP      */
        PAC_SOCKS5 = 6  /* PAC SOCKS5    */
    };

    internal struct RENDEZVOUS_PROXYCONFIG
    {
        public RDVZPROXYTYPE ProxyType;
        public ICA_STACK_ADDRESS ProxyAddress;
        public string ProxyFqdn;
    };

    /// <summary>
    /// stack driver class
    /// </summary>
    internal enum SDCLASS
    {
        SD_NONE,
        SD_CONSOLE,
        SD_NETWORK,
        SD_ASYNC,
        SD_OEM_TRANSPORT,
        SD_ISDN,
        SD_X25,
        SD_MODEM,
        SD_OEM_CONNECT,
        SD_FRAME,
        SD_RELIABLE,
        SD_ENCRYPT,
        SD_COMPRESS,
        SD_TELNET,
        SD_OEM_FILTER,
        SD_NASI,
        SD_TAPI,
        SD_RESERVED1,
        SD_RESERVED2,
        SD_RESERVED3,
        SD_CLASS_MAXIMUM,
    };

    /// <summary>
    /// session bit depth
    /// </summary>
	internal enum SESSION_COLOR_DEPTH
    {
        /// <summary>
        /// Values equal the bit counts, so a depth in bits can be cast straight to this enum.
        /// </summary>
        COLOR_DEPTH_4_BIT = 4,
        COLOR_DEPTH_8_BIT = 8,
        COLOR_DEPTH_16_BIT = 16,
        COLOR_DEPTH_24_BIT = 24,
        COLOR_DEPTH_32_BIT = 32
    }

    /// <summary>
    /// type of shadowing
    /// </summary>
	internal enum SHADOWCLASS
    {
        DISABLE,
        ENABLE_INPUT_NOTIFY,
        ENABLE_INPUT_NO_NOTIFY,
        ENABLE_NO_INPUT_NOTIFY,
        ENABLE_NO_INPUT_NO_NOTIFY
    };

    /// <summary>
    /// screen rectangle
    /// </summary>
    internal struct SMALL_RECT
    {
        public short Left;
        public short Top;
        public short Right;
        public short Bottom;
    }

    /// <summary>
    /// WD stack levels
    /// </summary>
    internal enum STACKCLASS
    {
        /// <summary>
        /// The default value is PRIMARY, so an uninitialized field is read as the primary stack.
        /// </summary>
        PRIMARY,
        MULTISTREAM,
    }

    internal enum STACKMODULECLASS
    {
        MODULE_PD,
        MODULE_WD,
    }

    /// <summary>
    /// thinwire cache counters
    /// </summary>
    public struct THINWIRECACHE
    {
        public uint CacheReads;       /* Count of reads */
        public uint CacheHits;        /* Count of cache hits */
    }

    /// <summary>
    /// TShare cache
    /// </summary>
    public struct TSHARE_CACHE
    {
        public int Reserved; /* PDCACHE_0100 */
    }

    /// <summary>
    /// session counters
    /// </summary>
    public struct TSHARE_COUNTERS
    {
        public int Reserved; /* PDCOUNTERS_0100 */
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct UDT_NETWORKCONFIG
    {
        public uint UdtReliability;
        public uint MSS;
        public uint UdtPayloadSize;
        public ulong SentPktsTotal;
        public ulong RecvPktsTotal;
        public ulong SentBytesTotal;
        public ulong RecvBytesTotal;
        public uint SentLossTotal;
        public uint RecvLossTotal;
        public uint RecvOOOTotal;
        public uint RetransTotal;
        public uint SentACKTotal;
        public uint RecvACKTotal;
        public uint SentNAKTotal;
        public uint RecvNAKTotal;
        public ulong SndDurationTotal;

        public ulong SentPkts;
        public ulong RecvPkts;
        public ulong SentBytes;
        public ulong RecvBytes;
        public uint SentLoss;
        public uint RecvLoss;
        public uint RecvOOO;
        public uint Retrans;
        public uint SentACK;
        public uint RecvACK;
        public uint SentNAK;
        public uint RecvNAK;
        public ulong SendRate;
        public ulong RecvRate;
        public ulong SndDuration;
        public uint FlowWindow;
        public uint CongestionWindow;
        public uint DeliveryRate;
        public uint FlightSize;
        public uint AvailSndBuf;
        public uint AvailRcvBuf;
        public uint UsedSndBuf;
        public uint UsedRcvBuf;
        public ulong Bandwidth;
        public ulong PktSndPeriod;
        public uint RTT;
    }

    internal struct VCNAME
    {
        /// <summary>
        /// One extra character is reserved for the terminator, so names hold at most VC_NAME_LENGTH
        /// characters.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.VC_NAME_LENGTH + 1)]
        public string VcName;
    }

    internal struct WANSCALER_QUERY_OPTIMIZED_OUTBUF
    {
        public byte IcaClientProtocolVersion;
        public uint IcaClientFlags;
        public byte ClientWsProtocolVersion;
        public uint ClientWsFlags;
        public byte ServerWsProtocolVersion;
        public uint ServerWsFlags;
        public byte CpsServerProtocolVersion;
        public uint CpsServerFlags;
        public bool bCompressionDisabled;
        public bool bPrinterCompressionDisabled;
        public bool bSessionReliabilityDisabled;
    }
}
