using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceModel;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.Resolvers.SpecializedResolvers;
using Castle.Windsor;
using CLAP;
using Ralrelia.Guest.Core.Remote.Interfaces;
using Ralrelia.Guest.Core.Remote.Interfaces.Commands;
using Ralrelia.Guest.Core.Remote.Interfaces.Queries;
using Ralrelia.Guest.Core.Remote.Interfaces.Results;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Interfaces;
using Ralrelia.Guest.LayeringInfo;
using Ralrelia.Guest.LayeringInfo.Framework.Services;
using Ralrelia.Guest.LayeringInfo.Framework.Views;
using Ralrelia.Guest.LayeringInfo.Framework.Views.Interfaces;
using Ralrelia.Guest.LayeringInfo.Framework.Windsor.TypedFactorySelectors;
using Ralrelia.Guest.LayeringInfo.Services;
using Ralrelia.Guest.LayeringInfo.Services.Interfaces;
using Ralrelia.Guest.LayeringInfo.ViewModels;
using Uni.Core.Adapters.ioc.Castle.Extensions;
using Uni.Core.Contract.Results;
using Uni.Core.Installers;
using Uni.Core.Interfaces;
using Uni.Core.ResourceManagement;
using Uni.Core.ResourceManagement.Interfaces;
using Uni.Core.Resources;
using Uni.Core.Services;
using Uni.Core.Services.Win32Registry;
using Xunit;

namespace LayerInfo.Tests
{
    /// <summary>
    /// The verbs run by the parser as App runs them, on Commands from Program's container. Mono has
    /// no WPF, so App and FrameworkInstaller are left out: their view services stand here as
    /// FrameworkInstaller registers them but for the window, a view that records what it is shown;
    /// the Win32 calls go to a static double behind the same interceptor, and the remote layering
    /// service, a net.pipe client in Program, is a double.
    /// </summary>
    public class CommandsTests : IDisposable
    {
        /// <summary>
        /// One instance is handed out by the factory method, so every resolve of
        /// IRemoteLayeringService gets this double and a test sets its fields before Run.
        /// </summary>
        private readonly RemoteLayering _remote = new RemoteLayering();
        private readonly WindsorContainer _windsor = new WindsorContainer();

        /// <summary>
        /// NativeCalls and ShownViews are static and shared by every test here, so each test clears
        /// them before it builds its own container.
        /// </summary>
        public CommandsTests()
        {
            NativeCalls.Clear();
            // A nonzero shell window means the first GetShellWindow finds the shell; the test that
            // waits for the shell sets it back to zero.
            NativeMethods.ShellWindow = new IntPtr(1);
            ShownViews.Clear();
            _windsor.AddFacility<TypedFactoryFacility>();
            _windsor.Install(new TaskInstaller());
            // Lets components take collections of services, each collection holding every
            // registered component of that service.
            _windsor.Kernel.Resolver.AddSubResolver(new CollectionResolver(_windsor.Kernel, false));
            // RecordingView serves both the message window and the clipboard service and is
            // transient, so each message shown is a new view that records its own view model.
            _windsor.Register(
                Component.For<ResultBaseInterceptor>().LifeStyle.Transient,
                Component.For<IRemoteLayeringServiceFactory>().AsFactory(),
                Component.For<IRemoteLayeringService>().Interceptors<ResultBaseInterceptor>().UsingFactoryMethod(() => _remote),

                Component.For<NativeMethodInterceptor>().ImplementedBy<NativeMethodInterceptor>(),
                Component.For<ILayerInfoNativeMethods>().Interceptors<NativeMethodInterceptor>().StaticallyImplementedBy(typeof(NativeMethods)),
                Component.For<IViewManager>().ImplementedBy<ViewManager>(),
                Component.For<IViewFactory>().AsFactory(new SelectorByTypeAndCategory(typeof(IRootView<>))),
                Component.For<IRootViewModelFactory>().AsFactory(new SelectorByCategory()),
                Classes.From(typeof(MessageWindowViewModel)).BasedOn<IViewModel>().LifestyleTransient().WithServiceSelf().WithServiceAllInterfaces(),
                Component.For<IRootView<MessageWindowViewModel>, IClipboardService>().ImplementedBy<RecordingView>().LifestyleTransient(),

                Component.For<Commands>(),
                Component.For<IShellRunService>().ImplementedBy<ShellRunService>(),
                Component.For<ILogonService>().ImplementedBy<LogonService>(),
                Component.For<IDeliveryService>().ImplementedBy<DeliveryService>(),
                Component.For<IMarshal>().StaticallyImplementedBy(typeof(Marshal)),
                Component.For<IRefreshShellService>().ImplementedBy<RefreshShellService>(),
                Component.For<ResourceConverter>().ImplementedBy<ErrorMessageStringsResourceConverter>(),
                Component.For<ResourceFormatter>().ImplementedBy<ResourceFormatter>(),
                Component.For<ICoreHelperService>().ImplementedBy<CoreHelperService>(),
                Component.For<IExecutionService>().ImplementedBy<ExecutionService>(),
                Component.For<IErrorMessageBuilder>().ImplementedBy<ErrorMessageBuilder>()
                    .DependsOn(Dependency.OnValue<System.Resources.ResourceManager>(ErrorMessageStrings.ResourceManager)),
                Component.For<IRegistryRoot>().ImplementedBy<RegistryRoot>(),
                Component.For<IFileService>().ImplementedBy(typeof(FileService)),
                Component.For<ILayerSettingsService>().ImplementedBy<LayerSettingsService>(),
                Component.For<IUserFontService>().ImplementedBy<UserFontService>());
        }

