using System.Runtime.Serialization;
using Castle.DynamicProxy;
using Uni.Core.Handlers.Exceptions;

namespace Uni.Core.Contract.Results
{
    /// <summary>
    /// The base of a service's results: a failed call answers with its Error set.
    /// </summary>
    [DataContract]
    public class ResultBase
    {
        [DataMember]
        public ApplicationError Error { get; set; }
    }

    /// <summary>
    /// Turns a result that carries an error back into an exception at the caller.
    /// </summary>
    public class ResultBaseInterceptor : IInterceptor
    {
        public void Intercept(IInvocation invocation)
        {
            invocation.Proceed();
            if (invocation.ReturnValue is ResultBase result && result.Error != null)
            {
                throw new ApplicationErrorException(result.Error);
            }
        }
    }
}
