/*
 * Exposes a COM-creatable object whose every method forwards its arguments unchanged to the
 * instance returned by Singleton<BrokerAgentFacade>.Instance and hands that call's result or out
 * values straight back. No state is kept here, so the class adds no ordering rules of its own. Any
 * sequence the callers need, such as preparing a connection before cancelling it, is enforced, if
 * at all, by the facade. Exceptions thrown by the facade propagate to COM callers as failure
 * HRESULTs.
 */
using System;
using System.Runtime.InteropServices;
using Obrotro.Portica.Base;
using Obrotro.StackControlService;

namespace Obrotro.Portica
{
    /// <summary>
    /// With ClassInterfaceType.None no class interface is generated, so COM clients can reach these
    /// methods only through the implemented interfaces. The Guid is the CLSID and the ProgId lets
    /// clients create the object by name, so changing either breaks existing registrations and
    /// clients.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None), ComVisible(true), Guid("05A0A115-392E-431E-A64B-59F268B7AE49"), ProgId("XenDesktop.StackControl")]
    [CLSCompliant(false)]
    public class StackControl : IStackControl2, IStackControl, IStackControl3, IStackControl4, IStackControl5
    {
        /// <summary>
        /// Each call resolves the facade through Singleton&lt;BrokerAgentFacade&gt;.Instance at
        /// call time rather than caching it in a field.
        /// </summary>
        public uint SendMessageToSession(Guid SessionKey, string MessageTitle, string MessageText, uint Style, uint Timeout)
        {
            return Singleton<BrokerAgentFacade>.Instance.SendMessageToSession(SessionKey, MessageTitle, MessageText, Style, Timeout);
        }

        public int[] QueryRdsCalIds()
        {
            return Singleton<BrokerAgentFacade>.Instance.QueryRdsCalIds();
        }

        public byte[] QueryRdsCal(int rdsCalId)
        {
            return Singleton<BrokerAgentFacade>.Instance.QueryRdsCal(rdsCalId);
        }

        public void MarkRdsCalsReplicated(int[] rdsCalIds)
        {
            Singleton<BrokerAgentFacade>.Instance.MarkRdsCalsReplicated(rdsCalIds);
        }


        public string[] EnumerateSessionKeys()
        {
            return Singleton<BrokerAgentFacade>.Instance.EnumerateSessionKeys();
        }

        public uint GetUserToken(Guid SessionKey, uint SrcProcessId)
        {
            return Singleton<BrokerAgentFacade>.Instance.GetUserToken(SessionKey, SrcProcessId);
        }

        public void LogoffUser(Guid SessionKey)
        {
            Singleton<BrokerAgentFacade>.Instance.LogoffUser(SessionKey);
        }

        public void Disconnect(Guid SessionKey)
        {
            Singleton<BrokerAgentFacade>.Instance.Disconnect(SessionKey);
        }

        /// <summary>
        /// All four out values are assigned by the facade call. This method only passes the
        /// caller's storage through.
        /// </summary>
        public void QueryStackCapabilities(out uint SupportedProtocols, out string StackVersion, out uint StackCapabilities, out uint StackMaxCredSecAlg)
        {
            Singleton<BrokerAgentFacade>.Instance.QueryStackCapabilities(out SupportedProtocols, out StackVersion, out StackCapabilities, out StackMaxCredSecAlg);
        }

        public void SetStackFeatures(uint StackFeatures, uint HashCrypMethod)
        {
            Singleton<BrokerAgentFacade>.Instance.SetStackFeatures(StackFeatures, HashCrypMethod);
        }

        /// <summary>
        /// Versions 2 to 5 of this call keep the same leading parameters and each adds outputs or
        /// inputs. A COM interface signature must not change once published, so new data goes into
        /// a new numbered method instead.
        /// </summary>
        public ProtocolIPPortDetails PrepareForConnection(PROTOCOL_TYPE Protocol, Guid SessionKey, int IsReconnect, uint Timeout, string ClientIpAddress, IP_ADDRESS_TYPE ClientIpAddressType)
        {
            return Singleton<BrokerAgentFacade>.Instance.PrepareForConnection(Protocol, SessionKey, IsReconnect, Timeout, ClientIpAddress, ClientIpAddressType);
        }

        public void CancelPrepareForConnection(Guid SessionKey)
        {
            Singleton<BrokerAgentFacade>.Instance.CancelPrepareForConnection(SessionKey);
        }

