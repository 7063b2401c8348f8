using System;
using System.Collections.Generic;

namespace Uni.Core.Base.Extensions
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The exception, then its inner exceptions depth first (all of an aggregate's).
        /// </summary>
        public static IEnumerable<Exception> EnumerateChain(this Exception exception)
        {
            if (exception == null)
            {
                yield break;
            }
            yield return exception;
            var inners = exception is AggregateException aggregate ? aggregate.InnerExceptions : (IEnumerable<Exception>)new[] { exception.InnerException };
            foreach (var inner in inners)
            {
                foreach (var e in EnumerateChain(inner))
                {
                    yield return e;
                }
            }
        }

        /// <summary>
        /// Attaches a value to the exception, keyed by its type.
        /// </summary>
        public static void SetData<T>(this Exception exception, T value)
        {
            exception.Data[typeof(T).FullName] = value;
        }

        public static T GetData<T>(this Exception exception)
        {
            return exception.Data[typeof(T).FullName] is T value ? value : default(T);
        }
    }
}
