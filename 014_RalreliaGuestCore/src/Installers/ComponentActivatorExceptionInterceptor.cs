using System.Runtime.ExceptionServices;
using Castle.DynamicProxy;
using Castle.MicroKernel.ComponentActivator;

namespace Ralrelia.Guest.Core.Installers
{
    /// <summary>
    /// Lets the exception that a component's constructor threw reach the caller, instead of the
    /// ComponentActivatorException the container wraps it in (a disk that fails to open, say,
    /// surfaces as its Win32Exception).
    /// </summary>
    public class ComponentActivatorExceptionInterceptor : IInterceptor
    {
        public void Intercept(IInvocation invocation)
        {
            try
            {
                invocation.Proceed();
            }
            catch (ComponentActivatorException e) when (e.InnerException != null)
            {
                var inner = e.InnerException;
                while (inner is ComponentActivatorException && inner.InnerException != null)
                {
                    inner = inner.InnerException;
                }

                ExceptionDispatchInfo.Capture(inner).Throw();
            }
        }
    }
}
