namespace Uni.Core.Interfaces
{
    public interface IHaveId<out TId>
    {
    }

    /// <summary>
    /// Assigns the item with ItemId to a user or group SID.
    /// </summary>
    public interface IAssignment<out TId>
    {
        TId ItemId { get; }
    }
}
