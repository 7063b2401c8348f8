using Microsoft.Win32;
using Ralrelia.Guest.LayeringService.CmdLine.Targets;
using Xunit;

namespace ULayer.Tests
{
    /// <summary>
    /// The hidden setup verbs, run as upl-support runs them.
    /// </summary>
    [Collection("Registry")]
    public class SetupTests
    {
        [Fact]
        public void RegisterMakesULayerAWinlogonNotificationComponent()
        {
            // The key is cleared so the asserts see only what setup.register wrote. With false, an
            // absent key is not an error.
            Registry.LocalMachine.DeleteSubKeyTree(Setup.WinlogonComponentsKeyName, false);

            Assert.Equal(0, ProgramTests.Run("shazam", "setup.register").ExitCode);

            using (var component = Registry.LocalMachine.OpenSubKey(Setup.WinlogonComponentsKeyName + @"\ULayer"))
            {
                Assert.Equal("ULayer", component.GetValue("ServiceName"));
                Assert.Equal("Logon,Logoff", component.GetValue("Events"));
            }
        }
    }
}
