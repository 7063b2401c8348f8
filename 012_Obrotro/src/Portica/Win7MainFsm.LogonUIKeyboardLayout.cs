using Obrotro.Diagnostics;
using Obrotro.Utils.Diagnostics;
using Obrotro.Portica.Base;
using System.Reflection;
using System.Management;

namespace Obrotro.Portica
{
    /// <summary>
    /// Win7 finite state machine
    /// </summary>
    partial class Win7MainFsm : WinBaseFsm
    {
        /// <summary>
        /// Handler invoked when the logon ui registers that the keyboard layout needs updating.
        ///
        /// The logon keyboard layout is sent unless the Euro sign is enabled
        /// together with a conversion override.
        /// </summary>
        /// <param name="evt">FSM event</param>
        /// <param name="transitionResult">FSM transition result</param>
        private void Generic_OnLogonUIKbLayoutRegistered(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace LOGFUNC = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool wfNote = false;
            bool euroSignEnabled = false;
            bool euroSignOrConvOverride = false;
            // The out parameters overwrite these initial false values.
            RetrieveAcrDecisionBooleans(out wfNote, out euroSignEnabled, out euroSignOrConvOverride);
            // Equivalent to !(euroSignEnabled && euroSignOrConvOverride), so the layout is skipped
            // only when both flags are true; euroSignOrConvOverride alone never suppresses it.
            if ((!euroSignEnabled) || (euroSignEnabled && !euroSignOrConvOverride))
            {
                SendLogonKeyboardLayout();
            }
            // The transition succeeds whether or not the layout was sent, so skipping it is a
            // normal outcome rather than a failure.
            transitionResult.SetSuccess();
            LOGFUNC.Exit();
        }
    }
}
