/*
 * Exposes the program's command-line verbs to the CLAP parser that App.OnStartup runs over the
 * process arguments. Each verb hands its work to one of the services injected through the
 * constructor, and a pre-verb hook logs the verb with its parameter values before the verb body
 * runs.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using CLAP;
using CLAP.Interception;
using log4net;
using Uni.Core.Base.Extensions;
using Ralrelia.Guest.LayeringInfo.Services.Interfaces;

namespace Ralrelia.Guest.LayeringInfo
{
  [ExcludeFromCodeCoverage]
  public class Commands
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        private readonly ILogonService _logonService;
        private readonly IDeliveryService _deliveryService;
        private readonly IUserFontService _userFontService;

        public Commands(ILogonService logonService, IDeliveryService deliveryService, IUserFontService userFontService){
            _logonService = logonService;
            _deliveryService = deliveryService;
            _userFontService = userFontService;
        }
        
    /// <summary>
    /// CLAP calls this before every verb; it logs the verb's first name followed by each parameter
    /// as name='value', for example id='5', rev='2', joined by the ToStringWithSeparator extension.
    /// </summary>
    [PreVerbExecution]
    public void BeforeCommand(PreVerbExecutionContext context)
    {
      

      Log.InfoFormat("Running command '{0}' ({1})", context.Method.Names.First(), context.Parameters.Select(x => string.Format("{0}='{1}'", x.Parameter.Names.First(), x.Value)).ToStringWithSeparator());

    }
    /// <summary>
    /// IsDefault makes this the verb CLAP runs when the arguments name no verb. The logon check
    /// runs before the font check, and any value they return is not used here.
    /// </summary>
    [Verb(Description = "Composites delayed layers and refreshes shell.", IsDefault = true)]
    public void CompleteLogon()
    {
      _logonService.CheckStatus();
      _userFontService.CheckStatus();

    }

    [Verb(Description = "Delivers an assigned On-Demand layer and refreshes shell.")]
    public void Deliver(
      [Parameter(Required = true, Description = "The ID of the layer to deliver")]
      long id,
      [Parameter(Required = true, Description = "The revision number of the layer to deliver")]
      int rev,
      [Parameter(Required = false, Description = "A command to run after the layer is delivered")]
      string cmd,
      [Parameter(Required = false, Description = "Arguments to the command run after the layer is delivered")]
      string args)
    {
      // Command and arguments are null when omitted; DeliveryService starts the command only when
      // it is non-empty.
      _deliveryService.Deliver(id, rev, cmd, args);
    }
  }
  }
