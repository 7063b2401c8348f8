/*
 * Contract for showing a message box, with or without an owner window. It takes the result to use
 * as the default and returns the user's choice.
 */
using System.Windows;

namespace Ralrelia.Guest.LayeringInfo.Framework.Services
{
  public interface IMessageBoxService
  {
    MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult);
    MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult);
  }
}
