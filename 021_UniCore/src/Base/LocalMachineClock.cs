using System;
using Uni.Core.Base.Interfaces;

namespace Uni.Core.Base
{
    public class LocalMachineClock : IClock
    {
        public DateTime Now => DateTime.Now;

        public DateTime UtcNow => DateTime.UtcNow;
    }
}
