namespace Uni.Core.Interfaces
{
    public interface IHaveId<out TId>
    {
        TId Id { get; }
    }

    /// <summary>
    /// Assigns the item with ItemId to a user or group SID.
    /// </summary>
    public interface IAssignment<out TId>
    {
        string Sid { get; }

        TId ItemId { get; }

        string Name { get; }
    }
}
