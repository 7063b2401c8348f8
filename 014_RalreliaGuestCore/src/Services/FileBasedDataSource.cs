/*
 * Uses a file's last write time in UTC as the change stamp for the cache, and derived classes name
 * the file through FilePath.
 */
using System;
using log4net;
using Uni.Core.Base.Extensions;
using Uni.Core.Interfaces;

namespace Ralrelia.Guest.Core.Services
{
    public abstract class FileBasedDataSource<TData> : CachedDataSource<TData>
    {
        protected readonly IFileService FileService;

        protected FileBasedDataSource(IFileService fileService)
        {
            FileService = fileService;
            Log = LogManager.GetLogger(GetType().PrettyFullName());
        }

        protected readonly ILog Log;
        protected internal abstract string FilePath { get; }

        protected internal override IComparable GetLastModified()
        {
            // A missing or unreadable file yields the constant DateTime.MinValue. Repeated misses
            // then do not reload, but a file that appears or disappears does.
            if (FileService.FileExistsAndCanRead(FilePath))
            {
                return FileService.GetLastWriteTimeUtc(FilePath);
            }
            Log.InfoFormat("No file found at {0} ", FilePath);
            return DateTime.MinValue;
        }
    }
}
