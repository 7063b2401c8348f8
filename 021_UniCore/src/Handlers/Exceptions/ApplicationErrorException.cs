using System;
using Uni.Core.Contract.Results;
using Uni.Core.Contract.Results.Interfaces;

namespace Uni.Core.Handlers.Exceptions
{
    /// <summary>
    /// An exception that carries an ApplicationError to show.
    /// </summary>
    public class ApplicationErrorException : Exception
    {
        private readonly ApplicationError _error;

        public ApplicationErrorException(ApplicationError error)
            : base(error.ToString())
        {
            _error = error;
        }

        protected ApplicationErrorException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public virtual ApplicationError GetError() => _error;
    }

    /// <summary>
    /// An error whose message is the resource named by MessageId, filled from the category.
    /// </summary>
    public class GlobalizedErrorException<TCategory> : ApplicationErrorException, IApplicationError<TCategory>
    {
        private readonly string _details;

        public GlobalizedErrorException(Enum messageId, TCategory category, Exception innerException, string details)
            : base(new ApplicationError(messageId.ToString(), category, null).ToString(), innerException)
        {
            MessageId = messageId;
            CategoryData = category;
            _details = details;
        }

        public Enum MessageId { get; }

        public TCategory CategoryData { get; }

        /// <summary>
        /// The details are the given ones, else the inner exception's message.
        /// </summary>
        public override ApplicationError GetError() =>
            new ApplicationError(MessageId.ToString(), CategoryData, _details ?? InnerException?.Message);
    }

    public static class GlobalizedErrorException
    {
        public static GlobalizedErrorException<TCategory> Create<TCategory>(Enum messageId, TCategory category, Exception innerException = null, string details = null)
        {
            return new GlobalizedErrorException<TCategory>(messageId, category, innerException, details);
        }
    }
}
