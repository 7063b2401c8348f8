/*
 * A CommandBinding that forwards routed command queries and executions to the DataContext of the
 * element that raised them. This happens only when that DataContext implements
 * IRoutedCommandHandler; otherwise the event is left untouched. IsPreviewing switches execution
 * between the preview events and the regular ones.
 */
using System.Windows;
using System.Windows.Input;

namespace Ralrelia.Guest.LayeringInfo.Framework.Commanding
{
  public class ViewModelCommandBinding : CommandBinding
  {
    private bool _isPreviewing;

    public ViewModelCommandBinding()
    {
      // Starting at true makes the next assignment a real change, so the setter runs and attaches
      // HandleExecuted to Executed. The preview removals in that setter are no-ops.
      // HandleCanExecute stays attached to CanExecute in either mode.
      _isPreviewing = true;
      IsPreviewing = false;
      CanExecute += HandleCanExecute;
    }

    public bool IsPreviewing
    {
      get { return _isPreviewing; }
      set
      {
        if (value != _isPreviewing)
        {
          if(_isPreviewing)
          {
            PreviewCanExecute -= HandleCanExecute;
            PreviewExecuted -= HandleExecuted;
          }
          else
          {
            Executed -= HandleExecuted;
          }

          _isPreviewing = value;

          if (_isPreviewing)
          {
            PreviewCanExecute += HandleCanExecute;
            PreviewExecuted += HandleExecuted;
          }
          else
          {
            Executed += HandleExecuted;
          }
        }
      }
    }

    internal virtual void HandleCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      var canExecute = GetTarget(e)?.CanExecute(e.Command, e.Parameter);
      // A null answer leaves the event unhandled, so routing continues to other bindings. Any
      // non-null answer ends routing with that result.
      if (canExecute != null)
      {
        e.Handled = true;
        e.CanExecute = canExecute.Value;
        e.ContinueRouting = false;
      }
    }

    internal virtual void HandleExecuted(object sender, ExecutedRoutedEventArgs e)
    {
      GetTarget(e)?.Execute(e.Command, e.Parameter);
    } 

    private IRoutedCommandHandler GetTarget(RoutedEventArgs e) => (e.Source as FrameworkElement)?.DataContext as IRoutedCommandHandler;
  }
}
