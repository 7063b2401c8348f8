/*
 * Handles routed commands; a null result from CanExecute means this handler does not decide.
 */
using System.Windows.Input;

namespace Ralrelia.Guest.LayeringInfo.Framework.Commanding
{
  public interface IRoutedCommandHandler
  {
    bool? CanExecute(ICommand command, object parameter);
    void Execute(ICommand command, object parameter);
  }
}
