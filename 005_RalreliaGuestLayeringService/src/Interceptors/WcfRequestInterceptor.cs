/*
 * Intercepts proxied WCF calls and runs each one inside a request scope for the caller's Windows
 * identity, taken from the WCF security context. When no such identity exists, the call is refused
 * with a SecurityException.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Security;
using log4net;
using Castle.DynamicProxy;
using Ralrelia.Guest.LayeringService.Interfaces;
using Ralrelia.Guest.LayeringService.Services;

namespace Ralrelia.Guest.LayeringService.Interceptors
{
   [ExcludeFromCodeCoverage]
   public class WcfRequestInterceptor : IInterceptor
   {
      private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

      private readonly IRequestService _requestService;

      public WcfRequestInterceptor(IRequestService requestService)
      {
         _requestService = requestService;
      }

      public void Intercept(IInvocation invocation)
      {
         // This is null when no WCF security context is current, as outside a WCF operation.
         var windowsIdentity = System.ServiceModel.ServiceSecurityContext.Current?.WindowsIdentity;
         if (windowsIdentity == null)
         {
            var message = $"Unable to obtain the current security context for request {invocation.Method.DeclaringType?.Name}.{invocation.Method.Name}";
            Log.Error(message);
            throw new SecurityException(message);
         }

         // The scope is disposed even if the invocation throws.
         using (_requestService.Start(new WindowsId(windowsIdentity)))
         {
            invocation.Proceed();
         }
      }
   }
}
