/*
 * Declares the managed side of a COM callback contract: a chain of interfaces, each deriving from
 * the one before, that report session, listener, app and connect events and answer launch,
 * published-app and connection-validation queries, plus the records and enums those calls carry.
 * Every method is an InternalCall that the runtime forwards to the COM object. PreserveSig is not
 * set, so a failing HRESULT surfaces as an exception and a declared return value is the native
 * retval. Records travel by value with sequential layout, so each struct's field order, types and
 * marshalling attributes must match its native record.
 */
namespace Obrotro.StackControlCallback
{
	using System;
	using global::System.Runtime.CompilerServices;
	using global::System.Runtime.InteropServices;

	/// <summary>
	/// With no InterfaceType attribute a ComImport interface is dual, so early-bound calls go by
	/// the order of the methods below and late-bound calls by their DispIds; reordering methods or
	/// changing a DispId breaks the match even when names stay the same.
	/// </summary>
	[Guid("E3367604-F4A7-4B5F-B315-D2D0AA8CE569")]
	[ComImport]
	public interface IStackControlCallback
	{
		[DispId(1610743840)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void NotifySessionEvent([In] Guid SessionKey, [In] SESSION_EVENT Event, [In] SESSION_EVENT_REASON ReasonCode, [In] int RdsCalId);

		[DispId(1610743904)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void NotifyListenerStateChange([In] ListenerState ListenerState, [In] PROTOCOL_TYPE protocolType);

		[DispId(1610743920)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void NotifyAppEvent([In] Guid SessionKey, [In] AppEvent Event,  [MarshalAs(UnmanagedType.BStr), In] string BrowserName);

		[DispId(1610743936)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		AppLaunchInfo GetAppLaunchInfo([MarshalAs(UnmanagedType.BStr), In] string BrowserName);

		[DispId(1610743952)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_RECORD)]
		RSApp[] EnumerateReverseSeamlessApps([In] Guid SessionKey);

		[DispId(1610743968)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void NotifyConnectEvent([In] PROTOCOL_TYPE protocolType);
	}

	/// <summary>
	/// Pack = 8 keeps declaration order with each field aligned to its size up to 8 bytes: in a
	/// 64-bit process Encryption takes offsets 0 to 7, ConfiguredFTAs and the five BSTR pointers
	/// take 8, 16, 24, 32, 40 and 48, AudioRequired 56 and WaitForPrinterCreation 60, for 64 bytes
	/// in all.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	[Guid("2EB54B18-0CEA-4FC3-9977-A2D01B406B57")]
	public struct AppLaunchInfo
	{
		public long Encryption;
		[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)]
		public string[] ConfiguredFTAs;
		[MarshalAs(UnmanagedType.BStr)]
		public string DisplayName;
		[MarshalAs(UnmanagedType.BStr)]
		public string CommandLineExecutable;
		[MarshalAs(UnmanagedType.BStr)]
		public string CommandLineArguments;
		[MarshalAs(UnmanagedType.BStr)]
		public string WorkingDirectory;
		[MarshalAs(UnmanagedType.BStr)]
		public string CpuPriorityLevel;
		public int AudioRequired;
		public int WaitForPrinterCreation;
	}

	/// <summary>
	/// Passed by value into ValidateConnection5, so the runtime builds a native copy with fresh
	/// BSTRs and SAFEARRAYs for the call and frees it afterwards; the object cannot hand data back
	/// through this struct.
	/// </summary>
	[Guid("0E9BC6DF-4402-423E-A27B-09C6B64B1A22")]
	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	public struct ConnectionDetails2
	{
		[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)]
		public byte[] LaunchRefHash;
		[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)]
		public byte[] TicketHash;
		[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)]
		public string[] SessionKeys;
		[MarshalAs(UnmanagedType.BStr)]
		public string ClientAddress;
		[MarshalAs(UnmanagedType.BStr)]
		public string ClientName;
		[MarshalAs(UnmanagedType.BStr)]
		public string BrowserName;
		[MarshalAs(UnmanagedType.BStr)]
		public string UserSid;
		public IP_ADDRESS_TYPE ClientAddressType;
		public PROTOCOL_TYPE Protocol;
		public int ClientHardwareID;
		public int RdsCalId;
		[MarshalAs(UnmanagedType.BStr)]
		public string CasTransactionID;
	}

