using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    /// <summary>
    /// This internal class is an event derived from FsmEvent
    /// </summary>
    internal class FsmEventRemotePCTakeoverControl : FsmEvent
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public FsmEventRemotePCTakeoverControl(RpcaResponseType response)
            : base(EventIds.RemotePCTakeoverControl)
        {
            // The setter is private, so the response cannot change after construction.
            this.Response = response;
        }

        public RpcaResponseType Response { get; private set; }
    }
}
