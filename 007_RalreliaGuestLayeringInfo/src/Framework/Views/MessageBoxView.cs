/*
 * Shows the message held by its view model as a standard modal message box, through the injected
 * service. It then maps the button pressed to the nullable bool that root views return. ViewModel
 * must be set before ShowModal is called. The modeless Show and Close both throw
 * NotSupportedException, so this view can only be used through ShowModal.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

using Uni.Core.Base;
using Uni.Core.Base.Extensions;

using Ralrelia.Guest.LayeringInfo.Framework.Services;
using Ralrelia.Guest.LayeringInfo.Framework.ViewModels;
using Ralrelia.Guest.LayeringInfo.Framework.Views.Interfaces;

namespace Ralrelia.Guest.LayeringInfo.Framework.Views
{
    public class MessageBoxView : IRootView<MessageBoxViewModel>, IRootView
    {
        private readonly IMessageBoxService _messageBoxService;

        public MessageBoxView(IMessageBoxService messageBoxService)
        {
            _messageBoxService = messageBoxService;
        }

        public MessageBoxViewModel ViewModel { get; set; }

        /// <summary>
        /// The keys cover all five MessageBoxResult values, so the lookup in ShowModal cannot miss.
        /// OK and Yes map to true, No to false, and Cancel and None to null.
        /// </summary>
        private static readonly Dictionary<MessageBoxResult, bool?> ResultMap = new Dictionary<MessageBoxResult, bool?>
        {
            { MessageBoxResult.Cancel, null },
            { MessageBoxResult.No, false },
            { MessageBoxResult.None, null },
            { MessageBoxResult.OK, true },
            { MessageBoxResult.Yes, true }
        };

        public bool? ShowModal(IRootView owner)
        {
            // When the owner root view is a Window, the box is shown owned by that window.
            // Otherwise it is shown without an owner.
            var window = owner?.AsInterface<Window>();

            var result = window != null
                ? _messageBoxService.Show(window, ViewModel.Message, ViewModel.Caption, ViewModel.Buttons, ViewModel.Icon, ViewModel.DefaultResult)
                : _messageBoxService.Show(ViewModel.Message, ViewModel.Caption, ViewModel.Buttons, ViewModel.Icon, ViewModel.DefaultResult);

            // Example: pressing No returns false, and closing a Yes/No/Cancel box with Cancel
            // returns null.
            return ResultMap[result];
        }

        public Task Show(IRootView owner)
        {
            throw new NotSupportedException();
        }

        public void Close(bool? result)
        {
            throw new NotSupportedException();
        }
    }
}
