using Ralrelia.Guest.Core;

namespace Ralrelia.Guest.LayeringService.RegistryServices
{
    public static class RsdRegistryConstants
    {
        /// <summary>
        /// The end of the name the registry filter gives a key that a layer deletes.
        /// </summary>
        public const string Replacement = GuestConstants.RsdDeleteTokenPost;
    }
}
