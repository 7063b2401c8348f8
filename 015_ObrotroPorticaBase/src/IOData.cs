/*
 * Manages a growable byte buffer split into a header region at the front and a payload after it,
 * and serializes primitives, structs, strings and byte arrays into and out of that payload.
 * _headerSize is where the payload starts, _size is how many payload bytes are in use, and
 * BufferSize is the array length minus the header. Append overloads write at header plus size,
 * grow the array when short and advance _size; Extract overloads read at header plus a payload
 * offset and check it against _size. Integers are stored little-endian, and strings and byte
 * arrays carry a 4-byte length prefix.
 */
namespace Obrotro.Portica.Base
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Runtime.InteropServices;

    using Obrotro.Utils.Diagnostics;

    /// <summary>
    /// Main buffer structure which encoding various parameters. 
    /// </summary>
    public class IOData
    {
        #region Public Methods

        public IOData()
        {
            // Starts with the configured minimum capacity, no header and an empty payload.
            _array = new byte[TransportConfig.Instance.MinIODataBufferSize];
        }

        public IOData( int bufferSize )
        {
            // Smaller requests are raised to the configured minimum: 16 with a minimum of 64
            // allocates 64 bytes.
            _array = new byte[Math.Max( bufferSize, TransportConfig.Instance.MinIODataBufferSize )];
        }

        public IOData( byte[] array )
        {
            // Copies the array so later changes by the caller do not reach this buffer. The whole
            // copy counts as payload, with no header and no spare room.
            _array = ( byte[] )array.Clone();
            _size = array.Length;
        }
        /// <summary>
        /// Main purpose is to facilitate implicit array holding of ioData.
        /// The start index points past the header.
        /// </summary>
        /// <param name="array"></param>
        /// <param name="startIndex"></param>
        public void Get( out byte[] array, out int startIndex )
        {
            // Hands out the internal array itself, not a copy, so writes through it change this
            // buffer.
            array = _array;
            startIndex = _headerSize;
        }

        public byte[] GetArray()
        {
            return _array;
        }

        public int GetStartIndex()
        {
            return _headerSize;
        }

        /// <summary>
        /// Method returns array and startindex containing the buffer.
        /// This method will be useful when existing header of a message will
        /// be extended to include a new header. So header of a message can be parsed
        /// using this method.
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="array"></param>
        /// <param name="startIndex"></param>
        public void GetWithOffset( int offset, out byte[] array, out int startIndex )
        {
            // The offset is checked against BufferSize, the space after the header, not against
            // Size. With header 8 and array length 108, BufferSize is 100: offset 99 returns start
            // index 107 and offset 100 throws.
            if ( this.BufferSize > offset )
            {
                array = _array;
                startIndex = this._headerSize + offset;
            }
            else
            {
                throw new InvalidOperationException( "BufferSize <= offset" );
            }
        }

        public byte[] GetArrayWithOffset( int offset )
        {
            // Returns the same array as GetArray; only the bounds check differs, and
            // GetStartIndexWithOffset supplies the matching start index.
            if(this.BufferSize > offset)
            {
                return _array;
            }
            else
            {
                throw new InvalidOperationException( "BufferSize <= offset" );
            }
        }

        public int GetStartIndexWithOffset(int offset)
        {
            if ( this.BufferSize > offset )
            {
                return this._headerSize + offset;
            }
            else
            {
                throw new InvalidOperationException( "BufferSize <= offset" );
            }

        }

        /// <summary>
        /// This method is used in cases when ioData needs to be appended before it is 
        /// delivered to RegularIODataPool i.e network layer.
        /// </summary>
        /// <param name="array"></param>
        /// <param name="startIndex"></param>
        public void GetWithSizeOffset( out byte[] array, out int startIndex )
        {
            // The start index is the first free byte after the payload, where new data is
            // appended. It throws when the payload fills the buffer, so at least one byte is free
            // at that index; after writing there, IncrementSize records the new bytes.
            if ( this.BufferSize > this.Size )
            {
                array = _array;
                startIndex = this._headerSize + this._size;
            }
            else
            {
                throw new InvalidOperationException( "BufferSize <= Size" );
            }
        }
        /// <summary>
        /// This method is used in cases when ioData needs to be appended with new payload before it is 
        /// delivered to RegularIODataPool i.e network layer.
        /// </summary>
        public byte[] ArrayWithSizeOffset
        {
            get
            {
                if (this.BufferSize > this.Size )
                {
                    return _array;
                }
                else
                {
                    throw new InvalidOperationException( "BufferSize <= Size" );
                }
            }
        }
        /// <summary>
        /// This method is used in cases when ioData needs to be appended with new payload before it is 
        /// delivered to RegularIODataPool i.e network layer.
        /// </summary>
        public int StartIndexWithSizeOffset
        {
            get
            {

                if ( this.BufferSize > this.Size )
                {
                    return this._headerSize + this._size;
                }
                else
                {
                    throw new InvalidOperationException( "BufferSize <= Size" );
                }

            }
        }

        public int Size
        {
            set
            {
                // Size may reach BufferSize but not pass it. The bytes are only counted, never
                // cleared or written.
                if ( this.BufferSize >= value )
                {
                    _size = value;
                }
                else
                {
                    throw new InvalidOperationException( "BufferSize < value" );
                }
            }
            get
            {
                return _size;
            }
        }

        public void IncrementSize( int increment )
        {
            // With BufferSize 100 and Size 90, an increment of 10 gives 100, while 11 throws and
            // Size stays 90.
            if ( this.BufferSize >= this.Size + increment )
            {
                _size += increment;
            }
            else
            {
                throw new InvalidOperationException( "BufferSize < Size + increment" );
            }
        }

        public int HeaderSize
        {
            get
            {
                return _headerSize;
            }
        }

        /// <summary>
        /// Moves the payload start forward, turning the first increment bytes of the payload into
        /// header. With array 100, header 0 and size 30, an increment of 10 gives header 10, size
        /// 20 and BufferSize 90. The size drops to 0 when the payload is no longer than the
        /// increment.
        /// </summary>
        public void IncreaseHeaderSize( int increment )
        {
            int remaining = this.BufferSize;
            // If the increment exceeds the space after the header, the array grows by the
            // difference so the header fits. With array 100, header 0 and increment 120, the array
            // grows to 120, leaving BufferSize 0.
            if ( remaining < increment )
            {
                this.IncreaseBufferSize( increment - remaining );
            }

            if ( this.BufferSize < increment )
            {
                throw new InvalidOperationException( "BufferSize < increment" );
            }

            _headerSize += increment;

            if ( this._size > increment )
            {
                this._size -= increment;
            }
            else
            {
                this._size = 0;
            }
        }

        /// <summary>
        /// Moves the payload start back, returning decrement header bytes to the payload. With
        /// header 10 and size 20, a decrement of 10 gives header 0 and size 30. An empty payload
        /// stays empty, because Size only grows when it is above 0.
        /// </summary>
        public void DecreaseHeaderSize( int decrement )
        {
            if ( this.HeaderSize >= decrement )
            {
                this._headerSize -= decrement;
                if ( this._size > 0 )
                {
                    this._size += decrement;
                }

            }
            else
            {
                throw new InvalidOperationException( "HeaderSize < decrement" );
            }

        }

        public int BufferSize
        {
            // Only grows: a value at or below the current space after the header leaves the array
            // untouched. With header 8, array 72 and value 100, the array becomes 108, and
            // Array.Resize keeps the existing bytes.
            set
            {
                if ( this._array.Length >= this._headerSize )
                {
                    if ( value > this._array.Length - this._headerSize )
                    {
                        Array.Resize( ref _array, value + this._headerSize );
                    }
                }
                else
                {
                    throw new InvalidOperationException( "_array.Length < _headerSize" );
                }
            }
            get
            {
                if ( this._array.Length >= this._headerSize )
                {
                    return this._array.Length - this._headerSize;
                }
                else
                {
                    throw new InvalidOperationException( "_array.Length < _headerSize" );
                }
            }
        }
        /// <summary>
        /// Method increases the buffersize by using simple int increment. There is also an alternate approach
        /// to increase the buffer by incrementing continously. Ex - 1, 2, 4, 8, 16 ....
        /// </summary>
        /// <param name="increment"></param>
        public void IncreaseBufferSize( int increment )
        {
            // Adds increment bytes to the total array length and keeps the contents. Header and
            // size are unchanged, so every new byte is free space after the payload.
            Array.Resize( ref _array, _array.Length + increment );
        }

        public void GrowBufferSize( int growFactor )
        {
            // Accepts grow factors from 2 to 256.
            if ( growFactor <= 1 || growFactor > 256 )
            {
                throw new ArgumentOutOfRangeException( "growFactor" );
            }

            if (this._array.Length < this._headerSize)
            {
                throw new InvalidOperationException( "_array.Length < _headerSize" );
            }
            int currentBufferSize = _array.Length - _headerSize;
            // A buffer with no space after the header is left as it is, since multiplying 0 by the
            // factor still gives 0.
            if ( currentBufferSize > 0 )
            {
                int newBufferSize = currentBufferSize * growFactor;
                int maxBufferSize = TransportConfig.Instance.GrowLimitIODataBufferSize;
                // Capped at the configured limit. Example: 1000 bytes times 4 is 4000; with a
                // limit of 3000 the buffer becomes 3000 plus the header. A buffer already above
                // the limit keeps its current size.
                if ( newBufferSize >= maxBufferSize )
                {
                    newBufferSize = Math.Max( maxBufferSize, currentBufferSize );
                }
                Array.Resize( ref _array, newBufferSize + _headerSize );
            }
        }
        /// <summary>
        /// Method grows the buffer by the configured grow factor.
        /// </summary>
        public void GrowBufferSize()
        {
            int growFactor = TransportConfig.Instance.IODataBufferSizeGrowFactor;
            GrowBufferSize( growFactor );
        }
        public int AvailableSize
        {
            get
            {
                // Free bytes after the payload are the array length minus header minus size: array
                // 108, header 8 and size 30 give 70.
                int size = _headerSize + _size;
                if ( _array.Length >= size )
                {
                    return _array.Length - size;
                }
                else
                {
                    throw new InvalidOperationException( "array.Length < (_headerSize + _size)" );
                }
            }
        }

        public int GetSizeWithOffset( int offset )
        {
            // Payload bytes after the offset, clamped to 0: size 30 with offset 10 gives 20, with
            // offset 40 gives 0.
            if ( _size >= offset )
            {
                return _size - offset;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Copies the struct into unmanaged memory with Marshal.StructureToPtr and from there into
        /// the payload. The bytes therefore follow the marshalled layout of T, not the explicit
        /// little-endian encoding of the int and long overloads.
        /// </summary>
        public void Append<T>( T value ) where T : struct
        {
            var sizeOfType = 0;
            if ( typeof( T ).IsEnum )
            {
                // Enums are sized by their underlying integer type, so an int-based enum takes 4
                // bytes.
                sizeOfType = Marshal.SizeOf( Enum.GetUnderlyingType( typeof( T ) ) );
            }
            else
            {
                sizeOfType = Marshal.SizeOf( value );
            }

            if ( this.AvailableSize < sizeOfType )
            {
                // Growing by exactly the type size is enough, because the free space rises by
                // sizeOfType; the second check only guards that result.
                this.IncreaseBufferSize( sizeOfType );
            }

            if ( this.AvailableSize < sizeOfType )
            {
                throw new InvalidOperationException( "AvailableSize < sizeOfType" );
            }

            var data = new byte[sizeOfType];
            var ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.AllocHGlobal( sizeOfType );

                // fDeleteOld is false because freshly allocated memory holds no old contents to
                // free; types with reference fields need care.
                Marshal.StructureToPtr( value, ptr, false );
                Marshal.Copy( ptr, data, 0, sizeOfType );
            }
            finally
            {
                Marshal.FreeHGlobal( ptr );
            }

            data.CopyTo( _array, _headerSize + _size );
            _size += sizeOfType;
        }

        public void Append( int value )
        {
            var sizeOfType = 4; // Sizeof 32bit integer

            if ( this.AvailableSize < sizeOfType )
            {
                this.IncreaseBufferSize( sizeOfType );
            }

            if ( this.AvailableSize < sizeOfType )
            {
                throw new InvalidOperationException( "AvailableSize < sizeOfType" );
            }

            // Assumes little-endian
            for ( var i = 0; i < sizeOfType; i++ )
            {
                // Byte i takes bits i*8 to i*8+7, whatever the host byte order: 0x01020304 is
                // written as 04 03 02 01.
                _array[_headerSize + _size + i] = ( byte ) ( ( value >> ( i * 8 ) ) & 0xFF );
            }

            _size += sizeOfType;
        }

        public void Append( long value )
        {
            // Size of 64 bit integer
            var sizeOfType = 8;

            if ( this.AvailableSize < sizeOfType )
            {
                this.IncreaseBufferSize( sizeOfType );
            }

            if ( this.AvailableSize < sizeOfType )
            {
                throw new InvalidOperationException( "AvailableSize < sizeOfType" );
            }

            // Assumes little-endian
            for ( var i = 0; i < sizeOfType; i++ )
            {
                // The & 0xFF mask keeps only the low byte, so sign extension from shifting a
                // negative value does not matter: -1 becomes eight FF bytes.
                _array[_headerSize + _size + i] = ( byte ) ( ( value >> ( i * 8 ) ) & 0xFF );
            }

            _size += sizeOfType;
        }

        public void Append( String str )
        {
            // "ab" gives (2+1)*2 = 6, so the payload gains the prefix 6 followed by 61 00 62 00 00
            // 00, ten bytes in all. str.Length counts UTF-16 code units, which matches the two
            // bytes per unit of Encoding.Unicode.
            int sizeOfStringInBytes = ( str.Length + 1 ) * 2; // +1 for null termination character, *2 for sizeof(char) == 2

            // Checked before any write, so an oversized string leaves the buffer unchanged.
            if ( sizeOfStringInBytes > TransportConfig.Instance.MaxIODataSizeOfStringInBytes )
            {
                throw new ArgumentOutOfRangeException( "str" );
            }

            if ( this.AvailableSize < ( sizeOfStringInBytes + 4 ) ) // plus 4 for sizeOfStringInBytes serialization
            {
                // Grows by the whole encoded size plus the prefix at once, so the nested
                // Append(int) finds room and does not grow again.
                this.IncreaseBufferSize( sizeOfStringInBytes + 4 );
            }

            this.Append( sizeOfStringInBytes );
            byte[] data = Encoding.Unicode.GetBytes( str );
            // Array.Resize fills the two added bytes with zeros, and those form the UTF-16 null
            // terminator.
            Array.Resize( ref data, data.Length + 2 );  // null terminate

            // Copy data to bitstream
            Array.Copy( data, 0, _array, _headerSize + _size, data.Length );
            _size += sizeOfStringInBytes;
        }

        /// <summary>
        /// Writes a 4-byte length prefix and then the bytes; an empty array adds only the prefix 0.
        /// </summary>
        public void Append( byte[] data )
        {
            int sizeOfDataInBytes = data.Length;

            if ( sizeOfDataInBytes > TransportConfig.Instance.MaxIODataSizeOfDataInBytes )
            {
                throw new ArgumentOutOfRangeException( "data" );
            }

            if ( this.AvailableSize < ( sizeOfDataInBytes + 4 ) ) // plus 4 for sizeOfDataInBytes serialization
            {
                this.IncreaseBufferSize( sizeOfDataInBytes + 4 );
            }

            this.Append( sizeOfDataInBytes );
            // Copy data to bitstream
            if ( sizeOfDataInBytes > 0 )
                Array.Copy( data, 0, _array, _headerSize + _size, data.Length );

            _size += sizeOfDataInBytes;


        }

        public void Extract<T>( int offset, ref T value, ref int extractedSize ) where T : struct
        {
            var sizeOfType = 0;
            if ( typeof( T ).IsEnum )
            {
                sizeOfType = Marshal.SizeOf( Enum.GetUnderlyingType( typeof( T ) ) );
            }
            else
            {
                sizeOfType = Marshal.SizeOf( value );
            }

            // Offsets are relative to the payload start, and every read must end inside the used
            // payload. On failure, value and extractedSize are reset before the throw.
            if ( _size < ( offset + sizeOfType ) )
            {
                extractedSize = 0;
                value = default( T );
                throw new InvalidOperationException( "_size < offset + sizeOfType" );
            }
            else
            {
                extractedSize = sizeOfType;
            }

            IntPtr ptr = IntPtr.Zero;
            try
            {
                // Reverses Append<T>: the payload bytes are copied into unmanaged memory, and
                // PtrToStructure rebuilds the value from there.
                ptr = Marshal.AllocHGlobal( sizeOfType );

                var data = new byte[sizeOfType];
                Array.Copy( _array, _headerSize + offset, data, 0, sizeOfType );
                Marshal.Copy( data, 0, ptr, sizeOfType );
                value = ( T )Marshal.PtrToStructure( ptr, value.GetType() );
            }
            finally
            {
                Marshal.FreeHGlobal( ptr );
            }
        }

        public void Extract( int offset, ref int value, ref int extractedSize )
        {
            var sizeOfType = 4; // size of 32bit integer

            if ( _size < ( offset + sizeOfType ) )
            {
                extractedSize = 0;
                value = 0;
                throw new InvalidOperationException( "_size < offset + sizeOfType" );
            }
            else
            {
                extractedSize = sizeOfType;
            }

            // Assumes little-endian
            uint tmp = ( uint )0;
            for ( var i = 0; i < sizeOfType; i++ )
            {
                // Bytes 04 03 02 01 rebuild 0x01020304, and FF FF FF FF becomes -1 after the cast
                // to int.
                tmp |= ( uint )_array[_headerSize + offset + i] << ( i * 8 );
            }
            value = ( int )tmp;
        }

        public void Extract( int offset, ref long value, ref int extractedSize )
        {
            int sizeOfType = 8; // size of 64  integer

            if ( _size < ( offset + sizeOfType ) )
            {
                extractedSize = 0;
                value = 0;
                throw new InvalidOperationException( "_size < offset + sizeOfType" );
            }
            else
            {
                extractedSize = sizeOfType;
            }

            // Assumes little-endian
            ulong tmp = ( ulong )0;
            for ( int i = 0; i < sizeOfType; i++ )
            {
                // Eight FF bytes rebuild -1, the value Append(long) writes for -1.
                tmp |= ( ulong )_array[_headerSize + offset + i] << ( i * 8 );
            }
            value = ( long )tmp;
        }

        /// <summary>
        /// Reads a string written by Append(string) and reports the prefix plus the string bytes in
        /// extractedSize, so the caller can advance its offset. For "ab" at offset 0: prefix 6,
        /// offset becomes 4, bytes 8 and 9 are the zero terminator, 4 bytes decode to "ab", and
        /// extractedSize ends at 10.
        /// </summary>
        public void Extract( int offset, ref String str, ref int extractedSize )
        {
            str = "";
            extractedSize = 0;

            int sizeOfStringInBytes = 0;
            int sizeOfStringExtractedSize = 0;

            this.Extract( offset, ref sizeOfStringInBytes, ref sizeOfStringExtractedSize );
            if ( sizeOfStringExtractedSize != sizeof( Int32 ) )
            {
                throw new InvalidOperationException( "sizeOfStringExtractedSize != sizeof(int)" );
            }
            offset += sizeOfStringExtractedSize;
            extractedSize += sizeOfStringExtractedSize;

            // Bounds are checked before the terminator bytes are read, so those reads stay inside
            // the used payload once the prefix is at least 2.
            if ( _size < ( offset + sizeOfStringInBytes ) )
            {
                throw new InvalidOperationException( "_size < offset + sizeOfStringInBytes" );
            }

            if ( sizeOfStringInBytes > TransportConfig.Instance.MaxIODataSizeOfStringInBytes )
            {
                throw new InvalidOperationException( "sizeOfStringInBytes > Config.Instance.MaxIODataSizeOfStringInBytes" );
            }

            // An empty string is stored as its 2 terminator bytes, so a valid prefix is at least
            // 2.
            if ( sizeOfStringInBytes < 2 ) // i.e. extracting empty string
            {
                throw new InvalidOperationException( "sizeOfStringInBytes < sizeof(char)" );
            }

            // Check null string terminator
            if ( ( _array[_headerSize + offset + sizeOfStringInBytes - 2] != 0 )
                || ( _array[_headerSize + offset + sizeOfStringInBytes - 2 + 1] != 0 ) )
            {
                throw new InvalidOperationException( "serialized string not null terminated" );
            }

            byte[] data = new byte[sizeOfStringInBytes - 2]; // ignore null termination characters
            Array.Copy( _array, _headerSize + offset, data, 0, sizeOfStringInBytes - 2 );
            str = Encoding.Unicode.GetString( data );

            // Rejects a prefix that does not match the decoded length; an odd byte count always
            // fails here, because (length + 1) * 2 is even.
            if ( sizeOfStringInBytes != ( str.Length + 1 ) * 2 )
            {
                throw new InvalidOperationException( "sizeOfStringInBytes != (str.Length + 1) * sizeof(char)" );
            }

            extractedSize += sizeOfStringInBytes;
        }

        /// <summary>
        /// The caller's array must be non-null, since it is cleared first. After the checks the ref
        /// is resized to the prefix length, which hands the caller a new array when the length
        /// differs. A prefix of 3 yields a 3-byte array and extractedSize 7.
        /// </summary>
        public void Extract( int offset, ref byte[] data, ref int extractedSize )
        {
            Array.Clear( data, 0, data.Length );
            extractedSize = 0;

            int sizeOfDataInBytes = 0;
            int sizeOfDataExtractedSize = 0;

            this.Extract( offset, ref sizeOfDataInBytes, ref sizeOfDataExtractedSize );
            if ( sizeOfDataExtractedSize != sizeof( Int32 ) )
            {
                throw new InvalidOperationException( "sizeOfDataExtractedSize != sizeof(int)" );
            }
            offset += sizeOfDataExtractedSize;
            extractedSize += sizeOfDataExtractedSize;

            if ( _size < ( offset + sizeOfDataInBytes ) )
            {
                throw new InvalidOperationException( "_size < offset + sizeOfDataExtractedSize" );
            }

            if ( sizeOfDataInBytes > TransportConfig.Instance.MaxIODataSizeOfDataInBytes )
            {
                throw new InvalidOperationException( "sizeOfDataExtractedSize > Config.Instance.MaxIODataSizeODataInBytes" );
            }

            Array.Resize( ref data, sizeOfDataInBytes );

            if ( sizeOfDataInBytes > 0 )
                Array.Copy( _array, _headerSize + offset, data, 0, sizeOfDataInBytes );

            extractedSize += sizeOfDataInBytes;
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Holds header, payload and spare room, in that order. Any resize replaces it, so an array
        /// obtained through GetArray goes stale after growth.
        /// </summary>
        private byte[] _array;
        private int _size;
        /// <summary>
        /// Bytes reserved before the payload; every payload offset and start index is measured from
        /// here.
        /// </summary>
        private int _headerSize;

        #endregion
    }
}
