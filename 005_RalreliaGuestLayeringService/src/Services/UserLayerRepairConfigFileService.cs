/*
 * Reads a user layer repair config file as JSON into UserLayerRepairLayerRevisions and deletes
 * that file on request, doing all I/O through the injected file, text and JSON services. If
 * opening the file throws, it is logged as not found and null is returned. Failures after the file
 * opens are logged with the decoded text and rethrown. The class holds no state beyond the
 * services and a static logger.
 */
using Uni;
using Ralrelia.Guest.LayeringService.Interfaces;
using System;
using Uni.Core.Interfaces;
using Uni.Core.Contract.GuestServices;

namespace Ralrelia.Guest.LayeringService.Services
{
    public class UserLayerRepairConfigFileService : IUserLayerRepairConfigFileService
    {
        #region Fields
        private readonly IJsonConverter _jsonConverter;
        private readonly IFileService _fileService;
        private readonly ITextConverterService _textConverterService;
        #endregion

        #region Constructors
        public UserLayerRepairConfigFileService(
               IFileService fileService,
               IJsonConverter jsonConverter,
               ITextConverterService textConverterService)
        {
            this._fileService = fileService;
            this._jsonConverter = jsonConverter;
            this._textConverterService = textConverterService;
            Log.InfoFormat("UserLayerRepairConfigFileService starting");
        }
        #endregion // Constructors

        public UserLayerRepairLayerRevisions ReadRepairConfigFile(string repairConfigFile)
        {
            // Stays true until OpenRead returns, so the catch can tell a failed open (treated as
            // absent) from a failure while reading or parsing.
            var missing = true;
            // Declared outside the try so the catch can log whatever text was decoded; it is still
            // empty if the failure came before decoding.
            var rawtest = "";
            Log.InfoFormat("Looking for user layer repair config '{0}'", repairConfigFile);

            try
            {
                using (var stream = _fileService.OpenRead(repairConfigFile))
                {
                    missing = false;
                    Log.InfoFormat("Reading user layer repair config file '{0}'", repairConfigFile);
                    UserLayerRepairLayerRevisions retValue;
                    // The buffer is sized from stream.Length, so the stream must report its
                    // length.
                    var content = new byte[stream.Length];
                    for (int i = 0; i < content.Length; i++)
                    {
                        content[i] = (byte)stream.ReadByte();
                    }
                    Log.InfoFormat("Encoding repair config file ({0} bytes)", content.Length);
                    rawtest = _textConverterService.EncodeDefaultString(content);
                    Log.InfoFormat("Deserializing repair config file ({0} bytes)", rawtest.Length);
                    Log.DebugFormat("Extracted from file: {0}", rawtest);
                    retValue = this._jsonConverter.Deserialize<UserLayerRepairLayerRevisions>(rawtest);
                    // If LayerRevisions is null, the exception raised here goes to the catch with
                    // missing false, so it is logged and rethrown.
                    Log.InfoFormat("Found {0} revision elements in '{1}'", retValue.LayerRevisions.Length, repairConfigFile);
                    return retValue;
                }
            }
            catch (Exception ex)
            {
                if (missing == true)
                {
                    Log.InfoFormat("repair config file not found '{0}'", repairConfigFile);
                } else
                {
                    Log.ErrorFormat("repair config file could not be processed '{0}': {1}", repairConfigFile, ex.Message);
                    Log.ErrorFormat("rawtext: '{0}'", rawtest);
                    // A bare throw keeps the original exception and its stack trace.
                    throw;
                }
            }
            // Reached only when opening the file threw.
            return null;
        }

        public void RemoveRepairConfigFile(string repairConfigFile)
        {
            // Deletes only a file that exists and can be read; delete errors are logged and
            // swallowed, so callers never see them.
            if (_fileService.FileExistsAndCanRead(repairConfigFile))
            {
                Log.InfoFormat("deleting repair config file '{0}'", repairConfigFile);
                try
                {
                    _fileService.DeleteFile(repairConfigFile);
                }
                catch (Exception ex)
                {
                    Log.ErrorFormat("Could not delete {0}: {1}", repairConfigFile, ex.Message);
                }
            }
        }
        #region logging
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #endregion
    }
}