	/// <summary>
	/// Not layout-compatible with AppLaunchInfo: AllowedUsers sits after ConfiguredFTAs, so in a
	/// 64-bit process DisplayName moves from offset 16 to 24 and every later field shifts by 8,
	/// with Flags added at the end.
	/// </summary>
	[Guid("ADCAF371-6DFD-4E9F-8FE9-6C9D62B0E391")]
	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	public struct AppLaunchInfo2
	{
		public long Encryption;
		[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)]
		public string[] ConfiguredFTAs;
		[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)]
		public string[] AllowedUsers;
		[MarshalAs(UnmanagedType.BStr)]
		public string DisplayName;
		[MarshalAs(UnmanagedType.BStr)]
		public string CommandLineExecutable;
		[MarshalAs(UnmanagedType.BStr)]
		public string CommandLineArguments;
		[MarshalAs(UnmanagedType.BStr)]
		public string WorkingDirectory;
		[MarshalAs(UnmanagedType.BStr)]
		public string CpuPriorityLevel;
		public int AudioRequired;
		public int WaitForPrinterCreation;
		public APPLICATION_FLAGS Flags;
	}

	/// <summary>
	/// The hash order differs from ConnectionDetails2, where LaunchRefHash comes before TicketHash,
	/// so fields must be copied by name, never by position or raw memory.
	/// </summary>
	[Guid("5DFF0E4C-1CFC-40A5-A358-3C5053DE44B1")]
	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	public struct AppLaunchRefInfo
	{
		[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)]
		public byte[] TicketHash;
		[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)]
		public byte[] LaunchRefHash;
		[MarshalAs(UnmanagedType.BStr)]
		public string BrowserName;
	}

	/// <summary>
	/// Reaching this interface from an object is a QueryInterface for the Guid below; a cast fails
	/// with InvalidCastException when the object does not implement it.
	/// </summary>
	[Guid("0D32021F-1C82-4969-8E30-3379255F4F6E")]
	[ComImport]
	public interface IStackControlCallback2 : IStackControlCallback
	{
		[DispId(1610743984)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		AppLaunchInfo2 GetAppLaunchInfo2([MarshalAs(UnmanagedType.BStr), In] string BrowserName);
	}

	/// <summary>
	/// IStackControlCallback3 to IStackControlCallback5 link the chain from 2 to 6; this service
	/// calls none of their own methods. The broker's type library that holds their IIDs and the
	/// class id is not in this tree: the GUIDs here stand for them.
	/// </summary>
	[Guid("4C09CCA0-A2CE-4EB1-945B-14747EF04818")]
	[ComImport]
	public interface IStackControlCallback3 : IStackControlCallback2
	{
	}

	[Guid("CAFAA30E-0EB3-47A4-BA71-6F778D5EADA8")]
	[ComImport]
	public interface IStackControlCallback4 : IStackControlCallback3
	{
	}

	[Guid("F4881899-BC8A-41D6-93F2-D524A0C59353")]
	[ComImport]
	public interface IStackControlCallback5 : IStackControlCallback4
	{
	}

	/// <summary>
	/// The broker agent's coclass: new StackControlCallback() creates StackControlCallbackClass
	/// and hands back its default interface, IStackControlCallback3. The other interfaces are
	/// reached by casting, which queries the object for them.
	/// </summary>
	[Guid("4C09CCA0-A2CE-4EB1-945B-14747EF04818")]
	[CoClass(typeof(StackControlCallbackClass))]
	[ComImport]
	public interface StackControlCallback : IStackControlCallback3
	{
	}

	/// <summary>
	/// ClassInterfaceType.None and the empty body leave the class with no members of its own, so it
	/// is used only through interface casts; the StackControlCallback interface carries the same
	/// Guid as IStackControlCallback3, so casting to either queries one IID.
	/// </summary>
	[Guid("B6A35A02-4B4A-422F-9FDB-B6AB22F8E958")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComImport]
	public class StackControlCallbackClass
	{
	}

	[Guid("7927E328-1570-433A-8566-BBB05AA30368")]
	[ComImport]
	public interface IStackControlCallback6 : IStackControlCallback5
	{
		[DispId(1610743856)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		INITIAL_PROGRAM_TYPE IsPublishedApp([In][MarshalAs(UnmanagedType.BStr)] string BrowserName);

		[DispId(1610744320)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		INITIAL_PROGRAM_TYPE IsPublishedApp2([In] AppLaunchRefInfo AppLaunchRefInfo);
	}

	[Guid("AE83E834-2DC9-4A30-9C6D-E9FC01B25B09")]
	[ComImport]
	public interface IStackControlCallback7 : IStackControlCallback6
	{
		/// <summary>
		/// The returned record is the whole result; a ValidateResult of 0 matches no named
		/// VALIDATE_RESULT value, since that enum starts at ALLOW = 1.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610744576)]
		ValidationResult4 ValidateConnection5([In] ConnectionDetails2 details);
	}

	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	[Guid("44B96771-B03A-4DC4-9C1A-B989AE95A109")]
	public struct ValidationResult4
	{
		[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)]
		public byte[] RdsCal;
		[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)]
		public byte[] EncryptedPassword;
		public Guid SessionKey;
		[MarshalAs(UnmanagedType.BStr)]
		public string UserName;
		[MarshalAs(UnmanagedType.BStr)]
		public string Domain;
		[MarshalAs(UnmanagedType.BStr)]
		public string LicenseMessageTitle;
		[MarshalAs(UnmanagedType.BStr)]
		public string LicenseMessage;
		[MarshalAs(UnmanagedType.BStr)]
		public string BrokeredUserSid;
		public short IsReconnect;
		public int CredSecAlgorithm;
		public ENCRYPTION_LEVEL EncryptionLevel;
		public VALIDATE_RESULT ValidateResult;
		public CONNECTION_MODE ConnectionMode;
		public short IsSessionToLinger;
		[MarshalAs(UnmanagedType.BStr)]
		public string CredentialsType;
		[MarshalAs(UnmanagedType.BStr)]
		public string AppProtectionData;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	[Guid("9E2D971E-A2F6-4949-9A0B-B7DEFB0B5C41")]
	public struct RSApp
	{
		public long AddtoStartMenu;
		public long AddToClientDesktop;
		public long UseArbitraryParameters;
		[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)]
		public byte[] Icon;
		[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)]
		public string[] ConfiguredFTAs;
		[MarshalAs(UnmanagedType.BStr)]
		public string DisplayName;
		[MarshalAs(UnmanagedType.BStr)]
		public string BrowserName;
		[MarshalAs(UnmanagedType.BStr)]
		public string Description;
		[MarshalAs(UnmanagedType.BStr)]
		public string CommandLineExecutable;
		[MarshalAs(UnmanagedType.BStr)]
		public string CommandLineArguments;
		[MarshalAs(UnmanagedType.BStr)]
		public string WorkingDirectory;
		[MarshalAs(UnmanagedType.BStr)]
		public string StartMenuFolder;
	}

	/// <summary>
	/// Values are fixed to the native numbering and have gaps: 1 and 6 are unused, so an incoming 1
	/// becomes an unnamed SESSION_EVENT rather than an error.
	/// </summary>
	public enum SESSION_EVENT
	{
		SESSION_EVENT_LOGON = 0,
		SESSION_EVENT_CONNECT = 2,
		SESSION_EVENT_DISCONNECT = 3,
		SESSION_EVENT_SHADOWCONNECT = 4,
		SESSION_EVENT_SHADOWDISCONNECT = 5,
		SESSION_EVENT_PRELOGOFF = 7,
		SESSION_EVENT_LOGONCOMPLETE = 8,
		SESSION_EVENT_RECONNECT = 9,
		SESSION_EVENT_LINGER = 10,
		SESSION_EVENT_TERMINATE = 11
	}

	public enum SESSION_EVENT_REASON
	{
		SESSION_EVENT_REASON_NONE = 0,
		SESSION_EVENT_REASON_LOGOFF = 1,
		SESSION_EVENT_REASON_CONNECTION_FAILURE = 2,
		SESSION_EVENT_REASON_CONNECTION_TIMEOUT = 3,
		SESSION_EVENT_REASON_MINIMUM_ECRYPTION_LEVEL_NOT_MET = 4,
		SESSION_EVENT_REASON_HANDSHAKE = 5,
		SESSION_EVENT_REASON_TICKETING = 6,
		SESSION_EVENT_REASON_POLICY = 7,
		SESSION_EVENT_REASON_SWITCHING_TO_REMOTE_DISPLAY = 8,
		SESSION_EVENT_REASON_LOGON = 9,
		SESSION_EVENT_REASON_SHELL = 10
	}

	public enum INITIAL_PROGRAM_TYPE
	{
		INITIAL_PROGRAM_TYPE_DESKTOP,
		INITIAL_PROGRAM_TYPE_APP,
		INITIAL_PROGRAM_TYPE_UNKNOWN
	}

	public enum LICENSE_RESULT
	{
		LICENSE_RESULT_LICENSED,
		LICENSE_RESULT_NO_LICENSES_FOUND,
		LICENSE_RESULT_OUT_OF_LICENSES,
		LICENSE_RESULT_TRIAL_PERIOD_EXPIRED,
		LICENSE_RESULT_ANONYMOUS
	}

	/// <summary>
	/// Only the first value is given, so the rest count on: RC5LOGIN is 2, RC540 3, RC556 4 and
	/// RC5128 5; a zeroed field names no level.
	/// </summary>
	public enum ENCRYPTION_LEVEL
	{
		ENCRYPTION_LEVEL_BASIC = 1,
		ENCRYPTION_LEVEL_RC5LOGIN,
		ENCRYPTION_LEVEL_RC540,
		ENCRYPTION_LEVEL_RC556,
		ENCRYPTION_LEVEL_RC5128
	}

	public enum VALIDATE_RESULT
	{
		ALLOW = 1,
		DENIED,
		DENIED_UNLICENSED,
		ALLOWED_ANONYMOUS,
		ALLOWED_ANONYMOUS_DISABLEAUTOLOGOFF,
		DENIED_HASHEXCHANGE_FAILED
	}

	public enum IP_ADDRESS_TYPE
	{
		IP_ADDRESS_TYPE_IPV4,
		IP_ADDRESS_TYPE_IPV6,
		IP_ADDRESS_TYPE_FQDN
	}

	/// <summary>
	/// Values run 0 to 2; the service namespace's PROTOCOL_TYPE is a separate type that adds
	/// PROTOCOL_TYPE_UNKNOWN = 3, so a value cast from it may be 3 and have no name here.
	/// </summary>
	public enum PROTOCOL_TYPE
	{
		PROTOCOL_TYPE_CONSOLE,
		PROTOCOL_TYPE_ICA,
		PROTOCOL_TYPE_RDP
	}

	public enum ListenerState
	{
		ListenerState_Disabled,
		ListenerState_Listening,
		ListenerState_AutoClientReconnect
	}

	public enum CONNECTION_MODE
	{
		UNDEFINED,
		BROKERED,
		UNBROKERED,
		THIRD_PARTY_BROKER,
		THIRD_PARTY_BROKER_WITH_LICENSING,
		LEASED_CONNECTION,
		VDA_HIGH_AVAILABILITY_MODE
	}
}
