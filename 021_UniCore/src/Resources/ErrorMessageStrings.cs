using System.Resources;
using Uni.Core.ResourceManagement;

namespace Uni.Core.Resources
{
    /// <summary>
    /// The error message texts, under the name the desktop tool registers them by.
    /// </summary>
    public static class ErrorMessageStrings
    {
        public static ResourceManager ResourceManager => ErrorMessages.ResourceManager;
    }

    public class ErrorMessageStringsResourceConverter : ResourceConverter
    {
        protected override ResourceManager ResourceManager => ErrorMessageStrings.ResourceManager;
    }
}
