/*
 * Declares the COM interfaces the service uses to drive the stack: logoff, disconnect, messages to
 * a session, user tokens, capability and RdsCal queries, recording control and a series of
 * PrepareForConnection forms that return the ports a client is to reach. Each later interface
 * derives from the one before and adds a longer form, and the structs bring the TCP, UDP and
 * rendezvous results back by value. PreserveSig is not set, so a failing HRESULT throws and each
 * declared return is the native retval.
 */
namespace Obrotro.StackControlService
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// DispIds step by 0x10 from 0x60030000 to 0x600300C0 and then by 1 for the recording methods;
    /// early-bound calls go by declaration order, so adding a method between these shifts the slot
    /// of every method after it.
    /// </summary>
    [ComImport]
    [Guid("BEE5F9CD-A777-47C7-BA5A-CDD82FFEC4D8")]
    public interface IStackControl
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x60030000)]
        void LogoffUser([In] Guid SessionKey);

        [DispId(0x60030010)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Disconnect([In] Guid SessionKey);

        /// <summary>
        /// Keys come back as BSTR strings in a SAFEARRAY, while every other method here takes a
        /// Guid, so a key from this list has to be parsed into a Guid before it is passed back.
        /// </summary>
        [DispId(0x60030020)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)]
        string[] EnumerateSessionKeys();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x60030030)]
        uint SendMessageToSession([In] Guid SessionKey, [In] [MarshalAs(UnmanagedType.BStr)] string MessageTitle,
            [In] [MarshalAs(UnmanagedType.BStr)] string MessageText, [In] uint Style, [In] uint Timeout);

        [DispId(0x60030040)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        uint GetUserToken([In] Guid SessionKey, [In] uint SrcProcessId);

        /// <summary>
        /// Protocol and ClientIpAddressType are this namespace's enums and go out as their int
        /// values, so PROTOCOL_TYPE_UNKNOWN is sent as 3; IsReconnect is an int, not a bool.
        /// </summary>
        [DispId(0x60030050)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        ProtocolIPPortDetails PrepareForConnection([In] PROTOCOL_TYPE Protocol, [In] Guid SessionKey, [In] int IsReconnect,
            [In] uint Timeout, [In] [MarshalAs(UnmanagedType.BStr)] string ClientIpAddress, [In] IP_ADDRESS_TYPE ClientIpAddressType);

        [DispId(0x60030060)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void SetStackFeatures([In] uint StackFeatures, [In] uint HashCrypMethod);

        /// <summary>
        /// All four results are out parameters, not a retval, so the caller supplies a variable for
        /// each; StackVersion arrives as a new managed string copied from a BSTR.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x60030070)]
        void QueryStackCapabilities(out uint SupportedProtocols,
            [MarshalAs(UnmanagedType.BStr)] out string StackVersion, out uint StackCapabilities,
            out uint StackMaxCredSecAlg);

        [DispId(0x60030080)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)]
        byte[] QueryRdsCal([In] int RdsCalId);

        [DispId(0x60030090)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void CancelPrepareForConnection([In] Guid SessionKey);

        [DispId(0x600300A0)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void RestartVda();

        [DispId(0x600300B0)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_INT)]
        int[] QueryRdsCalIds();

        /// <summary>
        /// Takes the same VT_INT SAFEARRAY shape that QueryRdsCalIds returns, so an int[] from that
        /// call passes straight in; an empty array goes out as an empty SAFEARRAY.
        /// </summary>
        [DispId(0x600300C0)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void MarkRdsCalsReplicated([In] [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_INT)] int[] RdsCalIds);

        /// <summary>
        /// With no MarshalAs, bool parameters and returns on a COM interface marshal as
        /// VARIANT_BOOL, two bytes where true is -1.
        /// </summary>
        [DispId(0x600300C1)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool StartRecording([In] Guid SessionKey, [In] bool NotifyUser);

        [DispId(0x600300C2)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool StopRecording([In] Guid SessionKey);

        [DispId(0x600300C3)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool GetRecordingStatus([In] Guid SessionKey, out bool IsRecording);
    }

    /// <summary>
    /// IStackControl2 to IStackControl5 each add the next PrepareForConnection form after the
    /// inherited slots, as IStackControl's DispIds continue by 1. The broker's type library that
    /// holds their IIDs is not in this tree: the GUIDs here stand for them.
    /// </summary>
    [ComImport]
    [Guid("F6B644B4-3F22-44B5-A9BD-2DEA8A0FA6CD")]
    public interface IStackControl2 : IStackControl
    {
        /// <summary>
        /// Same leading parameters as PrepareForConnection with the UDP ports as an extra out,
        /// while the TCP details stay the retval, so one call fills both records.
        /// </summary>
        [DispId(0x600300C4)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        ProtocolIPPortDetails PrepareForConnection2([In] PROTOCOL_TYPE Protocol, [In] Guid SessionKey, [In] int IsReconnect,
            [In] uint Timeout, [In] [MarshalAs(UnmanagedType.BStr)] string ClientIpAddress, [In] IP_ADDRESS_TYPE ClientIpAddressType,
            out ProtocolUdpPortDetails udpPortDetails);
    }

    [ComImport]
    [Guid("90554662-745E-41EF-BED0-089E0B81F31F")]
    public interface IStackControl3 : IStackControl2
    {
        [DispId(0x600300C5)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        ProtocolIPPortDetails PrepareForConnection3([In] PROTOCOL_TYPE Protocol, [In] Guid SessionKey, [In] int IsReconnect,
            [In] uint Timeout, [In] [MarshalAs(UnmanagedType.BStr)] string ClientIpAddress, [In] IP_ADDRESS_TYPE ClientIpAddressType,
            out uint rendezvousEnabled, out ProtocolUdpPortDetails udpPortDetails);

        /// <summary>
        /// protocol is a plain int rather than PROTOCOL_TYPE, so callers cast, and
        /// PROTOCOL_TYPE_ICA goes out as 1; port is a ushort, limited to 0 to 65535.
        /// </summary>
        [DispId(0x600300C6)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        uint PrepareRendezvousConnection([In] int protocol, [In] [MarshalAs(UnmanagedType.BStr)] string token,
            [In] [MarshalAs(UnmanagedType.BStr)] string fqdn, [In] ushort port, out RendezvousDetails rendezvousDetails);
    }

    [ComImport]
    [Guid("8582956B-DD85-4F96-A73A-CC32107DB17E")]
    public interface IStackControl4 : IStackControl3
    {
        [DispId(0x600300C7)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        ProtocolIPPortDetails PrepareForConnection4([In] PROTOCOL_TYPE Protocol, [In] Guid SessionKey, [In] int IsReconnect,
            [In] uint Timeout, [In] [MarshalAs(UnmanagedType.BStr)] string ClientIpAddress, [In] IP_ADDRESS_TYPE ClientIpAddressType,
            [In] [MarshalAs(UnmanagedType.BStr)] string transactionId, out uint rendezvousEnabled, out ProtocolUdpPortDetails udpPortDetails);

        [DispId(0x600300C8)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        uint PrepareRendezvousConnection2([In] int protocol, [In] [MarshalAs(UnmanagedType.BStr)] string token,
            [In] [MarshalAs(UnmanagedType.BStr)] string fqdn, [In] ushort port, [In] [MarshalAs(UnmanagedType.BStr)] string transactionId,
            [In] int rendezvousVersion, out RendezvousDetails rendezvousDetails);
    }

    [ComImport]
    [Guid("1AC81A14-0D93-4A24-BF03-809B61ADC850")]
    public interface IStackControl5 : IStackControl4
    {
        /// <summary>
        /// transactionId is in, then VdaAuthInfo, rendezvousEnabled and udpPortDetails are outs in
        /// that order, which must match the native signature position by position.
        /// </summary>
        [DispId(0x600300C9)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        ProtocolIPPortDetails PrepareForConnection5([In] PROTOCOL_TYPE Protocol, [In] Guid SessionKey, [In] int IsReconnect,
            [In] uint Timeout, [In] [MarshalAs(UnmanagedType.BStr)] string ClientIpAddress, [In] IP_ADDRESS_TYPE ClientIpAddressType,
            [In] [MarshalAs(UnmanagedType.BStr)] string transactionId, [MarshalAs(UnmanagedType.BStr)] out string VdaAuthInfo,
            out uint rendezvousEnabled, out ProtocolUdpPortDetails udpPortDetails);
    }

    /// <summary>
    /// The TCP side of a prepared connection, returned by value from every PrepareForConnection
    /// form, so it keeps the same layout rules as the other records.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct ProtocolIPPortDetails
    {
        /// <summary>
        /// The four ports are uints at offsets 0, 4, 8 and 12; IpAddress is a BSTR pointer at 16
        /// and IpAddressType follows at 24 in a 64-bit process or 20 in a 32-bit one, for 32 or 24
        /// bytes.
        /// </summary>
        public uint IcaRdpPort;
        public uint SslPort;
        public uint CgpPort;
        public uint Html5Port;
        [MarshalAs(UnmanagedType.BStr)]
        public string IpAddress;
        public IP_ADDRESS_TYPE IpAddressType;
    }

    /// <summary>
    /// The UDP side, from PrepareForConnection2 on.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct ProtocolUdpPortDetails
    {
        /// <summary>
        /// Five 4-byte fields and no pointers make a 20-byte record in 32- and 64-bit processes
        /// alike; HdxOverUdp is 0 for USE_TCP, 1 for USE_UDP and 2 for UDP_WITH_FALLBACK_TO_TCP.
        /// </summary>
        public uint UdpIcaPort;
        public uint UdpDtlsPort;
        public uint UdpCgpPort;
        public uint UdpHtml5Port;
        public HDX_OVER_UDP HdxOverUdp;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct RendezvousDetails
    {
        public uint Status;
    }
}
