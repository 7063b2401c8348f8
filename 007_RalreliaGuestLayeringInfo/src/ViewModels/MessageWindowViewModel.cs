/*
 * Backs the error dialog: it turns an exception or ApplicationError into a localized title,
 * message and optional details, and handles the dialog's accept, cancel and copy commands. An
 * exception is first converted to an ApplicationError, so both Initialize overloads end in the
 * same path.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Markup;
using Uni.Core.Base.Extensions;
using Uni.Core.Contract.Results;
using Uni.Core.Handlers.Exceptions;
using Uni.Core.ResourceManagement.Interfaces;
using Ralrelia.Guest.LayeringInfo.Framework.Commanding;
using Ralrelia.Guest.LayeringInfo.Framework.Services;
using Ralrelia.Guest.LayeringInfo.Framework.Views.Interfaces;
using Ralrelia.Guest.LayeringInfo.Properties;
using CoreExtensions = Uni.Core.Base.Extensions.ExceptionExtensions;

namespace Ralrelia.Guest.LayeringInfo.ViewModels
{
  /// <summary>
  /// The Detail category matches the view category LogonService passes when it shows an error.
  /// </summary>
  [Category("Detail")]
  public class MessageWindowViewModel : IRootViewModel<Exception>, IRootViewModel<ApplicationError>
  {
    private readonly IErrorMessageBuilder _messageBuilder;
    private readonly IClipboardService _clipboardService;
    private IRootView _view;

    public MessageWindowViewModel(IErrorMessageBuilder messageBuilder, IClipboardService clipboardService)
    {
      _messageBuilder = messageBuilder;
      _clipboardService = clipboardService;
    }

    public string Message { get; set; }
    public string Title { get; set; }
    public virtual string Details { get; set; }
    [DependsOn("Details")] public bool HasDetails => !string.IsNullOrEmpty(Details);
    public Icon Icon { get; set; }
    public virtual bool IsExpanded { get; set; }

    public void Initialize(Exception model, IRootView view)
    {
      // Other exceptions get the generic error title, their own message, and the inner exception's
      // message as details, which is null when there is no inner exception.
      var appError = (model as ApplicationErrorException)?.GetError() ??
                     new LocalizedError(Resources.ErrorTitle, model.Message, model.InnerException?.Message, new UnexpectedFailureCategory());
      Initialize(appError, view);
    }

    public void Initialize(ApplicationError model, IRootView view)
    {
      _view = view;

      var localizedError = model.ToLocalizedError(_messageBuilder);
      // A localized title of "Logon failed" becomes "ProductName - Logon failed", using the
      // resource's product name.
      Title = Resources.ProductName + " - " + localizedError.Title;
      Message = localizedError.Message;
      Details = localizedError.Details;
      Icon = SystemIcons.Error;
    }

    [Command]
    internal void Accept()
    {
      // The null check lets these commands run harmlessly before Initialize has supplied a view.
      _view?.Close(true);
    }

    [Command]
    internal void Cancel()
    {
      _view?.Close(false);
    }

    [ApplicationCommand("Copy")]
    internal void Copy()
    {
      var text = new StringBuilder();
      // Every separator is as long as the title: a 12-character title gives lines of 12 dashes
      // between the title, message, OK label and, when present, details.
      text.Append('-', Title.Length).AppendLine();
      text.Append(Title).AppendLine();
      text.Append('-', Title.Length).AppendLine();
      text.Append(Message).AppendLine();
      text.Append('-', Title.Length).AppendLine();
      text.Append(Resources.OkLabel).AppendLine();
      text.Append('-', Title.Length).AppendLine();
      if (HasDetails)
      {
        text.Append(Details).AppendLine();
        text.Append('-', Title.Length).AppendLine();
      }

      _clipboardService.SetText(text.ToString());
    }
  }
}
