using System;
using Obrotro.Portica;
using Obrotro.Portica.Base;
using Obrotro.Portica.Interop;
using Xunit;

namespace PicaSvc2.Tests
{
    public class Win7MainFsmTests
    {
        // As SessionManager sets up the FSM of a session that exists when the service starts.
        static Win7MainFsm Existing(int sessionId, string winStationName, WTS_CONNECTSTATE_CLASS state)
        {
            // Only a station named exactly "Console" counts as the console.
            var fsm = new Win7MainFsm(sessionId, winStationName == "Console");
            fsm.InitializeStates();
            fsm.SetInitialStateExistingSession(new WTS_SESSION_INFO { SessionId = (uint)sessionId, WinStationName = winStationName, State = state });
            return fsm;
        }

        [Fact]
        public void RemoteSessionIsTakenThroughLogonAndLock()
        {
            var fsm = Existing(4, "RDP-Tcp#0", WTS_CONNECTSTATE_CLASS.WTSDisconnected);
            Assert.Equal("RemoteSessionLoggedOut", fsm.CurrentStateName);

            // Unlock while logged out is ignored.
            fsm.ProcessEvent(new FsmEvent(EventIds.Unlock));
            Assert.Equal("RemoteSessionLoggedOut", fsm.CurrentStateName);
            fsm.ProcessEvent(new FsmEventLogon("alice", "corp"));
            Assert.Equal("RemoteSessionLoggedOn", fsm.CurrentStateName);
            fsm.ProcessEvent(new FsmEvent(EventIds.Lock));
            Assert.Equal("RemoteSessionLocked", fsm.CurrentStateName);
        }

        /// <summary>
        /// An active ICA-CGP station is not treated as the console, yet it starts in
        /// ConsoleLoggedOut rather than in a remote state.
        /// </summary>
        [Theory]
        [InlineData("Console", (int)WTS_CONNECTSTATE_CLASS.WTSActive, "ConsoleLoggedOn")]
        [InlineData("Console", (int)WTS_CONNECTSTATE_CLASS.WTSConnected, "ConsoleLoggedOut")]
        [InlineData("RDP-Tcp#1", (int)WTS_CONNECTSTATE_CLASS.WTSActive, "RemoteSessionLoggedOn")]
        [InlineData("ICA-CGP#2", (int)WTS_CONNECTSTATE_CLASS.WTSActive, "ConsoleLoggedOut")]
        public void ExistingSessionStartsInTheStateItsStationAndStateGive(string winStationName, int state, string expected)
        {
            Assert.Equal(expected, Existing(5, winStationName, (WTS_CONNECTSTATE_CLASS)state).CurrentStateName);
        }

        /// <summary>
        /// Exposes the protected group check.
        /// </summary>
        class DirectAccessCheck : Win7MainFsm
        {
            public DirectAccessCheck() : base(6, false) { }
            public bool IsDirectAccessUser(IntPtr token) => IsUserPartOfDirectAccessUsersGroup(token);
        }

        [Fact]
        public void NoUserIsADirectAccessUserWhileNoGroupIsConfigured()
        {
            // No DirectAccess users group is configured, so any token gives false.
            Assert.False(new DirectAccessCheck().IsDirectAccessUser(new IntPtr(1)));
        }
    }
}