        /// <summary>
        /// Disposing the container releases what each test resolved, so one test's singletons never
        /// reach the next.
        /// </summary>
        public void Dispose() => _windsor.Dispose();

        /// <summary>
        /// Commands is resolved on each call. With no arguments the parser runs the default verb;
        /// the CompleteLogon tests call it that way, and one names completelogon explicitly.
        /// </summary>
        private void Run(params string[] args) => new Parser<Commands>().Run(args, _windsor.Resolve<Commands>());

        [Fact]
        public void CompleteLogonRefreshesShellAndEnvironmentThenInstallsTheExtraFonts()
        {
            // The settings service is a singleton under Windsor's default lifestyle, so Commands
            // sees this count through the same instance.
            _windsor.Resolve<ILayerSettingsService>().ExtraUserFontsFound = 2;
            _remote.Fonts = new ExtraFontsResult { ExtraFontsToInstall = new[] { "a.ttf", "b.ttf" } };

            Run();

            // The shell is looked up first, then the shell and environment are refreshed, then one
            // AddFontResource per file in order. The last broadcast carries no string, so nothing
            // follows its number but a space.
            Assert.Equal(new[] { "GetShellWindow" }.Concat(ShellAndEnvironmentRefresh)
                .Concat(new[] { "AddFontResource a.ttf", "AddFontResource b.ttf", "SendMessageTimeout 29 " }), NativeCalls);
            // A logon with no error shows no window.
            Assert.Empty(ShownViews);
        }

        [Fact]
        public void CompleteLogonShowsTheLogonErrorThenStillRefreshes()
        {
            // The shown message comes from the error id, and the text given here comes back only
            // as the details.
            _remote.LogonStatus = () => new LogonStatusResult { Error = new ApplicationError(nameof(ErrorMessageId.UplLoadFailed), null, "No layer disk.") };

            Run();

            var shown = Assert.Single(ShownViews);
            Assert.Equal("Ralrelia - Error", shown.Title);
            Assert.Equal("The user personalization layer could not be loaded.", shown.Message);
            Assert.Equal("No layer disk.", shown.Details);
            // After the error the refresh still runs, but no font is added.
            Assert.Equal(new[] { "GetShellWindow" }.Concat(ShellAndEnvironmentRefresh), NativeCalls);
        }

