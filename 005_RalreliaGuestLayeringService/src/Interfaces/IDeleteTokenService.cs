using System;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// The files that mark a deletion in a layer, known by their time stamp.
    /// </summary>
    public interface IDeleteTokenService
    {
        bool TimeIsDeleteToken(DateTime testTime);

        bool DeleteTokensExist(string path);

        /// <summary>
        /// Returns how many were removed.
        /// </summary>
        long RemoveDeleteTokens(string path, string searchPattern, bool removeFromSubdirectories);
    }
}
