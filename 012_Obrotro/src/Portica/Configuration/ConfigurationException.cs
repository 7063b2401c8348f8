using System;

namespace Obrotro.Portica.Configuration
{
    /// <summary>
    /// A configuration that could not be read, validated or installed, with the reason why.
    /// </summary>
    public class ConfigurationException : Exception
    {
        public enum ReasonEnum
        {
            InternalError,
            LockTimeout,
            OutOfSequenceUpdateRejected,
            SchemaValidationFailed,
            XmlNotWellFormed
        }

        private readonly ReasonEnum _reason;

        public ConfigurationException(ReasonEnum reason)
            : base()
        {
            _reason = reason;
        }

        public ConfigurationException(ReasonEnum reason, string message)
            : base(message)
        {
            _reason = reason;
        }

        public ReasonEnum Reason
        {
            get { return _reason; }
        }
    }
}
