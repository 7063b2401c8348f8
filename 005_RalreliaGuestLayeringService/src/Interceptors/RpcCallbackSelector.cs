using System;
using System.Linq;
using System.Reflection;
using Castle.DynamicProxy;

namespace Ralrelia.Guest.LayeringService.Interceptors
{
   /// <summary>
   /// Sends only the Winlogon callbacks, which serve an RPC client, through RpcRequestInterceptor;
   /// the service's own calls to the handler (WaitForPendingHandlers at stop) serve none.
   /// </summary>
   public class RpcCallbackSelector : IInterceptorSelector
   {
      public IInterceptor[] SelectInterceptors(Type type, MethodInfo method, IInterceptor[] interceptors)
      {
         bool isCallback = method.GetParameters().FirstOrDefault()?.Name == "rpcCall";
         return isCallback ? interceptors : interceptors.Where(i => !(i is RpcRequestInterceptor)).ToArray();
      }
   }
}
