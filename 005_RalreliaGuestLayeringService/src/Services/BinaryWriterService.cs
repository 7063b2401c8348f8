/*
 * Wraps a BinaryWriter over the file stream exposed by the given stream service and offers only
 * two operations, writing single bytes and closing. BaseStream returns the stream service itself,
 * not the raw stream.
 */
using System.IO;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    public class BinaryWriterService : IBinaryWriterService
    {
        private IFileStreamServiceLite baseFileStreamService;
        private BinaryWriter baseBinaryWriter;

        public BinaryWriterService(IFileStreamServiceLite _baseFileStreamService)
        {
            baseFileStreamService = _baseFileStreamService;
            baseBinaryWriter = new BinaryWriter(baseFileStreamService.BaseFileStream);
        }

        public void Close()
        {
            // BinaryWriter owns the stream it was built on, so closing the writer also closes the
            // service's underlying file stream.
            baseBinaryWriter.Close();
        }

        public void Write(byte b)
        {
            // Writes one byte at the stream's current position and advances the position by one.
            baseBinaryWriter.Write(b);
        }

        public IFileStreamServiceLite BaseStream
        {
            get
            {
                return baseFileStreamService;
            }
        }
    }
}
