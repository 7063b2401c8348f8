using System.Globalization;
using System.Resources;
using Uni.Core.Contract.Results;
using Uni.Core.ResourceManagement.Interfaces;
using Uni.Core.Resources;

namespace Uni.Core.ResourceManagement
{
    /// <summary>
    /// Takes an error's message from the resources by its id and fills it from the category.
    /// </summary>
    public class ErrorMessageBuilder : IErrorMessageBuilder
    {
        /// <summary>
        /// Shared instance over the built-in error message resources.
        /// </summary>
        internal static readonly ErrorMessageBuilder Default =
            new ErrorMessageBuilder(ErrorMessages.ResourceManager, new ResourceFormatter(new ErrorMessageStringsResourceConverter()));

        private readonly ResourceManager _resourceManager;
        private readonly ResourceFormatter _formatter;

        public ErrorMessageBuilder(ResourceManager resourceManager, ResourceFormatter formatter)
        {
            _resourceManager = resourceManager;
            _formatter = formatter;
        }

        public LocalizedError Build(ApplicationError error)
        {
            // An id with no resource in the current UI culture or its fallbacks is used as the
            // text itself, so an unknown id still shows something.
            var template = _resourceManager.GetString(error.MessageId, CultureInfo.CurrentUICulture) ?? error.MessageId;
            return new LocalizedError(
                _resourceManager.GetString(nameof(ErrorMessages.ErrorTitle), CultureInfo.CurrentUICulture),
                _formatter.Format(template, error.CategoryData),
                error.Details,
                null);
        }
    }
}
