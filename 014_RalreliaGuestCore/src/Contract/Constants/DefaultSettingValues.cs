namespace Ralrelia.Guest.Core.Contract.Constants
{
    public static class DefaultSettingValues
    {
        /// <summary>
        /// The end of the name the registry filter gives a sub-key that a layer deletes.
        /// </summary>
        public const string DeleteSubkeyToken = GuestConstants.RsdDeleteTokenPost;
    }
}