        public void RestartVda()
        {
            Singleton<BrokerAgentFacade>.Instance.RestartVda();
        }

        public ProtocolIPPortDetails PrepareForConnection2(PROTOCOL_TYPE Protocol, Guid SessionKey, int IsReconnect, uint Timeout, string ClientIpAddress, IP_ADDRESS_TYPE ClientIpAddressType, out ProtocolUdpPortDetails udpPortDetails)
        {
            return Singleton<BrokerAgentFacade>.Instance.PrepareForConnection2(Protocol, SessionKey, IsReconnect, Timeout, ClientIpAddress, ClientIpAddressType, out udpPortDetails);
        }

        public ProtocolIPPortDetails PrepareForConnection3(PROTOCOL_TYPE Protocol, Guid SessionKey, int IsReconnect, uint Timeout, string ClientIpAddress, IP_ADDRESS_TYPE ClientIpAddressType, out uint rendezvousEnabled, out ProtocolUdpPortDetails udpPortDetails)
        {
            return Singleton<BrokerAgentFacade>.Instance.PrepareForConnection3(Protocol, SessionKey, IsReconnect, Timeout, ClientIpAddress, ClientIpAddressType, out rendezvousEnabled, out udpPortDetails);
        }

        public ProtocolIPPortDetails PrepareForConnection4(PROTOCOL_TYPE Protocol, Guid SessionKey, int IsReconnect, uint Timeout, string ClientIpAddress, IP_ADDRESS_TYPE ClientIpAddressType, string transactionId, out uint rendezvousEnabled, out ProtocolUdpPortDetails udpPortDetails)
        {
            return Singleton<BrokerAgentFacade>.Instance.PrepareForConnection4(Protocol, SessionKey, IsReconnect, Timeout, ClientIpAddress, ClientIpAddressType, transactionId, out rendezvousEnabled, out udpPortDetails);
        }

        /// <summary>
        /// Adds transactionId as an input and VdaAuthInfo as an extra output to the version 4
        /// parameter list. Argument order here must match the facade's parameter order exactly,
        /// because both sides use positional parameters of the same types.
        /// </summary>
        public ProtocolIPPortDetails PrepareForConnection5(PROTOCOL_TYPE Protocol, Guid SessionKey, int IsReconnect, uint Timeout, string ClientIpAddress, IP_ADDRESS_TYPE ClientIpAddressType, string transactionId, out string VdaAuthInfo, out uint rendezvousEnabled, out ProtocolUdpPortDetails udpPortDetails)
        {
            return Singleton<BrokerAgentFacade>.Instance.PrepareForConnection5(Protocol, SessionKey, IsReconnect, Timeout, ClientIpAddress, ClientIpAddressType, transactionId, out VdaAuthInfo, out rendezvousEnabled, out udpPortDetails);
        }

        public uint PrepareRendezvousConnection(int protocol, string token, string fqdn, ushort port, out RendezvousDetails rendezvousDetails)
        {
            return Singleton<BrokerAgentFacade>.Instance.PrepareRendezvousConnection(protocol, token, fqdn, port, out rendezvousDetails);
        }

        /// <summary>
        /// Extends the first rendezvous call with transactionId and rendezvousVersion. The uint
        /// result and the out details come back from the facade unaltered.
        /// </summary>
        public uint PrepareRendezvousConnection2(int protocol, string token, string fqdn, ushort port, string transactionId, int rendezvousVersion, out RendezvousDetails rendezvousDetails)
        {
            return Singleton<BrokerAgentFacade>.Instance.PrepareRendezvousConnection2(protocol, token, fqdn, port, transactionId, rendezvousVersion, out rendezvousDetails);
        }

        public bool StartRecording(Guid SessionKey, bool NotifyUser)
        {
            return Singleton<BrokerAgentFacade>.Instance.StartRecording(SessionKey, NotifyUser);
        }

        public bool StopRecording(Guid SessionKey)
        {
            return Singleton<BrokerAgentFacade>.Instance.StopRecording(SessionKey);
        }

        /// <summary>
        /// The bool return and IsRecording are separate values from the facade, so callers should
        /// read IsRecording only as the facade defines it.
        /// </summary>
        public bool GetRecordingStatus(Guid SessionKey, out bool IsRecording)
        {
            return Singleton<BrokerAgentFacade>.Instance.GetRecordingStatus(SessionKey, out IsRecording);
        }
    }
}
