using Obrotro.Portica.Base;
using Obrotro.Portica.ICA;

namespace Obrotro.Portica
{
    /// <summary>
    /// This internal class is an event derived from FsmEvent.
    /// It's discriminent is EventIds.BrokeredRemoteSessionTicket (=90).
    /// </summary>
    internal class FsmEventBrokeredRemoteSessionTicket : FsmEvent
    {
        // _ticket1 identifies the first ticket.
        private string _ticket1;

        // _ticket2 identifies the second ticket.
        private string _ticket2;

        /// <summary>
        /// Constructor
        /// </summary>
        public FsmEventBrokeredRemoteSessionTicket(string ticket1, string ticket2)
            : base(EventIds.BrokeredRemoteSessionTicket)
        {
            // The two tickets are stored in order; handlers read them back through Ticket1 and
            // Ticket2.
            _ticket1 = ticket1;
            _ticket2 = ticket2;
        }

        /// <summary>
        /// This property provides the _ticket1 private field.
        /// </summary>
        public string Ticket1
        {
            get { return _ticket1; }
        }

        /// <summary>
        /// This property provides the _ticket2 private field.
        /// </summary>
        public string Ticket2
        {
            get { return _ticket2; }
        }
    }
}
