/*
 * Treats any file or folder whose last access date matches one fixed date as a delete token. It
 * can check a directory for such tokens or delete them, optionally looking through nested folders.
 */
using System;
using System.IO;
using System.Reflection;
using System.Linq;
using log4net;
using Uni.Core.Handlers.Exceptions;
using Uni.Core.Interfaces;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    public class DeleteTokenService : IDeleteTokenService
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IFileService _fileService;
        /// <summary>
        /// Only the date part of this value is ever compared.
        /// </summary>
        private static readonly DateTime DeleteTokenTimestamp = new DateTime(1601, 6, 28);

        public DeleteTokenService(IFileService fileService)
        {
            _fileService = fileService;
        }

        public bool TimeIsDeleteToken(DateTime testTime)
        {
            // Time of day is ignored, so any access time on that calendar date counts as a token.
            return testTime.Date == DeleteTokenTimestamp.Date;
        }

        public bool DeleteTokensExist(string path)
        {
            // Returns false without listing entries when the directory does not exist.
            return _fileService.DirectoryExists(path) &&
                _fileService.DirectoryInfoGetFilesAndDirectories(path, "*").Any(fsInfo => TimeIsDeleteToken(fsInfo.LastAccessTime));
        }

        /// <summary>
        /// Returns how many token entries were deleted. A folder token counts as 1, however much it
        /// contains.
        /// </summary>
        public long RemoveDeleteTokens(string path, string searchPattern, bool removeFromSubdirectories)
        {
            long total = 0;
            // This listing sits outside the try. In a nested call, a listing failure propagates to
            // the parent's catch, which logs it, and that subfolder's count is lost.
            var files = _fileService.DirectoryInfoGetFilesAndDirectories(path, "*");

            foreach (var fsInfo in files)
            {
                try
                {
                    var directoryInfo = fsInfo as DirectoryInfo;
                    if (TimeIsDeleteToken(fsInfo.LastAccessTime))
                    {
                        if (directoryInfo != null)  // Folder delete token found
                        {
                            // Folder tokens are deleted with all their contents.
                            directoryInfo.Delete(true);
                            total += 1;
                        }
                        else
                        {
                            var fileInfo = fsInfo as FileInfo;
                            if (fileInfo != null)   // File delete token found
                            {
                                fileInfo.Delete();
                                total += 1;
                            }
                        }
                    }
                    else if (directoryInfo != null && removeFromSubdirectories)
                    {
                        total += RemoveDeleteTokens(directoryInfo.FullName, searchPattern, true);
                    }
                }
                catch (Exception e)
                {
                    Log.WarnFormat("Exception in RemoveDeleteTokens for {0}: {1}", fsInfo.FullName, e);
                }
            }
            return total;
        }
    }
}
