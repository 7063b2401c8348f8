using Uni.Core.Contract.Results;

namespace Uni.Core.ResourceManagement.Interfaces
{
    /// <summary>
    /// Writes out an error's title, message and details in the user's language.
    /// </summary>
    public interface IErrorMessageBuilder
    {
        LocalizedError Build(ApplicationError error);
    }
}
