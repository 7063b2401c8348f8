using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Uni.Core.ResourceManagement;
using Uni.Core.ResourceManagement.Interfaces;

namespace Uni.Core.Contract.Results
{
    /// <summary>
    /// An error as it is handed on and shown: the id of its message, its category's name and data,
    /// and details. Formats: "M" the message, "T" the title, "D" the details.
    /// </summary>
    [DataContract]
    [KnownType(typeof(LocalizedError))]
    public class ApplicationError : IFormattable
    {
        /// <summary>
        /// A null category leaves Category and CategoryData null.
        /// </summary>
        public ApplicationError(string messageId, object category, string details)
        {
            MessageId = messageId;
            Category = category?.GetType().Name;
            // Indexers are skipped because GetValue without index arguments would throw. Values
            // are kept as strings by property name.
            CategoryData = category?.GetType().GetProperties()
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .ToDictionary(p => p.Name, p => p.GetValue(category)?.ToString());
            Details = details;
        }

        /// <summary>
        /// The private setters let serialization fill these without the constructor.
        /// </summary>
        [DataMember]
        public string MessageId { get; private set; }

        [DataMember]
        public string Category { get; private set; }

        [DataMember]
        public Dictionary<string, string> CategoryData { get; private set; }

        [DataMember]
        public string Details { get; private set; }

        public virtual LocalizedError ToLocalizedError(IErrorMessageBuilder builder) => builder.Build(this);

        public override string ToString() => ToString("M", null);

        /// <summary>
        /// Any format other than "T" or "D", null included, gives the message. The provider is
        /// ignored and the text is built anew on each call.
        /// </summary>
        public string ToString(string format, IFormatProvider formatProvider)
        {
            var error = ToLocalizedError(ErrorMessageBuilder.Default);
            switch (format)
            {
                case "T":
                    return error.Title;
                case "D":
                    return error.Details;
                default:
                    return error.Message;
            }
        }
    }

    /// <summary>
    /// An error whose texts are already written out.
    /// </summary>
    [DataContract]
    public class LocalizedError : ApplicationError
    {
        /// <summary>
        /// MessageId is null because the texts are given directly.
        /// </summary>
        public LocalizedError(string title, string message, string details, ErrorCategory category)
            : base(null, category, details)
        {
            Title = title;
            Message = message;
        }

        [DataMember]
        public string Title { get; private set; }

        [DataMember]
        public string Message { get; private set; }

        /// <summary>
        /// Returns itself, so the builder is never used.
        /// </summary>
        public override LocalizedError ToLocalizedError(IErrorMessageBuilder builder) => this;
    }
}
