using System.Configuration.Install;
using Obrotro.Diagnostics.Tracing;
using System.Security.Principal;
using System.Management;
using Obrotro.ICASettings;
using Obrotro.WinstationSettings;
using Obrotro.Portica.Settings;
using Obrotro.CSSessionParameters;
using Obrotro.GraphicsPolicies;
using Obrotro.CdmSettings;
using Obrotro.Diagnostics;
using Obrotro.ICAPolicies;
using PicaSessionParameters = Obrotro.PicaSessionParameters.SessionParameters;
using Obrotro.Portica.Base;
using Obrotro.Portica.Shadowing;
using Obrotro.Utils.Kernel32;
using System.ServiceProcess;
using Obrotro.Portica.ResHandle;
using System.Runtime;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting;
using Obrotro.Portica.Resources;
using Obrotro.Portica.Win7;
using System.Security.AccessControl;
using Obrotro.Portica.TracingHelpers;
using MultiMediaPolicies;
using CDMSettings;
using IcaCdeStressAssembly;
using System.Xml.Serialization;
using ICASettings;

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
