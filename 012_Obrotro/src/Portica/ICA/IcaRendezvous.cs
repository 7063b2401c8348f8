using System;
using System.Reflection;
using System.Text;

using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Asks the stack driver to connect out to a rendezvous gateway. The connection it brings in is
    /// then accepted by the listener that shares the config's port.
    /// </summary>
    internal static class IcaRendezvous
    {
        private const uint ErrorFunctionFailed = 1627;

        /// <summary>
        /// Sends an ICA_RENDEZVOUS block followed by the token, FQDN and transaction id (UTF-8, no
        /// terminators, lengths in the block) on a listener stack opened for the request only.
        /// Returns the driver's status, or ERROR_FUNCTION_FAILED when no stack could be opened.
        /// </summary>
        public static uint RendezvousRequest(WSCONFIGW config, int protocol, string token, string fqdn,
                                             ushort port, string transactionId, int rendezvousVersion)
        {
            // The token is a credential and is not traced.
            FunctionTrace e = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.VERBOSE,
                "Protocol:{0} Fqdn:{1} Port:{2} TransactionId:{3} Version:{4}", protocol, fqdn, port, transactionId, rendezvousVersion);

            byte[] tokenBytes = Encoding.UTF8.GetBytes(token ?? string.Empty);
            byte[] fqdnBytes = Encoding.UTF8.GetBytes(fqdn ?? string.Empty);
            byte[] transactionIdBytes = Encoding.UTF8.GetBytes(transactionId ?? string.Empty);

            ICA_RENDEZVOUS request = new ICA_RENDEZVOUS();
            request.Protocol = (uint)protocol;
            request.Version = (uint)rendezvousVersion;
            request.ProxyType = RDVZPROXYTYPE.PROXY_NOTSET;
            request.ProxyAddress.Address = new byte[ICA_CONST.STACK_ADDRESS_LENGTH];
            request.RendezvousAddress.Address = new byte[ICA_CONST.STACK_ADDRESS_LENGTH];
            // The gateway is known by name only; its port goes in network byte order.
            request.RendezvousAddress.Address[2] = (byte)(port >> 8);
            request.RendezvousAddress.Address[3] = (byte)port;
            request.NsgRendezvousTokenLength = (uint)tokenBytes.Length;
            request.RendezvousFqdnLength = (uint)fqdnBytes.Length;
            request.TransactionIdLength = (uint)transactionIdBytes.Length;

            byte[] strings = new byte[tokenBytes.Length + fqdnBytes.Length + transactionIdBytes.Length];
            tokenBytes.CopyTo(strings, 0);
            fqdnBytes.CopyTo(strings, tokenBytes.Length);
            transactionIdBytes.CopyTo(strings, tokenBytes.Length + fqdnBytes.Length);

            uint status = ErrorFunctionFailed;
            using (IcaConnection connection = IcaConnection.Create(true))
            using (IcaListenerStack stack = connection == null ? null : IcaListenerStack.OpenStack(connection))
            {
                if (stack == null)
                {
                    e.Log(FunctionTraceLevel.ERROR, "No listener stack for the rendezvous request");
                }
                else
                {
                    using (UnmanagedBuffer buf = UnmanagedBuffer.AllocCopy(request, strings, MethodBase.GetCurrentMethod()))
                    {
                        status = Pica.StackRendezvousRequest(stack.Handle, ref config, buf.Address, buf.Length, out uint bufferLength);
                    }
                }
            }

            e.Exit("Status:{0}", status);
            return status;
        }
    }
}
