namespace Uni.Core.Base.Interfaces
{
    /// <summary>
    /// Has no members, so implementing it adds no behaviour.
    /// </summary>
    public interface IClock
    {
    }
}
