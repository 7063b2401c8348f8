/*
 * Finds and reads a per-id JSON file of layer Windows service definitions, and returns the
 * deserialized LayerWinServices or null. ReadLayerServiceFile builds the path and opens the file
 * through the native CreateFile wrapper. It wraps the handle in a stream from the file service,
 * copies the bytes, and turns them into text with the text converter. The JSON converter then
 * deserializes that text. Each failure stage returns null instead of throwing, so callers must
 * treat null as "no usable file".
 */
using System;
using System.IO;
using System.Reflection;
using log4net;
using Uni.Core.Contract.GuestServices;
using Uni.Core.Interfaces;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.LayeringService.Interfaces;
using IFileService = Uni.Core.Interfaces.IFileService;

namespace Ralrelia.Guest.LayeringService.Services
{
    public class LayerServiceFileReader : ILayerServiceFileReader
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        private readonly INativeMethods _nativeMethods;
        private readonly IJsonConverter _jsonConverter;
        private readonly IFileService _fileService;
        private readonly ITextConverterService _textConverterService;

        public LayerServiceFileReader(IFileService fileService,
            IJsonConverter jsonConverter, INativeMethods nativeMethods, ITextConverterService textConverterService)
        {
            _fileService = fileService;
            _nativeMethods = nativeMethods;
            _jsonConverter = jsonConverter;
            _textConverterService = textConverterService;
        }

        public LayerWinServices ReadLayerServiceFile(string rootPath, long id)
        {
            // rootPath is joined without a separator, so it must end in a backslash. Any '?' in it
            // becomes '.', so a "\\?\" prefix turns into "\\.\".
            var path = rootPath.Replace('?', '.') + @"Program Files\Ralrelia\Etc";

            // The id is written as uppercase hex after a P: id 255 gives "...\Etc\PFF.json".
            var fullName = string.Format("{0}\\P{1:X}.json", path, id);
            Log.DebugFormat("Looking for serivce layer file '{0}'", fullName);

            using (var fileHandle = _nativeMethods.CreateFile(fullName, FileAccess.Read, FileShare.Read, IntPtr.Zero, FileMode.Open, FileAttributes.Normal, IntPtr.Zero))
            {
                // A missing or unopenable file gives an invalid handle, and returning null here is
                // the normal no-file path.
                if (fileHandle.IsInvalid)
                    return null;

                using (var unmanagedStream = _fileService.GetFileStream(fileHandle, FileAccess.Read))
                {
                    Log.InfoFormat("Reading layer service file '{0}'", fullName);
                    // The buffer is sized once from the stream length and then filled one byte at
                    // a time.
                    var bytesRead = new Byte[unmanagedStream.Length];

                    try
                    {
                        for (int i = 0; i < bytesRead.Length; i++)
                        {
                            bytesRead[i] = (byte) unmanagedStream.ReadByte();
                        }
                    }
                    catch (Exception e)
                    {
                        Log.ErrorFormat("Could not read layer service file '{0}' - exception --> {1}", fullName, e);
                        return null;
                    }

                    string startInfoJson;
                    try
                    {
                        startInfoJson = _textConverterService.EncodeDefaultString(bytesRead);
                    }

                    catch (Exception e)
                    {
                        Log.ErrorFormat("Could not decode layer service file content - exception --> {0}", e);
                        return null;
                    }

                    Log.DebugFormat("Extracted from file: {0}", startInfoJson);

                    try
                    {
                        return _jsonConverter.Deserialize<LayerWinServices>(startInfoJson);
                    }

                    catch (Exception e)
                    {
                        Log.ErrorFormat("Could not deserialize json: {0}\nException --> {1}", startInfoJson, e);
                        return null;
                    }
                }
            }
        }
    }
}
