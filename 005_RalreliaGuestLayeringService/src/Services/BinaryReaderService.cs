/*
 * Wraps a BinaryReader over the file stream exposed by the given stream service and offers only
 * two operations, reading a count of bytes and closing. BaseStream returns the stream service
 * itself, not the raw stream.
 */
using System.IO;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    public class BinaryReaderService : IBinaryReaderService
    {
        private IFileStreamServiceLite _baseFileStreamService;
        private BinaryReader _baseBinaryReader;

        public BinaryReaderService(IFileStreamServiceLite baseFileStreamService)
        {
            _baseFileStreamService = baseFileStreamService;
            _baseBinaryReader = new BinaryReader(_baseFileStreamService.BaseFileStream);
        }

        /// <summary>
        /// BinaryReader owns the stream it was built on, so closing the reader also closes the
        /// service's underlying file stream.
        /// </summary>
        public void Close()
        {
            _baseBinaryReader.Close();
        }

        /// <summary>
        /// As BinaryReader.ReadBytes does, this returns fewer bytes than count when the end of the
        /// stream comes first.
        /// </summary>
        public byte[] ReadBytes(int count)
        {
            return _baseBinaryReader.ReadBytes(count);
        }

        public IFileStreamServiceLite BaseStream { get { return _baseFileStreamService; } }
    }
}
