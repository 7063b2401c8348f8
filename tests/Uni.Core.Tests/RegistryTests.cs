using System;
using System.Linq;
using Microsoft.Win32;
using Ralrelia.Guest.Core.RegistryDefinitions;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.LayeringService.Services;
using Ralrelia.Guest.LayeringService.Services.Assignments.Layers;
using Uni.Core.Contract.GuestServices;
using Uni.Core.Interfaces;
using Uni.Core.Services.Win32Registry;
using Xunit;

namespace Uni.Core.Tests
{
    public class RegistryTests
    {
        [Fact]
        public void RegistryDefinitionsAreReadAndWrittenThroughTypedViews()
        {
            // Each run gets a unique key under a test root, and the finally block deletes the
            // whole root.
            var path = @"SOFTWARE\Uni.Core.Tests\" + Guid.NewGuid().ToString("N");
            var machine = new RegistryRoot().LocalMachine;
            try
            {
                using (var settings = machine.CreateSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree).As<ISoftwareLayerSettings>(true))
                {
                    var key = (IRegKey)settings;
                    // With no values written, the typed view yields its defaults: 150, five
                    // minutes, Boot.
                    Assert.Equal(150, settings.LogonCaptureLogonSeconds);
                    Assert.Equal(TimeSpan.FromMinutes(5), settings.WaitForShellTimeout);
                    Assert.Equal(CompositingPhase.Boot, settings.DefaultCompositingPhase);

                    settings.AsSelfAppAttach = true;
                    settings.MaxCompositingPhase = CompositingPhase.View;
                    // A bool is stored as 1, and an enum is stored as its int value.
                    Assert.Equal(1, key.GetValue("AsSelfAppAttach"));
                    Assert.Equal((int)CompositingPhase.View, key.GetValue("MaxCompositingPhase"));

                    // String values are still read: "No" gives false, "userlogon" gives UserLogon,
                    // and "ten" reads as 10 for this timeout.
                    key.SetValue("BasicAADScrubEnabled", "No");
                    key.SetValue("DefaultCompositingPhase", "userlogon");
                    key.SetValue("UserLayerCreationTimeoutSec", "ten");
                    Assert.False(settings.BasicAADScrubEnabled);
                    Assert.Equal(CompositingPhase.UserLogon, settings.DefaultCompositingPhase);
                    Assert.Equal(10, settings.UserLayerCreationTimeoutSec);
                    key.SetValue("UplCustomizedUserLayerSizeInGb", "ten");
                    // The same unparsable string throws when read through the policies view.
                    Assert.ThrowsAny<Exception>(() => key.As<IObrotroStudioPoliciesSettings>(false).UplCustomizedUserLayerSizeInGb);

                    // The layer a volatile config key keeps, as LayerConfigService stores it.
                    var config = key.As<LayerConfigService.ILayerConfigKey>(false);
                    config.Layer = new ElasticLayer { FileName = "Office.vhdx" };
                    // The layer is stored as a JSON string in a single value.
                    Assert.Contains("\"FileName\":\"Office.vhdx\"", (string)key.GetValue("Layer"));
                    Assert.Equal("Office.vhdx", config.Layer.FileName);
                }

                using (var unikc = machine.CreateSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree).As<IUnikcdrvKey>())
                {
                    unikc.Volumes[1].Name = "Office";
                    // 0x100000000 is 2^32, one past the 32-bit range, so the round trip shows the
                    // value keeps all 64 bits.
                    unikc.Volumes[1].RtPackage = 0x100000000L;
                    unikc.MachineConfig.State = 3;
                    Assert.Equal(new[] { 1 }, unikc.Volumes.Keys);
                    Assert.Equal(0x100000000L, unikc.Volumes[1].RtPackage);
                }
                // Reopening read-only shows the writes outlived the previous view's dispose. An
                // unwritten list reads as null.
                using (var unikc = machine.OpenSubKey(path, RegistryKeyPermissionCheck.ReadSubTree).As<IUnikcdrvKey>())
                {
                    Assert.Equal("Office", unikc.Volumes.Single().Value.Name);
                    Assert.Equal(3, unikc.MachineConfig.State);
                    Assert.Null(unikc.RestrictedUserList);
                }
                using (var unikc = machine.OpenSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree).As<IUnikcdrvKey>())
                {
                    Assert.True(unikc.Volumes.Remove(1));
                    Assert.False(unikc.Volumes.ContainsKey(1));
                }
                // A missing key opens as null, and the view over it is null too.
                Assert.Null(machine.OpenSubKey(path + @"\missing", RegistryKeyPermissionCheck.ReadSubTree).As<IUnikcdrvKey>());
            }
            finally
            {
                machine.DeleteSubKeyTree(@"SOFTWARE\Uni.Core.Tests", false);
            }
        }
    }
}
