/*
 * Intercepts proxied RPC calls and runs each one inside a request scope bound to the calling user.
 * The caller's identity is read while impersonating the RPC client, and if none is found the call
 * is rejected with a SecurityException before the target method runs.
 */
using System.Reflection;
using System.Security;
using log4net;
using Castle.DynamicProxy;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.LayeringService.Interfaces;
using Ralrelia.Guest.LayeringService.Services;
using Ralrelia.Guest.LayeringService.Utilities;

namespace Ralrelia.Guest.LayeringService.Interceptors
{
   public class RpcRequestInterceptor : IInterceptor
   {
      private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

      private readonly IRequestService _requestService;

      private readonly INativeMethods _nativeMethods;

      private readonly IWindowsPassthroughService _passthroughService;

      public RpcRequestInterceptor(IRequestService requestService, INativeMethods nativeMethods, IWindowsPassthroughService passthroughService)
      {
         _requestService = requestService;
         _nativeMethods = nativeMethods;
         _passthroughService = passthroughService;
      }

      public void Intercept(IInvocation invocation)
      {
         var user = GetUser();
         if ( user == null )
         {
            var message = $"Unable to obtain the current security context for request {invocation.Method.DeclaringType?.Name}.{invocation.Method.Name}";
            Log.Error(message);
            throw new SecurityException(message);
         }

         // Disposing the scope ends the request even when Proceed throws, and the exception still
         // reaches the caller.
         using ( _requestService.Start(user) )
         {
            invocation.Proceed();
         }
      }

      private IWindowsIdentity GetUser()
      {
         // The impersonation covers only the identity lookup and is disposed before returning, so
         // the intercepted method itself runs outside it.
         using ( new RpcClientImpersonation(_nativeMethods) )
         {
            return _passthroughService.GetCurrentId(true);
         }
      }
   }
}
