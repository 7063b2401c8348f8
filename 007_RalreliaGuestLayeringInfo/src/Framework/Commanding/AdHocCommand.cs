/*
 * Wraps delegates as a WPF ICommand. Execute and CanExecute call the stored delegates. The command
 * re-raises CommandManager.RequerySuggested as its own CanExecuteChanged, so bound controls
 * requery their enabled state.
 */
using System;
using System.Windows.Input;

namespace Ralrelia.Guest.LayeringInfo.Framework.Commanding
{
  public class AdHocCommand : ICommand
  {
    private readonly Action<object> _execute;
    private readonly Func<object, bool> _canExecute;
    /// <summary>
    /// This handler is kept in a field because RequerySuggested holds its handlers weakly. Without
    /// this reference the lambda could be collected, and CanExecuteChanged would stop firing.
    /// </summary>
    private readonly EventHandler _requeryEventHandler;

    public AdHocCommand(Action<object> execute, Func<object, bool> canExecute = null)
    {
      _execute = execute;
      // A null predicate makes the command always executable.
      _canExecute = canExecute ?? (p => true);

      _requeryEventHandler = (sender, args) => CanExecuteChanged?.Invoke(this, args);
      CommandManager.RequerySuggested += _requeryEventHandler;
    }

    public AdHocCommand(Action execute, Func<bool> canExecute = null)
      : this(p => execute(), canExecute == null ? null : (Func<object, bool>) (p => canExecute()))
    {
    }

    public bool CanExecute(object parameter)
    {
      return _canExecute(parameter);
    }

    public void Execute(object parameter)
    {
      _execute(parameter);
    }

    public event EventHandler CanExecuteChanged;
  }
}
