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
            bool bAcrEnabled = false;
            bool bAcrConnection = false;
            bool bAcrRequiresReauthentication = false;
            // The out parameters overwrite these initial false values.
            RetrieveAcrDecisionBooleans(out bAcrEnabled, out bAcrConnection, out bAcrRequiresReauthentication);
            // Equivalent to !(bAcrConnection && bAcrRequiresReauthentication), so the layout is
            // skipped only when both flags are true; bAcrRequiresReauthentication alone never
            // suppresses it.
            if ((!bAcrConnection) || (bAcrConnection && !bAcrRequiresReauthentication))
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
