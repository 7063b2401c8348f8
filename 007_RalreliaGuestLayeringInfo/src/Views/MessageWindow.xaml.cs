using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Ralrelia.Guest.LayeringInfo.Framework.Views;
using Ralrelia.Guest.LayeringInfo.ViewModels;

namespace Ralrelia.Guest.LayeringInfo.Views
{
  /// <summary>
  /// Interaction logic for MessageWindow.xaml
  /// </summary>
  [ExcludeFromCodeCoverage]
  public class MessageWindow : System.Windows.Window, IWindowedView<MessageWindowViewModel>, IComponentConnector
  {
    internal MessageWindow Window;
    internal System.Windows.Controls.Expander Expander;
    internal System.Windows.Controls.StackPanel ButtonPanel;

    public MessageWindow()
    {
      InitializeComponent();
    }

    public MessageWindowViewModel ViewModel
    {
      get { return DataContext as MessageWindowViewModel; }
      set
      {
        DataContext = value;
      }
    }

    [GeneratedCode("PresentationBuildTasks", "7.0.16.0")]
	[DebuggerNonUserCode]
    public void InitializeComponent()
    {
      if (_contentLoaded)
      {
        return;
      }
      _contentLoaded = true;
      var resourceLocater = new System.Uri("/LayerInfo;component/views/messagewindow.xaml", System.UriKind.Relative);
#pragma warning disable 612,618
              System.Windows.Application.LoadComponent(this, resourceLocater);
#pragma warning restore 612,618
    }

    [GeneratedCode("PresentationBuildTasks", "7.0.16.0")]
	[DebuggerNonUserCode]
    internal System.Delegate _CreateDelegate(System.Type delegateType, string handler)
    {
      return System.Delegate.CreateDelegate(delegateType, this, handler);
    }

    [GeneratedCode("PresentationBuildTasks", "7.0.16.0")]
	[DebuggerNonUserCode]
    [EditorBrowsable(EditorBrowsableState.Never)]
    void IComponentConnector.Connect(int connectionId, object target)
    {
      switch (connectionId)
      {
        case 1:
          Window = ((MessageWindow)(target));
          return;
        case 2:
          Expander = ((System.Windows.Controls.Expander)(target));
          return;
        case 3:
          ButtonPanel = ((System.Windows.Controls.StackPanel)(target));
          return;
      }
      _contentLoaded = true;
    }

    private bool _contentLoaded;
  }
}
