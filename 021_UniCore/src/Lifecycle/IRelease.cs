namespace Uni.Core.Lifecycle
{
    /// <summary>
    /// A factory that takes back what it created.
    /// </summary>
    public interface IRelease
    {
        void Release(object component);
    }
}
