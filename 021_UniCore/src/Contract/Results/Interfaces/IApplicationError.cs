namespace Uni.Core.Contract.Results.Interfaces
{
    /// <summary>
    /// An error of the category TCategory; covariant, so a test for a base category matches every
    /// derived one.
    /// </summary>
    public interface IApplicationError<out TCategory>
    {
    }
}
