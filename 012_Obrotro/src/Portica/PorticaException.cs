using System;
using System.Runtime.Serialization;


namespace Obrotro.Portica
{
    /// <summary>
    /// Centralized common exception handling for Portica components.
    /// </summary>
    [Serializable]
    public class PorticaException : Exception
    {
        public PorticaException()
            : base() { }

        public PorticaException(string message)
            : base(message) { }

        public PorticaException(string message, System.Exception inner)
            : base(message, inner) { }

        // A constructor is needed for serialization when an
        // exception propagates from a remoting server to the client.
        protected PorticaException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
