using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Ralrelia.Guest.Core.Installers;
using Ralrelia.Guest.Core.Marshallers.Interfaces;
using Ralrelia.Guest.Core.Services.Iscsi;
using Ralrelia.Guest.Core.Services.Iscsi.Native;
using Ralrelia.Guest.Core.Services.Iscsi.Native.Structs;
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
            /// <summary>
            /// Fails without touching deviceCount or devices.
            /// </summary>
            public static int GetDevicesForIScsiSession(ref UniqueSessionId sessionId, ref uint deviceCount, DeviceOnSession[] devices) => LoginFailed;
        }

        /// <summary>
        /// unchecked is needed because 0xEFFF0002 is above int.MaxValue. The constant is negative
        /// as an int.
        /// </summary>
        private const int LoginFailed = unchecked((int)0xEFFF0002);

        private class FailedShrink : IVdsAsync
        {
            public void Cancel()
            {
            }

            /// <summary>
            /// QueryStatus throws, so the marshaller must get the failure from Wait alone.
            /// </summary>
            public void Wait(out int hrResult, IntPtr output) => hrResult = (int)VdsErrors.ShrinkUnknownFilesystem;

            public uint QueryStatus(out int hrResult) => throw new NotSupportedException();
        }

        [Fact]
        public void IscsiSessionFailuresAreDescribedByTheInstallersErrorMap()
        {
            var container = new WindsorContainer();
            // Registered before the installers so it is the component Windsor resolves, since
            // Windsor's first registration for a service is its default.
            container.Register(Component.For<IIscsiNativeMethods>().Named("FailingInitiator").StaticallyImplementedBy(typeof(FailingInitiator)));
            container.Install(new GuestCoreInstaller(), new IscsiInstaller());

            var target = container.Resolve<IIscsiTargetFactory>().Create("iqn.2000-01.test:target", default);

            // The failure surfaces from the LunMap getter. Its message is the installer's text,
            // and NativeErrorCode stays the initiator's code.
            var e = Assert.Throws<Win32Exception>(() => target.LunMap);
            Assert.Equal("The logon failed.", e.Message);
            Assert.Equal(LoginFailed, e.NativeErrorCode);
        }

        [Fact]
        public async Task FailedVdsOperationsFaultWithTheVdsDescription()
        {
            var container = new WindsorContainer();
            container.Install(new GuestCoreInstaller(), new VdsInstaller());
            var marshaller = (VdsAsyncMarshallerBase)container.Resolve<ICustomMarshaller<IVdsAsync, Task<ulong>>>();

            var task = marshaller.ToTask(new FailedShrink());

            // The HRESULT is kept as is, and the message comes from the VDS description of the
            // code.
            var e = await Assert.ThrowsAsync<COMException>(() => (Task<ulong>)task);
            Assert.Equal((int)VdsErrors.ShrinkUnknownFilesystem, e.HResult);
            Assert.Equal("The volume cannot be shrunken because the volume does not contain a recognized file system.", e.Message);
        }
    }
}
