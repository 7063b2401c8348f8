using System.Configuration.Install;
using System.Security.Principal;
using System.Management;
using Obrotro.Diagnostics;
using Obrotro.Portica.Base;
using Obrotro.Utils.Kernel32;
using System.ServiceProcess;
using System.Runtime;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting;
using System.Security.AccessControl;
using System.Xml.Serialization;

namespace Obrotro.Portica
{
    /// <summary>
    /// Finite state machine that manages Win7 session objects.
    /// </summary>
    partial class Win7MainFsm : WinBaseFsm
    {
        #region Constructor

        /// <summary>
        /// Constructor.
        /// Initializes finite state machine object with passed parameters.
        /// </summary>
        public Win7MainFsm(int sessionId, bool createdAsConsoleSession) 
            : base("Win7MainFsm_" + sessionId, sessionId, createdAsConsoleSession)
        {
        }
        #endregion
    }   
}
