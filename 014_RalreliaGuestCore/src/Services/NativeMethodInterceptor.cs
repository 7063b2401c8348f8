using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Castle.DynamicProxy;
using Ralrelia.Guest.Core.Services.Nt.Internal;

namespace Ralrelia.Guest.Core.Services
{
    /// <summary>
    /// Turns the failure of a native call whose interface method returns void into a
    /// Win32Exception: a false BOOL, with the thread's last Win32 error, or a non-zero status code
    /// that the method's [AllowedError] attributes do not allow. Methods that return a value hand
    /// it to their caller unchecked.
    /// </summary>
    public class NativeMethodInterceptor : IInterceptor
    {
        /// <summary>
        /// Texts for status codes that the system has none for, such as the iSCSI errors.
        /// </summary>
        public IReadOnlyDictionary<int, string> ErrorMessageMap { get; set; }

        public void Intercept(IInvocation invocation)
        {
            invocation.Proceed();
            if (invocation.Method.ReturnType != typeof(void))
            {
                return;
            }

            int error;
            switch (invocation.ReturnValue)
            {
                case bool success when !success:
                    error = Marshal.GetLastWin32Error();
                    break;
                case int status when status != 0 && !IsAllowed(invocation.Method, status):
                    error = status;
                    break;
                default:
                    return;
            }

            throw ErrorMessageMap != null && ErrorMessageMap.TryGetValue(error, out var message)
                ? new Win32Exception(error, message)
                : new Win32Exception(error);
        }

        private static bool IsAllowed(MethodInfo method, int status)
        {
            return method.GetCustomAttributesData()
                .Where(a => a.AttributeType == typeof(AllowedErrorAttribute))
                .Any(a => (int)a.ConstructorArguments[0].Value == status);
        }
    }
}
