/*
 * Turns an exception or an application error into the message, caption, buttons and icon of an
 * error message box. The Exception overload maps its input to an ApplicationError and delegates to
 * the ApplicationError overload. That overload localizes the error through the injected builder
 * and fills the properties that MessageBoxView reads when it shows the box.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Uni.Core.Base.Extensions;
using Uni.Core.Contract.Results;
using Uni.Core.Handlers.Exceptions;
using Uni.Core.ResourceManagement.Interfaces;
using Uni.Core.Resources;
using Ralrelia.Guest.LayeringInfo.Framework.Views.Interfaces;
using Ralrelia.Guest.LayeringInfo.Properties;

namespace Ralrelia.Guest.LayeringInfo.Framework.ViewModels
{
    [Category(@"Summary")]
    public class MessageBoxViewModel : IRootViewModel<Exception>, IViewModel, IRootViewModel<ApplicationError>
    {
        private readonly IErrorMessageBuilder _messageBuilder;

        public MessageBoxViewModel(IErrorMessageBuilder messageBuilder)
        {
            _messageBuilder = messageBuilder;
        }

        public string Message { get; set; }
        public string Caption { get; set; }
        public MessageBoxButton Buttons { get; set; }
        public MessageBoxImage Icon { get; set; }
        public MessageBoxResult DefaultResult { get; set; }

        public void Initialize(Exception model, IRootView view)
        {
            // An ApplicationErrorException supplies its own error. Any other exception becomes a
            // LocalizedError with the generic error title, the exception's message, the inner
            // exception's message (null if there is none) and an unexpected-failure category.
            var error = (model as ApplicationErrorException)?.GetError() ?? new LocalizedError(Resources.ErrorTitle, model.Message, model.InnerException?.Message, new UnexpectedFailureCategory());

            Initialize(error, view);
        }

        public void Initialize(ApplicationError model, IRootView view)
        {
            // Localization happens here, so both entry points end with the same error shape.
            var error = model.ToLocalizedError(_messageBuilder);

            Message = error.Message;
            // The caption joins the product name and the error title with " - ". For example,
            // product P and title T give "P - T".
            Caption = $@"{Resources.ProductName} - {error.Title}";
            // Error boxes are fixed to a single OK button, the stop (Hand) icon and OK as the
            // default answer.
            Buttons = MessageBoxButton.OK;
            Icon = MessageBoxImage.Hand;
            DefaultResult = MessageBoxResult.OK;
        }
    }
}