        [Fact]
        public void CompleteLogonStillRefreshesWhenTheShellNeverComes()
        {
            // 0.3 seconds keeps the wait for a shell that never appears short.
            using (var software = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Ralrelia\ULayer"))
            {
                software.SetValue("WaitForShellTimeout", "00:00:00.3");
            }
            // A zero handle means the shell is never found, so GetShellWindow is polled until the
            // timeout.
            NativeMethods.ShellWindow = IntPtr.Zero;

            Run();

            // More than one lookup shows the shell was polled rather than looked up once.
            Assert.True(NativeCalls.TakeWhile(c => c == "GetShellWindow").Count() > 1);
            // Once polling gives up, the full refresh still runs in the usual order.
            Assert.Equal(ShellAndEnvironmentRefresh, NativeCalls.SkipWhile(c => c == "GetShellWindow"));
        }

        [Fact]
        public void CompleteLogonRetriesTimeoutsAndShowsOtherFailuresAsLogonStatusFailures()
        {
            var attempts = 0;
            // The first call times out and the second fails on the pipe, and each call is counted.
            _remote.LogonStatus = () => throw (++attempts == 1 ? new TimeoutException() : new CommunicationException("The pipe is closed."));

            Run("completelogon");

            // Two calls means the timeout was retried once and the communication failure was not.
            Assert.Equal(2, attempts);
            var shown = Assert.Single(ShownViews);
            Assert.Equal("The logon status could not be read from the layering service.", shown.Message);
            // The exception's message becomes the details of the logon status failure.
            Assert.Equal("The pipe is closed.", shown.Details);
        }

        [Fact]
        public void DeliverWithShellRestartNeededRefreshesAndRunsTheCommandWhenNoRebootIsNeeded()
        {
            // A fresh temp file name that the delivered command writes, proving it ran.
            var done = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            _remote.Disposition = CompositeLayerDisposition.Composited | CompositeLayerDisposition.ShellRestartNeeded;

            // Named arguments take the -name=value form; the quoted -c string reaches /bin/sh as
            // one argument.
            Run("deliver", "-id=42", "-rev=3", "-cmd=/bin/sh", $"-args=-c \"echo delivered > {done}\"");

            Assert.Equal(42, _remote.Composited.Id);
            Assert.Equal(3, _remote.Composited.Revision);
            // Deliver refreshes without looking up the shell window first.
            Assert.Equal(ShellAndEnvironmentRefresh, NativeCalls);
            // The command finishes on its own, so the test waits up to 100 × 100 ms = 10 s for the
            // file.
            for (var wait = 0; wait < 100 && !File.Exists(done); wait++)
            {
                System.Threading.Thread.Sleep(100);
            }
            Assert.True(File.Exists(done));
            File.Delete(done);
        }

        /// <summary>
        /// Every refresh records these calls in this order; the last is the only broadcast that
        /// carries a string.
        /// </summary>
        private static readonly string[] ShellAndEnvironmentRefresh =
        {
            "SHChangeNotify AssocChanged", "SHGetDesktopFolder", "SHGetIDListFromObject", "SHChangeNotify UpdateDirectory", "ILFree",
            "SendMessageTimeout 26 Environment",
        };

        /// <summary>
        /// The calls are recorded in order here; the list is static because NativeMethods is a
        /// static class.
        /// </summary>
        private static readonly List<string> NativeCalls = new List<string>();

        /// <summary>
        /// Each view is created by the container, so what they are shown is collected in one static
        /// list.
        /// </summary>
        private static readonly List<MessageWindowViewModel> ShownViews = new List<MessageWindowViewModel>();

        public class RemoteLayering : IRemoteLayeringService
        {
            /// <summary>
            /// LogonStatus is a function so a test can throw from it or count how often it is
            /// called.
            /// </summary>
            public Func<LogonStatusResult> LogonStatus = () => new LogonStatusResult();
            public ExtraFontsResult Fonts = new ExtraFontsResult();
            public CompositeLayerDisposition Disposition;
            public CompositeLayerCommand Composited;

            public CompositeLayerResult CompositeLayer(CompositeLayerCommand command)
            {
                // Keeps the last command so a test can check the id and revision it was given.
                Composited = command;
                return new CompositeLayerResult { Disposition = Disposition };
            }

            public FireEventResult FireEvent(FireEventCommand command) => throw new NotSupportedException();

            public LogonStatusResult QueryLogonStatus(LogonStatusQuery query) => LogonStatus();

            public ExtraFontsResult QueryExtraUserFonts(ExtraFontsQuery query) => Fonts;
        }

        /// <summary>
        /// The window in the view manager's place: it keeps the view model it is shown with.
        /// </summary>
        public class RecordingView : IRootView<MessageWindowViewModel>, IClipboardService
        {
            public MessageWindowViewModel ViewModel { get; set; }

            public bool? ShowModal(IRootView owner)
            {
                // The modal result is always true, so the verb goes on as if the window were
                // closed normally.
                ShownViews.Add(ViewModel);
                return true;
            }

            /// <summary>
            /// These throw so that any use other than a modal window fails the test.
            /// </summary>
            public System.Threading.Tasks.Task Show(IRootView owner) => throw new NotSupportedException();

            public void Close(bool? result) => throw new NotSupportedException();

            public void SetText(string text) => throw new NotSupportedException();
        }

        /// <summary>
        /// The Win32 calls of LayerInfoNativeMethods, each recorded; each call succeeds.
        /// </summary>
        public static class NativeMethods
        {
            public static IntPtr ShellWindow;

            public static int GetDialogBaseUnits() => 0x00100008;

            public static void SHChangeNotify(ShChangeNotifyEvents eventId, ShChangeNotifyFlags flags, IntPtr item1, IntPtr item2) => NativeCalls.Add("SHChangeNotify " + eventId);

            public static int SHGetDesktopFolder(out object shellFolder)
            {
                NativeCalls.Add("SHGetDesktopFolder");
                shellFolder = new object();
                return 0;
            }

            public static int SHGetIDListFromObject(object shellFolder, out IntPtr idList)
            {
                NativeCalls.Add("SHGetIDListFromObject");
                // A nonzero list, so the caller goes on to notify and free it as after a real
                // lookup.
                idList = new IntPtr(1);
                return 0;
            }

            public static void ILFree(IntPtr idList) => NativeCalls.Add("ILFree");

            public static IntPtr SendMessageTimeout(IntPtr windowHandle, uint msg, IntPtr wParam, IntPtr lParam, SendMessageTimeoutFlags flags, uint timeout, out IntPtr result)
            {
                // A zero lParam reads as null and is recorded as nothing after the message number.
                NativeCalls.Add($"SendMessageTimeout {msg} {Marshal.PtrToStringUni(lParam)}");
                result = IntPtr.Zero;
                // A nonzero return reports that the message was sent.
                return new IntPtr(1);
            }

            public static IntPtr GetShellWindow()
            {
                NativeCalls.Add("GetShellWindow");
                return ShellWindow;
            }

            public static int AddFontResource(string lpFileName)
            {
                NativeCalls.Add("AddFontResource " + lpFileName);
                // Reports one font added for each file.
                return 1;
            }
        }
    }
}
