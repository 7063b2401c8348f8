/*
 * Declares three int enums nested in the abstract partial WinBaseFsm class: encryption policy
 * levels, how a connection validation was reached, and a three-way user identity result.
 */
using System;
using System.Security.Principal;
using System.Net.Sockets;
using Obrotro.Utils.Diagnostics;
using Obrotro.Portica.EventLog;
using Obrotro.Portica.HDXDirectEventLogs;
using Base = Obrotro.Portica.Base;
using Obrotro.Utils.Kernel32;
using Microsoft.Win32;
using Obrotro.Diagnostics;

namespace Obrotro.Portica
{
    internal abstract partial class WinBaseFsm : Base.FsmActiveFsm, IDisposable
    {
        #region ENCRYPTIONLEVEL
        /// <summary>
        /// Members take implicit values 0 through 5 in declaration order, so inserting or
        /// reordering one changes the int value of every later member.
        /// </summary>
        protected enum PolicyEL : int
        {
            PN_ENCRYPTIONLEVEL_NONE,
            PN_ENCRYPTIONLEVEL_BASIC,
            PN_ENCRYPTIONLEVEL_RC5_LOGIN,
            PN_ENCRYPTIONLEVEL_RC5_40,       // RC5 40 Bit
            PN_ENCRYPTIONLEVEL_RC5_56,       // RC5 56 Bit
            PN_ENCRYPTIONLEVEL_RC5_128       // RC5 128 Bit
        }
        #endregion PolicyEL

        #region RemoteSessionValidateConnectionStatus
        /// <summary>
        /// NotCalled is 0, so a field of this type that was never assigned reads as NotCalled.
        /// </summary>
        protected enum RemoteSessionValidateConnectionStatus : int
        {
            NotCalled,
            CalledFromBrokeredTicketEventWithSuccess,
            CalledFromBrokeredTicketEventWithFailure
        }
        #endregion RemoteSessionValidateConnectionStatus

        #region UserIdentityResult
        /// <summary>
        /// Values are explicit; the default value of this type is DIFFERENT_USER (0), not
        /// INDETERMINATE (-1).
        /// </summary>
        public enum UserIdentityResult : int
        {
            INDETERMINATE = -1,
            DIFFERENT_USER = 0,
            SAME_USER = 1
        };
        #endregion UserIdentityResult
    }
}
