using System;

namespace Uni.Core.Base.Interfaces
{
    public interface IClock
    {
        DateTime Now { get; }

        DateTime UtcNow { get; }
    }
}
