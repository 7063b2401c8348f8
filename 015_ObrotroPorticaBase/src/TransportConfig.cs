/*
 * Holds one process-wide set of transport settings: sizing and limits for I/O data buffers, and
 * named-pipe message sizes, buffer sizes and instance count. The single object is built by the
 * static field initializer and handed out by Instance; the protected constructor leaves only
 * subclasses able to make more. Each setting starts from a private default constant, and the
 * setters store what they are given with no lock; only NPMaxNumberOfInstances checks its value.
 */
using System;

namespace Obrotro.Portica.Base
{
    public class TransportConfig
    {
        // static variable to hold Singleton instance
        private static TransportConfig _instance = new TransportConfig();

        private const int _defaultMinIODataBufferSize = 256;

        /// <summary>
        /// 33554432 is 32 × 1024 × 1024, twice the 16777216 (16 × 1024 × 1024) used for the two
        /// maximum data sizes below.
        /// </summary>
        private const int _defaultGrowLimitIODataBufferSize = 33554432;

        private const int _defaultIODataBufferSizeGrowFactor = 4;

        private const int _defaultMaxIODataSizeOfStringInBytes = 16777216;

        private const int _defaultMaxIODataSizeOfDataInBytes = 16777216;

        /// <summary>
        /// Client and server message sizes both default to 4096, half the 8192 pipe buffer sizes
        /// below.
        /// </summary>
        private const int _defaultNPServerConnectionMaxMessageSize = 4096;

        private const int _defaultNPClientConnectionMaxMessageSize = 4096;

        /// <summary>
        /// -1 lies outside the 1 to 254 range the setter enforces and is the one out-of-range value
        /// it still accepts.
        /// </summary>
        private const int _defaultNPMaxNumberOfInstances = -1;

        private const int _defaultNPExplicitMinNumberOfInstances = 1;

        private const int _defaultNPExplicitMaxNumberOfInstances = 254;

        private const int _defaultNPOutBufferSize = 8192;

        private const int _defaultNPInBufferSize = 8192;

        /// <summary>
        /// Each field starts at its matching default constant; the explicit minimum and maximum
        /// have no field and are read only by the NPMaxNumberOfInstances setter.
        /// </summary>
        private int _minIODataBufferSize = _defaultMinIODataBufferSize;

        private int _growLimitIODataBufferSize = _defaultGrowLimitIODataBufferSize;

        private int _ioDataBufferSizeGrowFactor = _defaultIODataBufferSizeGrowFactor;

        private int _maxIODataSizeOfStringInBytes = _defaultMaxIODataSizeOfStringInBytes;

        private int _maxIODataSizeOfDataInBytes = _defaultMaxIODataSizeOfDataInBytes;

        private int _npServerConnectionMaxMessageSize = _defaultNPServerConnectionMaxMessageSize;

        private int _npClientConnectionMaxMessageSize = _defaultNPClientConnectionMaxMessageSize;

        private int _npMaxNumberOfInstances = _defaultNPMaxNumberOfInstances;

        private int _npOutBufferSize = _defaultNPOutBufferSize;

        private int _npInBufferSize = _defaultNPInBufferSize;

        // private protected constructor prevents a default instance of this class from being created
        protected TransportConfig()
        {
        }
      
        // public static public member function (i.e. property) allows global access to singleton instance
        public static TransportConfig Instance
        {
            // Returns the same object on every call, so a setting changed through it is what all
            // later reads through Instance get.
            get
            {
                return _instance;
            }
        }

        public int MinIODataBufferSize
        {
            get
            {
                return _minIODataBufferSize;
            }

            set
            {
                // Stored as given with no range check, so zero or negative values are kept too, as
                // with every setter here but NPMaxNumberOfInstances.
                _minIODataBufferSize = value;
            }
        }

        public int GrowLimitIODataBufferSize
        {
            get
            {
                return _growLimitIODataBufferSize;
            }

            set
            {
                _growLimitIODataBufferSize = value;
            }
        }

        public int IODataBufferSizeGrowFactor
        {
            get
            {
                return _ioDataBufferSizeGrowFactor;
            }

            set
            {
                _ioDataBufferSizeGrowFactor = value;
            }
        }

        public int MaxIODataSizeOfStringInBytes
        {
            get
            {
                return _maxIODataSizeOfStringInBytes;
            }

            set
            {
                _maxIODataSizeOfStringInBytes = value;
            }
        }

        public int MaxIODataSizeOfDataInBytes
        {
            get
            {
                return _maxIODataSizeOfDataInBytes;
            }

            set
            {
                _maxIODataSizeOfDataInBytes = value;
            }
        }

        public int NPServerConnectionMaxMessageSize
        {
            get
            {
                return _npServerConnectionMaxMessageSize;
            }

            set
            {
                _npServerConnectionMaxMessageSize = value;
            }
        }

        public int NPClientConnectionMaxMessageSize
        {
            get
            {
                return _npClientConnectionMaxMessageSize;
            }

            set
            {
                _npClientConnectionMaxMessageSize = value;
            }
        }

        public int NPMaxNumberOfInstances
        {
            get
            {
                return _npMaxNumberOfInstances;
            }

            set
            {
                // Values from 1 to 254 are stored; outside that only -1 is allowed: 0 or 255
                // throws, while -1 passes because it equals the default.
                if (value < _defaultNPExplicitMinNumberOfInstances || value > _defaultNPExplicitMaxNumberOfInstances)
                {
                    if (value != _defaultNPMaxNumberOfInstances)
                    {
                        // The message is only the property name, and the stored value stays
                        // unchanged.
                        throw new InvalidOperationException(@"NPMaxNumberOfInstances");
                    }
                }

                _npMaxNumberOfInstances = value;
            }
        }

        public int NPOutBufferSize
        {
            get
            {
                return _npOutBufferSize;
            }

            set
            {
                _npOutBufferSize = value;
            }
        }

        public int NPInBufferSize
        {
            get
            {
                return _npInBufferSize;
            }

            set
            {
                _npInBufferSize = value;
            }
        }
    }
}
