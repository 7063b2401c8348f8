using System;

namespace Uni.Core.Base.Interfaces
{
    /// <summary>
    /// An identity that code can be run as.
    /// </summary>
    public interface IIdentity
    {
        T Execute<T>(Func<T> func);
    }
}
