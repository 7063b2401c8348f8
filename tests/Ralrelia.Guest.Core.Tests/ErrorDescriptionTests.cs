using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Castle.MicroKernel;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Ralrelia.Guest.Core.Installers;
using Ralrelia.Guest.Core.Marshallers.Interfaces;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Iscsi;
using Ralrelia.Guest.Core.Services.Iscsi.Native;
using Ralrelia.Guest.Core.Services.Iscsi.Native.Structs;
using Ralrelia.Guest.Core.Services.Nt;
using Ralrelia.Guest.Core.Services.Nt.Internal;
using Ralrelia.Guest.Core.Services.Vds;
using Ralrelia.Guest.Core.Services.Vds.Interfaces;
using Ralrelia.Guest.Core.Services.Vds.Marshallers;
using Uni.Core.Adapters.ioc.Castle.Extensions;
using Xunit;
using Component = Castle.MicroKernel.Registration.Component;

namespace Ralrelia.Guest.Core.Tests
{
    public class ErrorDescriptionTests
    {
        /// <summary>
        /// The initiator's answer: ISCSI_ERR_LOGIN_FAILED.
        /// </summary>
        private static class FailingInitiator
        {
            public static int GetDevicesForIScsiSession(ref UniqueSessionId sessionId, ref uint deviceCount, DeviceOnSession[] devices) => LoginFailed;
        }

        private const int LoginFailed = unchecked((int)0xEFFF0002);

        public interface INativeCalls
        {
            void Login(string target);

            [AllowedError(NtStatus.ObjectNameNotFound)]
            void Open(int status);

            void Close(bool succeed);

            int Query();
        }

        public static class NativeCalls
        {
            public static int Login(string target) => LoginFailed;
            public static int Open(int status) => status;
            public static bool Close(bool succeed) => succeed;
            public static int Query() => 122;
        }

        private class FailedShrink : IVdsAsync
        {
            public void Cancel()
            {
            }

            public void Wait(out int hrResult, IntPtr output) => hrResult = (int)VdsErrors.ShrinkUnknownFilesystem;

            public uint QueryStatus(out int hrResult) => throw new NotSupportedException();
        }

        [Fact]
        public void IscsiSessionFailuresAreDescribedByTheInstallersErrorMap()
        {
            var container = new WindsorContainer();
            container.Register(Component.For<IIscsiNativeMethods>().Named("FailingInitiator").StaticallyImplementedBy(typeof(FailingInitiator)));
            container.Install(new GuestCoreInstaller(), new IscsiInstaller());

            var target = container.Resolve<IIscsiTargetFactory>().Create("iqn.2000-01.test:target", default);

            var e = Assert.Throws<Win32Exception>(() => target.LunMap);
            Assert.Equal("The logon failed.", e.Message);
            Assert.Equal(LoginFailed, e.NativeErrorCode);
        }

        [Fact]
        public void FailedNativeCallsThrowUnlessAllowedOrReturnedToTheCaller()
        {
            var container = new WindsorContainer();
            container.Install(new GuestCoreInstaller());
            var map = new Dictionary<int, string> {{LoginFailed, "The logon failed."}};
            container.Register(Component.For<INativeCalls>().Interceptors<NativeMethodInterceptor>().StaticallyImplementedBy(typeof(NativeCalls))
                .DynamicParameters((k, p) => p.Add(Arguments.FromProperties(new {ErrorMessageMap = map}))));
            var calls = container.Resolve<INativeCalls>();

            Assert.Equal("The logon failed.", Assert.Throws<Win32Exception>(() => calls.Login("target")).Message);
            calls.Open(NtStatus.ObjectNameNotFound);
            Assert.Equal(NtStatus.ObjectPathNotFound, Assert.Throws<Win32Exception>(() => calls.Open(NtStatus.ObjectPathNotFound)).NativeErrorCode);
            calls.Close(true);
            Assert.Throws<Win32Exception>(() => calls.Close(false));
            Assert.Equal(122, calls.Query());
        }

        [Fact]
        public async Task FailedVdsOperationsFaultWithTheVdsDescription()
        {
            var container = new WindsorContainer();
            container.Install(new GuestCoreInstaller(), new VdsInstaller());
            var marshaller = (VdsAsyncMarshallerBase)container.Resolve<ICustomMarshaller<IVdsAsync, Task<ulong>>>();

            var task = marshaller.ToTask(new FailedShrink());

            var e = await Assert.ThrowsAsync<COMException>(() => (Task<ulong>)task);
            Assert.Equal((int)VdsErrors.ShrinkUnknownFilesystem, e.HResult);
            Assert.Equal("The volume cannot be shrunken because the volume does not contain a recognized file system.", e.Message);
        }
    }
}
