using System.Collections.Generic;
using Microsoft.Win32;
using Obrotro.GroupPolicy.Accessors;
using Obrotro.GroupPolicy.GpfxObjects;
using Obrotro.ICA;
using Xunit;

namespace Obrotro.Ica.Tests
{
    /// <summary>
    /// Runs on Mono's registry in the folder MONO_REGISTRY_PATH names; each test starts with no
    /// Obrotro keys.
    /// </summary>
    public class SessionParametersTests
    {
        public SessionParametersTests()
        {
            foreach (string key in new[] { @"SOFTWARE\Policies\Obrotro", @"SOFTWARE\Obrotro" })
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
        }

        [Fact]
        public void IcaPolicyIsReadInItsTypeAndFallsBackToItsDefault()
        {
            var policy = new IcaMiscellaneaAccessors(LockSetting.CachedPolicy, CacheSetting.BypassCache);
            Assert.Equal(SecureHDXEnum.SECURE_HDX_DISABLED, policy.SecureHDX);
            Assert.Equal(1494, policy.IcaListenerPortNumber);
            Assert.True(policy.AllowAutoClientReconnect);

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Obrotro\ICAPolicies"))
            {
                key.SetValue("SecureHDX", 2);
                key.SetValue("IcaListenerPortNumber", 1600);
                key.SetValue("AllowAutoClientReconnect", 0);
            }
            Assert.Equal(SecureHDXEnum.SECURE_HDX_REQUIRED, policy.SecureHDX);
            Assert.Equal(1600, policy.IcaListenerPortNumber);
            Assert.False(policy.AllowAutoClientReconnect);
        }

        [Fact]
        public void ConnectionParametersWrittenForASessionAreReadForThatSessionOnly()
        {
            // As IcaSession does: the connection's values go through PicaSessionParametersAccessors
            // and are then written for the session.
            var connection = new PicaSessionParametersAccessors(LockSetting.Forced, CacheSetting.Bypass);
            PolicyWriter.SetSetting(connection, "ConnectionId", 42);
            PolicyWriter.SetSetting(connection, "InitialProgram", "#Notepad");
            PolicyWriter.SetSetting(typeof(SessionParametersAccessors), 5, "ConnectionId", connection.ConnectionId);
            PolicyWriter.SetSetting(typeof(SessionParametersAccessors), 5, "InitialProgram", connection.InitialProgram);
            PolicyWriter.SetSetting(typeof(SessionParametersAccessors), 5, "AppNames", new List<string> { "notepad.exe" });
            PolicyWriter.SetSetting(typeof(SessionParametersAccessors), 5, "SessionState", Session_State.eSessionState_Connected);

            using (var session = new SessionParametersAccessors(5))
            {
                Assert.Equal("#Notepad", session.InitialProgram);
                Assert.Equal(new[] { "notepad.exe" }, session.AppNames);
                Assert.Equal(Session_State.Connected, session.SessionState);
            }
            Assert.Equal("", new SessionParametersAccessors(6).InitialProgram);
            Assert.Empty(new SessionParametersAccessors(6).AppNames);

            // WinBaseFsm.DeleteConnectionId finds the session's CtxConnections entry by this value.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\ICA\Session\5\Connection"))
                Assert.Equal(42, key.GetValue("ConnectionId"));
        }
    }
}
