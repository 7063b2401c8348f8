using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Windows;
using CLAP;
using CLAP.Validation;
using log4net;
using Uni.Core.Base.Extensions;
using Uni.Core.Handlers.Exceptions;
using Ralrelia.Guest.LayeringInfo.Services.Interfaces;

namespace Ralrelia.Guest.LayeringInfo
{
  [ExcludeFromCodeCoverage]
  public class App : Application
  {
    private static readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

    private readonly Commands _commands;

    private App()
    {
    }

    public App(Commands commands)
    {
      _commands = commands;
      InitializeComponent();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
      base.OnStartup(e);

      var parser = new Parser<Commands>();

      Exception failed = null;
      parser.Register.ErrorHandler(
        c =>
          {
            failed = c.Exception;
            c.ReThrow = false;
          });

      parser.Run(e.Args, _commands);

      if (failed != null)
      {
        Log.ErrorFormat("Command <{0}> failed:\n {1}", e.Args.ToStringWithSeparator(" "), failed);
      }

      Shutdown(failed?.HResult ?? 0);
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
      var resourceLocater = new Uri("/LayerInfo;component/app.xaml", UriKind.Relative);
#pragma warning disable 612,618
              LoadComponent(this, resourceLocater);
#pragma warning restore 612,618
    }

    [GeneratedCode("PresentationBuildTasks", "7.0.16.0")]
	[DebuggerNonUserCode]
    [STAThread]
    public static void Main()
    {
      var app = new App();
      app.InitializeComponent();
      app.Run();
    }

    private bool _contentLoaded;
  }
}
