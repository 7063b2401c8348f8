using System;
using System.Collections.Generic;
using Obrotro.Portica.Base;
using Xunit;

namespace Obrotro.Portica.Base.Tests
{
    public class FsmTests
    {
        enum S { Idle, Connecting, Connected, Failed }
        enum E { Connect, Established, Lost, Ping, Crash }

        // A connection machine as the service builds its own: a table of states, transitions and handlers.
        class ConnectionFsm : FsmActiveFsm
        {
            public readonly List<string> Log = new List<string>();
            public ConnectionFsm() : base("Connection") { }

            /// <summary>
            /// Events with no transition go to the default handler; the entry and leave handlers
            /// are told the other state.
            /// </summary>
            FsmState State(S s) =>
                new FsmState(new FsmStateId((int)s, typeof(S)), (e, r) => Log.Add("default " + s + " " + e),
                    (e, previous) => Log.Add("enter " + s + " from " + previous), (e, next) => Log.Add("leave " + s + " to " + next));

            StateTransitionHandler Handler(string name, Action<FsmTransitionResult> result) =>
                (e, r) => { Log.Add(name); result(r); };

            public override void InitializeStates()
            {
                FsmState idle = State(S.Idle), connecting = State(S.Connecting), connected = State(S.Connected), failed = State(S.Failed);
                idle.AddTransitionFn(new FsmEventId((int)E.Connect, typeof(E)), Handler("connect", r => r.SetSuccess()), connecting);
                connecting.AddTransitionFn(new FsmEventId((int)E.Established, typeof(E)), Handler("established", r => r.SetSuccess()), connected);
                // Lost fails into the second target, Failed. Ping's plain failure stays in
                // Connected, and Crash throws.
                connected.AddTransitionFn(new FsmEventId((int)E.Lost, typeof(E)), Handler("lost", r => r.SetFailureGoingToErrorState1()), idle, failed);
                connected.AddTransitionFn(new FsmEventId((int)E.Ping, typeof(E)), Handler("ping", r => r.SetFailure()), idle, failed);
                connected.AddTransitionFn(new FsmEventId((int)E.Crash, typeof(E)), Handler("crash", r => { throw new InvalidOperationException("crash"); }), idle);
                foreach (var s in new[] { idle, connecting, connected, failed }) AddState(s);
                SetInitialState((int)S.Idle);
                // Runs on every state change before the leave and entry handlers, as the expected
                // log order shows.
                AnyStateEntryHandler = (e, current, previous) => Log.Add("any " + current);
            }

            public FsmWaitableEvent Post(E e)
            {
                // Waits up to 10 s for the machine's own thread to process the event.
                var evt = new FsmWaitableEvent((int)e, typeof(E));
                PostQueuedEvent(evt);
                Assert.True(evt.ProcessIndicator.WaitOne(10000));
                return evt;
            }
        }

        [Fact]
        public void PostedEventsMoveTheMachineWithTransitionEntryAndLeaveHandlersInOrder()
        {
            var fsm = new ConnectionFsm();
            fsm.Start();
            try
            {
                Assert.Equal(FsmWaitableEvent.ProcessResultCode.Processed, fsm.Post(E.Connect).ProcessResult);
                fsm.Post(E.Established);
                fsm.Post(E.Ping);
            }
            finally { fsm.Stop(); }

            // Ping failed without a change of state, so no any, leave or enter line follows it.
            Assert.Equal("Connected", fsm.CurrentStateName);
            Assert.Equal(new[] {
                "connect", "any Connecting", "leave Idle to Connecting", "enter Connecting from Idle",
                "established", "any Connected", "leave Connecting to Connected", "enter Connected from Connecting",
                "ping" }, fsm.Log);
        }

        [Fact]
        public void EventsWithoutTransitionFailuresAndFaultsFollowTheTable()
        {
            var fsm = new ConnectionFsm();
            // Without Start, ProcessEvent runs on the calling thread, so the state can be checked
            // right after each event.
            fsm.InitializeStates();
            fsm.ProcessEvent(new FsmEvent((int)E.Established, typeof(E)));
            Assert.Equal("Idle", fsm.CurrentStateName);
            // Established has no transition from Idle, so only the default handler runs and the
            // state stays Idle.
            Assert.Equal(new[] { "default Idle Established" }, fsm.Log);

            fsm.ProcessEvent(new FsmEvent((int)E.Connect, typeof(E)));
            fsm.ProcessEvent(new FsmEvent((int)E.Established, typeof(E)));
            var crash = new FsmWaitableEvent((int)E.Crash, typeof(E));
            // The handler's exception reaches the caller, the event records it, and the state
            // stays Connected.
            Assert.Throws<InvalidOperationException>(() => fsm.ProcessEvent(crash));
            Assert.Equal(FsmWaitableEvent.ProcessResultCode.NotProcessedBecauseOfException, crash.ProcessResult);
            Assert.Equal("Connected", fsm.CurrentStateName);

            fsm.Log.Clear();
            fsm.ProcessEvent(new FsmEvent((int)E.Lost, typeof(E)));
            Assert.Equal("Failed", fsm.CurrentStateName);
            Assert.Equal(new[] { "lost", "any Failed", "leave Connected to Failed", "enter Failed from Connected" }, fsm.Log);
        }
    }
}
