/*
 * Answers one request type on a DvcControllerServerConn: a request for client module data. The
 * reply carries the byte array held by the current IcaSession, read from a shared LockedContainer
 * singleton. Any other message type is logged as unexpected and gets no reply, and connection
 * registration is only traced.
 */
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    internal class DvcControllerFacade : CommunicationChannelFacade<DvcControllerServerConn>
    {
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public DvcControllerFacade()
        {
        }

        #endregion

        #region Methods

        public override void ProcessConnectionRegistered(CommunicationChannelServerConn connection, int sessionId)
        {
            FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod()).Exit();
        }

        public override void ProcessReceiveMessage(CommunicationChannelServerConn connection, Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            // Only this type number is handled; everything else falls to the warning in the else
            // branch.
            if (message.MessageType == 14336)
            {
                MsgGetClientModuleDataReq msgGetClientModuleDataReq = message as MsgGetClientModuleDataReq;
                if (msgGetClientModuleDataReq != null)
                {
                    int linkedId = msgGetClientModuleDataReq.LinkedId;

                    ft.Log("Received MsgGetClientModuleDataReq with linkedId: {0}", linkedId);

                    // If no session is available, this empty array is sent, so the reply carries
                    // zero bytes and the log shows length 0.
                    byte[] clientModuleData = new byte[0];

                    // The LockedItem is disposed at the end of the using block, before the
                    // response is built. The data is read inside the block, and the reply is
                    // written outside it.
                    using (LockedItem<IcaSession> icaSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                    {
                        if (icaSession != null && icaSession.Item != null)
                        {
                            clientModuleData = icaSession.Item.ClientModuleData;
                        }
                        else
                        {
                            // A missing session is logged at Normal level, not as a warning; the
                            // reply still goes out with the empty array.
                            ft.Log(FunctionTraceLevel.Normal, "Unable to retrieve IcaSession object (expected)");
                        }
                    }

                    // Errors while building or writing the reply are traced and not rethrown, so
                    // ft.Exit is still reached.
                    try
                    {
                        MsgGetClientModuleDataRsp msgResp = new MsgGetClientModuleDataRsp(clientModuleData);

                        msgResp.LinkedId = linkedId;

                        ft.Log("Sending MsgGetClientModuleDataRsp with linkedId: {0} data length: {1}", linkedId, msgResp.Data.Length);

                        connection.WriteMessage(msgResp);
                    }
                    catch (System.Exception ex)
                    {
                        ft.Except(ex);
                    }
                }
                else
                {
                    ft.Log(FunctionTraceLevel.Warning, "Received message of message type: {0} within invalid runtime object of type: {1}", message.MessageType, message.GetType());
                }
            }
            else
            {
                ft.Log(FunctionTraceLevel.Warning, "Received unexpected message of message type: {0}", message.MessageType);
            }

            ft.Exit();
        }
        #endregion
    }
}
