using Uni.Core.Base.Interfaces;

namespace Uni.Core.Base
{
    public class LocalMachineClock : IClock
    {
    }
}
