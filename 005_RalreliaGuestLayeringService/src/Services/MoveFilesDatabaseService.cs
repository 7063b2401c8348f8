/*
 * Processes a per-package binary database of moved-file records that sits on a mounted volume.
 * Each unhandled record names a path: a file is deleted if its last write time still matches the
 * recorded one, and a directory is queued for removal. The outer service gets a MoveFilesDatabase
 * from its factory on each call. ProcessDatabase opens the file, builds a reader and a writer on
 * one stream, and runs ProcessFiles, which pulls headers through GetNextRecord, reads paths with
 * ReadFullPath and sets each record's deleted byte in place. Queued directories are removed after
 * the stream is closed, and then the database file is renamed to a .processed name or a
 * timestamped .failed name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Uni.Core.Base;
using Uni.Core.Lifecycle;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.LayeringService.Installers.MachineIdentity;
using Ralrelia.Guest.LayeringService.Interfaces;
using log4net;
using Uni.Core.Contract;
using Environment = System.Environment;

namespace Ralrelia.Guest.LayeringService.Services
{
    /*!
     * \brief Service to process a Move File Record database (MFR)
     */
    [SupportedLayeringModes(ElasticLayerMode.PersistentUserData)]
    public class MoveFilesDatabaseService : IMoveFilesDatabaseService
    {
        /// <summary>
        /// Static, so it holds the factory passed to the most recently constructed service.
        /// </summary>
        private static IMoveFilesDatabaseFactory _moveFilesDatabaseFactory;
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public MoveFilesDatabaseService(IMoveFilesDatabaseFactory moveFilesDatabaseFactory)
        {
            _moveFilesDatabaseFactory = moveFilesDatabaseFactory;
        }

        /// <summary>
        /// Each call gets a new MoveFilesDatabase from the factory, scoped to the using block, and
        /// the record count that ProcessDatabase returns is discarded here.
        /// </summary>
        public void ProcessMoveFilesDatabase(string mountPath, ulong packageId)
        {
            using (var result = _moveFilesDatabaseFactory.ScopeResultOf(x => x.CreateMoveFilesDatabase()))
            {
                result.Value.ProcessDatabase(mountPath, packageId);
            }            
        }

        /// <summary>
        /// Reads and updates one database file in place. A record is a fixed MovedFileRecord header
        /// followed by a UTF-16 path and a 2-byte terminator. The header's deleted byte is set once
        /// the record has been handled, so later runs skip that record.
        /// </summary>
        public class MoveFilesDatabase : IMoveFilesDatabase
        {
            /// <summary>
            /// The header's reserved byte must equal one of these two values, otherwise
            /// GetNextRecord treats the header as misaligned.
            /// </summary>
            public const byte MFR_RESERVED_ID1 = 0x00;
            public const byte MFR_RESERVED_ID2 = 0x99;

            /// <summary>
            /// Bounds in bytes for the path with its 2-byte terminator removed, so a valid
            /// pathLength lies between 10 and 514.
            /// </summary>
            private const uint MinFileNameLen = 8;
            private const uint MaxFileNameLen = 512;

            private ulong _packageId;
            private string _mountPath;

            private readonly IBinaryReaderServiceFactory _binaryReaderServiceFactory;
            private readonly IBinaryWriterServiceFactory _binaryWriterServiceFactory;
            private readonly IFileStreamServiceLiteFactory _fileStreamServiceLiteFactory;
            private readonly ILayerSettingsService _layerSettingsService;
            private readonly IDeleteTokenService _deleteTokenService;
            private readonly IFileInfoService _fileInfoService;

            private IFileStreamServiceLite _stream;
            private IBinaryReaderService _binReader;
            private IBinaryWriterService _binWriter;

            /// <summary>
            /// Header of the record being processed; GetNextRecord fills it, and
            /// ShouldFileBeDeleted and SetCurrentRecordDeleted read it afterwards.
            /// </summary>
            private MovedFileRecord _currentRecord;
            private long _startingPosition;

            private uint _fileCount;
            private uint _filesEligibleForDelete;
            private uint _deletedFileCount;
            private uint _fileDeleteErrors;

            private uint _directoryCount;
            private uint _deletedDirectoryCount;
            private uint _directoryNotEmptyErrors;
            private uint _directoryDeleteErrors;

            private uint _recordCount;
            private uint _nonexistentCount;
            private uint _errorsEncountered;

            /// <summary>
            /// Set once any header had to be skipped during realignment. Even when processing
            /// reaches the end, this makes the database archive as failed rather than processed.
            /// </summary>
            private bool _resync;

            /// <summary>
            /// Outcome of reading; only Success with no realignment archives the database as
            /// processed. GetNextRecord returns EndOfFile only when a header read yields no bytes
            /// at all.
            /// </summary>
            private enum MdbStatus
            {
                EndOfFile = 0,
                Success = 1,
                Undefined = -1,
                IsCorrupt = -2,
                Error = -3,
            };

            /// <summary>
            /// With Pack = 1 and explicit offsets the marshaled size is 30 bytes, because
            /// pathLength ends at offset 30. recordLength must equal 30 plus pathLength, and
            /// pathLength counts both the path bytes and the terminator. lastWriteTime is compared
            /// with the value BigFileTimeToSmallTime produces.
            /// </summary>
            [StructLayout(LayoutKind.Explicit, Pack = 1, CharSet = CharSet.Auto)]
            public struct MovedFileRecord
            {
                [FieldOffset(0)]
                public UInt16 recordLength;

                [FieldOffset(2)]
                public byte deleted;

                [FieldOffset(3)]
                public byte reserved;

                [FieldOffset(4)]
                public UInt64 packageID;

                [FieldOffset(12)]
                public UInt32 branchID;

                [FieldOffset(16)]
                public UInt32 revisionID;

                [FieldOffset(20)]
                public UInt32 creationTime;

                [FieldOffset(24)]
                public UInt32 lastWriteTime;

                [FieldOffset(28)]
                public UInt16 pathLength;
            };

            /// <summary>
            /// The success line is written only for Success, while the counter lines are written
            /// whatever the status.
            /// </summary>
            private void PrintStatistics(MdbStatus mstatus)
            {
                if (mstatus == MdbStatus.Success)
                {
                    Log.InfoFormat("ProcessMoveFilesDatabase: Successfully processed the moved files database");
                }

                Log.InfoFormat("Processed: Database records {0} : Files {1} : Directories {2} : Nonexistent paths {3} : Errors encountered {4}", _recordCount, _fileCount, _directoryCount, _nonexistentCount, _errorsEncountered);
                Log.InfoFormat("Files eligible for delete {0} : Deleted files {1} : File delete errors {2}", _filesEligibleForDelete, _deletedFileCount, _fileDeleteErrors);
                Log.InfoFormat("Deleted directories {0} : Non-empty directories {1} : Directory delete errors {2}", _deletedDirectoryCount, _directoryNotEmptyErrors, _directoryDeleteErrors);
                Log.InfoFormat("Total processing time {0} (seconds)", ProcessingTimeInSeconds);
            }

            public MoveFilesDatabase(IDeleteTokenService deleteTokenService, ILayerSettingsService layerSettingsService, IFileStreamServiceLiteFactory fileStreamServiceLiteFactory, IBinaryReaderServiceFactory binaryReaderServiceFactory, IBinaryWriterServiceFactory binaryWriterServiceFactory, IFileInfoServiceFactory fileInfoServiceFactory)
            {
                _layerSettingsService = layerSettingsService;
                _deleteTokenService = deleteTokenService;

                _fileStreamServiceLiteFactory = fileStreamServiceLiteFactory;
                _binaryReaderServiceFactory = binaryReaderServiceFactory;
                _binaryWriterServiceFactory = binaryWriterServiceFactory;
                
                // Only the produced service is kept; it handles every existence check, timestamp
                // read, delete and move in this instance.
                var result = fileInfoServiceFactory.ScopeResultOf(x => x.CreateFileInfoService());
                _fileInfoService = result.Value;
            }
            
            readonly LinkedList<string> _dirsToCheckForRemoval = new LinkedList<string>();
           
            // After we process the moved files database, we try to remove the directories it listed.
            
            private DateTime _startTime = DateTime.MinValue;
            private DateTime _endTime = DateTime.MinValue;

            /// <summary>
            /// Reports 0 unless both timestamps were set; ProcessDatabase sets _endTime only just
            /// before it prints statistics.
            /// </summary>
            private double ProcessingTimeInSeconds
            {
                get
                {
                    return (_endTime != DateTime.MinValue && _startTime != DateTime.MinValue)
                        ? (_endTime - _startTime).TotalSeconds
                        : 0;
                }
            }

            public uint GetRecordErrorCount()
            {
                return _errorsEncountered;
            }

            /// <summary>
            /// Returns the number of headers accepted, including records already marked deleted, or
            /// 0 when the database is missing, cannot be opened or is not seekable.
            /// </summary>
            public uint ProcessDatabase(string mountPath, ulong packageId)
            {
                _startTime = DateTime.Now;

                // mountPath is joined directly to the database's relative path and to each
                // record's path, so it must end with a separator. With X:\ and packageId 255 the
                // database is X:\Program Files\Ralrelia\Uniservice\MoveDB\FF.umd.
                _mountPath = mountPath;
                _packageId = packageId;
                // Reset so that a realignment from an earlier call on this instance does not mark
                // this run as failed.
                _resync = false;

                // "\\Program Files\\Ralrelia\\Uniservice\\MoveDB\\packageid.umd"

                var databasePath = $"{mountPath}{@"Program Files\Ralrelia\Uniservice\MoveDB"}\\{packageId:X}.umd";
                
                Log.InfoFormat("ProcessDatabase: userRootPath '{0}' : packageID {1:X} : databasePath '{2}'", _mountPath, _packageId, databasePath);

                // The archive lambda captures this variable, not its current value, so it sees the
                // final status. An early return leaves it Undefined, which selects the .failed
                // name, but ArchiveDatabase moves nothing when the file does not exist.
                var status = MdbStatus.Undefined;

                // Archive the database when we're done
                
                using (var scope = ScopedAction.Create(databasePath, p => { ArchiveDatabase(p, status == MdbStatus.Success && !_resync); }))
                {
                    // FileShare.None keeps other openers out while records are rewritten in place;
                    // a missing file or folder means there is nothing to process.
                    try
                    {
                        // Get a move files database
                        var result = _fileStreamServiceLiteFactory.ScopeResultOf(x => x.CreateFileStreamServiceLite(databasePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None));
                        _stream = result.Value;
                    }
                    catch (FileNotFoundException)
                    {
                        Log.InfoFormat("ProcessDatabase: Moved files database {0} does not exist", databasePath);
                        return 0; // It's OK if this file doesn't exist.
                    }
                    catch (DirectoryNotFoundException)
                    {
                        Log.InfoFormat("ProcessDatabase: Moved files database path {0} does not exist", databasePath);
                        return 0; // it's OK if this directory doesn't exist. 
                    }
                    catch (Exception e)
                    {
                        Log.ErrorFormat("ProcessDatabase: Error opening databasePath {0}\nException {1}", databasePath, e.Message);
                        return 0;
                    }

                    // Realignment and marking records deleted both seek backwards, so a
                    // non-seekable stream is rejected here. At this point no reader or writer
                    // exists yet, so only the stream needs closing.
                    if (!_stream.CanSeek)
                    {
                        Log.ErrorFormat("ProcessDatabase: Seek is not supported");
                        _stream.Close();
                        return 0;
                    }

                    try
                    {
                        // Reader and writer share one stream, so their positions move together:
                        // GetNextRecord and ReadFullPath advance it, and SetCurrentRecordDeleted
                        // rewinds it briefly.
                        var readerResult = _binaryReaderServiceFactory.ScopeResultOf(x => x.CreateBinaryReaderService(_stream));
                        _binReader = readerResult.Value;
                        var writerResult = _binaryWriterServiceFactory.ScopeResultOf(x => x.CreateBinaryWriterService(_stream));
                        _binWriter = writerResult.Value;

                        // This will iterate over every record in the file
                        status = ProcessFiles();
                    }
                    catch (Exception e)
                    {
                        Log.ErrorFormat("ProcessDatabase: Exception {0}", e);
                        // status is assigned only from ProcessFiles' return value, so an exception
                        // thrown inside it leaves the earlier value; an earlier IsCorrupt is kept,
                        // and anything else becomes Error.
                        if (status != MdbStatus.IsCorrupt)
                            status = MdbStatus.Error;
                    }
                    finally
                    {
                        // Each of these may be null if creation failed, hence the checks.
                        if (_binReader != null)
                        {
                            _binReader.Close();
                        }
                        if (_binWriter != null)
                        {
                            _binWriter.Close();
                        }
                        if (_stream != null)
                        {
                            _stream.Close();
                        }
                    }

                    // Directories are removed only after the database is closed, and only those
                    // named by records that were not already marked deleted. A failure to remove
                    // one is counted, not thrown.
                    Log.InfoFormat("ProcessDatabase: Directory list to check for removal contains {0} entries", _dirsToCheckForRemoval.Count);

                    foreach (string dirPath in _dirsToCheckForRemoval)
                    {
                        DeleteDirectory(dirPath);
                    }

                    // IsCorrupt comes from a header read that returned fewer than 30 bytes near
                    // the end of the file.
                    if (status == MdbStatus.IsCorrupt)
                    {
                        Log.ErrorFormat("ProcessDatabase: database processing terminated unexpectedly {0} -- {1} records processed", databasePath, _recordCount);
                    }

                    _endTime = DateTime.Now;
                    PrintStatistics(status);
                    
                    // Counts every accepted header, whether or not its path was processed.
                    return _recordCount;
                }

                
            }

            /// <summary>
            /// Walks the records from offset 0. An already-deleted record has its path skipped; any
            /// other record has its path read, processed and then marked deleted. The loop ends
            /// when GetNextRecord reports anything but Success, or when the position reaches the
            /// stream length, in which case the returned status is Success.
            /// </summary>
            private MdbStatus ProcessFiles()
            {
                MdbStatus status = MdbStatus.Success;
                var seenFirstPlacedRecord = false;

                _startingPosition = 0;
                _recordCount = 0;
                
                Log.InfoFormat("ProcessFiles: Begin processing moved file database");
                
                while (true)
                {
                    status = GetNextRecord();

                    if (status != MdbStatus.Success)
                    {
                        break;
                    }

                    _recordCount++;

                    // The header has already been consumed, so advancing by pathLength lands on
                    // the first byte of the next record.
                    if (_currentRecord.deleted != 0)
                    {
                        // The record was already marked as deleted
                        _stream.Position += _currentRecord.pathLength;
                    }
                    else
                    {
                        // A null path means the path would leave the mount path. The record then
                        // stays unmarked, and the stream is already past the path, so the loop
                        // goes on to the next record.
                        var fullPath = ReadFullPath(_currentRecord.pathLength);
                        if (fullPath != null)
                        {
                            if (!seenFirstPlacedRecord)
                            {
                                Log.InfoFormat("ProcessFiles: Processing first new record {0}", _recordCount);
                                seenFirstPlacedRecord = true;
                            }

                            ProcessRecord(fullPath);
                            // The record is marked whether the path was a file, a directory, an
                            // .srd file or missing, and whether or not deletion succeeded, so a
                            // rerun does not visit it again.
                            SetCurrentRecordDeleted();
                        }
                    }
                    
                    // Stopping at the exact file length avoids another header read. Bytes left
                    // after the last full record would make the next GetNextRecord return
                    // IsCorrupt or start realigning.
                    if (_stream.Position >= _stream.Length)
                    {
                        break;
                    }

                    _startingPosition = _stream.Position;
                }

                return status;
            }

            /// <summary>
            /// 30 for the layout above, so the largest accepted recordLength is 1054;
            /// OffsetOfDeleted is 2.
            /// </summary>
            private static readonly uint MovedFileRecordFixedSize = (uint)Marshal.SizeOf(typeof(MovedFileRecord));
            private static readonly uint MaxMovedFileRecordSize = MovedFileRecordFixedSize + 1024;
            private static readonly long OffsetOfDeleted = Marshal.OffsetOf(typeof(MovedFileRecord), "deleted").ToInt64();

            /// <summary>
            /// Reads a header at the current position and validates it. If a check fails, it moves
            /// one byte past where that header started and tries again, scanning until a header
            /// passes every check. Only the first failure of a scan is logged and counted in
            /// _errorsEncountered. On success the stream sits at the start of the path.
            /// </summary>
            private MdbStatus GetNextRecord()
            {
                try
                {
                    var resync = false;
                    var resyncStart = 0L;
                    
                    do
                    {
                        var currentPosition = _stream.Position;
                        // An empty read means the position was already at the end; a short read
                        // means fewer than 30 bytes remain, which cannot hold a header.
                        var data = _binReader.ReadBytes(Marshal.SizeOf(typeof(MovedFileRecord)));
                        if (data.Length == 0)
                        {
                            return MdbStatus.EndOfFile;
                        }
                        else if (data.Length != MovedFileRecordFixedSize)
                        {
                            Log.ErrorFormat("GetNextRecord: Only read {0} bytes. Actual fixed record size is {1} bytes", data.Length, MovedFileRecordFixedSize);
                            return MdbStatus.IsCorrupt;
                        }

                        // Pinning lets PtrToStructure copy the bytes into the struct in the
                        // machine's byte order, and the handle is freed right after the copy.
                        var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
                        _currentRecord = (MovedFileRecord)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(MovedFileRecord));
                        handle.Free();

                        // Example of a valid header: a 20-character path takes 40 bytes plus the
                        // 2-byte terminator, so pathLength is 42 and recordLength must be 72. Any
                        // recordLength outside 30 to 1054 fails here first.
                        if (_currentRecord.recordLength > MaxMovedFileRecordSize || _currentRecord.recordLength < Marshal.SizeOf(typeof(MovedFileRecord)))
                        {
                            // The record length is invalid.

                            if (!resync) Log.WarnFormat("GetNextRecord: Invalid recordLength {0} bytes at offset {1} (record {2})",
                                _currentRecord.recordLength, currentPosition, _recordCount);
                        }
                        else if (_currentRecord.reserved != MFR_RESERVED_ID1 &&
                                 _currentRecord.reserved != MFR_RESERVED_ID2)
                        {
                            // The reserved field is invalid.

                            if (!resync) Log.WarnFormat(
                                "GetNextRecord: Invalid reserved field {0} at offset {1} (record {2})",
                                _currentRecord.reserved, currentPosition, _recordCount);
                        }
                        else if (_currentRecord.pathLength < 2 || _currentRecord.pathLength - 2 < MinFileNameLen || _currentRecord.pathLength - 2 > MaxFileNameLen)
                        {
                            // The path length is invalid

                            if (!resync) Log.WarnFormat("GetNextRecord: Invalid pathLength field {0} at offset {1} (record {2})",
                                _currentRecord.pathLength, currentPosition, _recordCount);
                        }
                        else if (_currentRecord.recordLength != Marshal.SizeOf(typeof(MovedFileRecord)) + _currentRecord.pathLength)
                        {
                            // The lengths are inconsistent

                            if (!resync) Log.WarnFormat("GetNextRecord: Incorrect pathLength field {0} for recordLength {1} at offset {2} (record {3})",
                                _currentRecord.pathLength, _currentRecord.recordLength, currentPosition, _recordCount);
                        }
                        else if (((_currentRecord.deleted != 0 && _currentRecord.deleted != 1) || _currentRecord.branchID != 0))
                        {
                            // The deleted or branch ID values are incorrect

                            if (!resync) Log.WarnFormat("GetNextRecord: Incorrect sub-field values for record at offset {0} (record {1})",
                                currentPosition, _recordCount);
                        }
                        else
                        {
                            // Reached only after every check has passed. The logged skip is the
                            // distance from the first bad offset, so a bad header at 100 followed
                            // by a good one at 107 reports 7 bytes.
                            if (resync)
                            {
                                Log.InfoFormat("GetNextRecord: Re-aligned and continuing at offset {0} (skipped {1} bytes)", currentPosition, currentPosition - resyncStart);
                            }

                            return MdbStatus.Success;
                        }
                        
                        // Retry from the next byte, for example offset 101 after a bad header at
                        // 100; the bad bytes stay unchanged in the file.
                        _stream.Seek(currentPosition + 1, SeekOrigin.Begin);

                        // Only the first failure of a scan records its start and counts as one
                        // error, however many bytes are skipped.
                        if (!resync)
                        {
                            resyncStart = currentPosition;
                            _errorsEncountered++;                            
                        }

                        resync = true;
                        // This instance flag outlasts the call, so ProcessDatabase archives the
                        // file as failed.
                        _resync = true;

                    } while (true);
                }
                catch (Exception ex)
                {
                    // Any read, seek or conversion exception ends processing with Error instead of
                    // propagating.
                    Log.ErrorFormat("GetNextRecord: Error reading from stream : Exception {0}", ex);
                }

                return MdbStatus.Error;
            }

            /// <summary>
            /// Reads the current record's path starting at the current position and leaves the
            /// stream at the end of the record. Returns the full path under the mount path, or null
            /// when the path would leave it.
            /// </summary>
            private string ReadFullPath(int pathLength)
            {
                // This check applies the same bounds as GetNextRecord, to the path without its
                // terminator.
                if (pathLength < 2 || pathLength - 2 < MinFileNameLen || pathLength - 2 > MaxFileNameLen)
                {
                    Log.ErrorFormat("ReadFullPath: Invalid pathLength {0}!", pathLength);
                    return null;
                }

                // For pathLength 42 this reads 40 bytes, that is 20 UTF-16 characters, and the
                // next line steps over the 2-byte terminator without reading it.
                var data = _binReader.ReadBytes(pathLength - 2);

                _binReader.BaseStream.Seek(2, SeekOrigin.Current);
                // Encoding.Unicode decodes little-endian UTF-16. Forward slashes become
                // backslashes and the first three characters are dropped, so C:\Users\a.txt
                // becomes Users\a.txt. The minimum of 8 path bytes ensures at least 4 characters,
                // so Substring cannot go out of range.
                var stringData = Encoding.Unicode.GetString(data);
                var relativePath = stringData.Replace('/', '\\').Substring(3, stringData.Length - 3);

                if (!IsContainedRelativePath(relativePath))
                {
                    Log.ErrorFormat("ReadFullPath: Path '{0}' leaves the mount path (record {1})", relativePath, _recordCount);
                    _errorsEncountered++;
                    return null;
                }

                return _mountPath + relativePath;
            }

            /// <summary>
            /// Rejects any backslash-separated segment made only of dots and spaces, such as .., .
            /// or ". .", because such a segment could climb out of the mount path. Names like a..b
            /// pass, and empty segments from doubled separators are ignored.
            /// </summary>
            private static bool IsContainedRelativePath(string relativePath)
            {
                foreach (var segment in relativePath.Split('\\'))
                {
                    if (segment.Length > 0 && segment.Trim('.', ' ').Length == 0)
                    {
                        return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// Files are counted and, unless they end in .srd in any case, considered for deletion.
            /// Directories are counted and queued, and paths that exist as neither are only
            /// counted.
            /// </summary>
            private void ProcessRecord(string fullPath)
            {
                if (_fileInfoService.FileExists(fullPath))
                {
                    _fileCount++;

                    if (fullPath.EndsWith(".srd", StringComparison.OrdinalIgnoreCase))
                    {
                        // Do nothing for .srd files
                    }
                    else
                    {
                        ProcessFile(fullPath);
                    }
                }
                else if (_fileInfoService.DirectoryExists(fullPath))
                {
                    _directoryCount++;
                    ProcessDirectory(fullPath);
                }
                else
                {
                    _nonexistentCount++;
                }
            }

            private void ProcessFile(string filePath)
            {
                if (ShouldFileBeDeleted(filePath))
                {
                    DeleteFile(filePath);
                }
            }

            /// <summary>
            /// Returns true only when the file's current last write time, reduced by
            /// BigFileTimeToSmallTime, equals the recorded lastWriteTime. A last access time
            /// recognised as a delete token keeps the file, and a recorded lastWriteTime of 0 never
            /// matches. Any exception while reading the timestamps counts as an error and keeps the
            /// file.
            /// </summary>
            private bool ShouldFileBeDeleted(string fullPath)
            {
                try
                {
                    var lastAccessTime = _fileInfoService.LastAccessTime(fullPath);
                    var lastWriteTimeUtc = _fileInfoService.LastWriteTimeUtc(fullPath);

                    if (_deleteTokenService.TimeIsDeleteToken(lastAccessTime))
                    {
                        return false;
                    }

                    if (_currentRecord.lastWriteTime != 0)
                    {
                        var bigLastWriteTime = BigFileTimeToSmallTime(lastWriteTimeUtc);

                        if (_currentRecord.lastWriteTime == bigLastWriteTime)
                        {
                            _filesEligibleForDelete++;
                            return true;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.ErrorFormat("ShouldFileBeDeleted: Error accessing '{0}' : Exception {1}", fullPath, e.ToString());
                    _errorsEncountered++;
                }

                return false;
            }

            private static readonly DateTime UnixStartTimeUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            private static readonly long UnixEpochFileTimeUtc = UnixStartTimeUtc.ToFileTimeUtc();
            
            /// <summary>
            /// File-time ticks are 100 ns, so subtracting the epoch and dividing by 10,000,000
            /// gives whole seconds since the Unix epoch. For example, 1,000,000,000 ticks after the
            /// epoch gives 100. The uint cast keeps the low 32 bits.
            /// </summary>
            private static uint BigFileTimeToSmallTime(DateTime bigTime)
            {
                return (uint) ((bigTime.ToFileTimeUtc() - UnixEpochFileTimeUtc) / 10000000) & 0xFFFFFFFF;
            }

            /// <summary>
            /// Must run while the stream sits at the end of the current record, where ReadFullPath
            /// leaves it. For a 72-byte record at offset 1000 the position is 1072; seeking by 2 -
            /// 72 lands on 1002, the deleted byte, and then the original position is restored for
            /// the loop.
            /// </summary>
            private void SetCurrentRecordDeleted()
            {
                // seek back and write out a 1
                var originalPosition = _stream.Position;
                _stream.Seek(OffsetOfDeleted - _currentRecord.recordLength, SeekOrigin.Current);
                _binWriter.Write(1);
                _stream.Position = originalPosition;
            }

            /// <summary>
            /// Attributes are reset to Normal first so that a read-only flag does not block the
            /// delete. Failures are counted in _fileDeleteErrors and logged, never rethrown.
            /// </summary>
            private void DeleteFile(string filePath)
            {
                try
                {
                    _fileInfoService.FileSetAttributes(filePath, FileAttributes.Normal);                        
                    _fileInfoService.FileDelete(filePath);

                    _deletedFileCount++;

                    // Logging of each successful delete is opt-in through the layer setting.
                    if (_layerSettingsService.LogMoveFileDeletes != 0)
                    {
                        Log.InfoFormat("DeleteFile: Successfully deleted {0}", filePath);
                    }
                }
                catch (UnauthorizedAccessException e)
                {
                    _fileDeleteErrors++;
                    Log.ErrorFormat("DeleteFile {0} failed with an UnauthorizedAccessException\n{1}", filePath, e.Message);
                }
                catch (Exception e)
                {
                    _fileDeleteErrors++;
                    Log.ErrorFormat("DeleteFile {0} failed with exception\n{1}", filePath, e.ToString());
                }
            }


            /// <summary>
            /// AddFirst reverses record order: if A is recorded before A\B, the list holds A\B
            /// first, so the child is tried before its parent when ProcessDatabase walks the list.
            /// </summary>
            private void ProcessDirectory(string dirPath)
            {
                _dirsToCheckForRemoval.AddFirst(dirPath);
            }

            /// <summary>
            /// Uses the same attribute reset as DeleteFile. An IOException is counted as a
            /// non-empty directory and logged only when delete logging is on, while other failures
            /// count as delete errors; nothing is rethrown.
            /// </summary>
            private void DeleteDirectory(string dirPath)
            {
                try
                {
                    _fileInfoService.FileSetAttributes(dirPath, FileAttributes.Normal);

                    _fileInfoService.DirectoryDelete(dirPath);

                    _deletedDirectoryCount++;

                    if (_layerSettingsService.LogMoveFileDeletes != 0)
                    {
                        Log.InfoFormat("DeleteDirectory: Successfully deleted {0}", dirPath);
                    }
                }
                catch (UnauthorizedAccessException e)
                {
                    _directoryDeleteErrors++;
                    Log.ErrorFormat("DeleteDirectory {0} failed with an UnauthorizedAccessException\n{1}", dirPath, e.Message);
                }
                catch (IOException e)
                {
                    // This is likely due to a non-empty directory
                    _directoryNotEmptyErrors++;

                    if (_layerSettingsService.LogMoveFileDeletes != 0)
                    {
                        Log.WarnFormat("DeleteDirectory {0} failed with an IOException\n{1}", dirPath, e.Message);
                    }
                }
                catch (Exception e)
                {
                    _directoryDeleteErrors++;
                    Log.ErrorFormat("DeleteDirectory {0} failed with exception\n{1}", dirPath, e.ToString());
                }
            }
            
            /// <summary>
            /// Move the database file to .processed on success, or to a timestamped .failed file otherwise
            /// </summary>
            /// <param name="path"></param>
            /// <param name="success"></param>
            private void ArchiveDatabase(string path, bool success)
            {
                try
                {
                    string archivedPath;

                    if (success)
                    {
                        archivedPath = path + ".processed";
                        // Any earlier .processed file is deleted first so the move has a free
                        // target.
                        _fileInfoService.FileDelete(archivedPath);
                    }
                    else
                    {
                        // The suffix is local time in yyyyMMdd-HHmmss form.
                        archivedPath = $@"{path}.failed.{DateTime.Now:yyyyMMdd-HHmmss}";
                    }

                    // When the database never existed, nothing is moved.
                    if (_fileInfoService.FileExists(path))
                    {
                        _fileInfoService.FileMove(path, archivedPath);
                    }
                }

                catch (Exception e)
                {
                    // Archive failures are only logged, so they never reach the caller of
                    // ProcessDatabase.
                    Log.ErrorFormat("ArchiveDatabase {0} failed with exception\n{1}", path, e);
                }
            }
        }
    }
}
