/*
 * Extends BinaryWriter with writers that mirror the field formats read by EnvelopeInputStream.
 */
using System;
using System.IO;
using System.Text;

namespace CryptoIO {
    public class EnvelopeOutputStream : BinaryWriter {
        public EnvelopeOutputStream(Stream stream) : base( stream ) { }

        /// <summary>
        /// Writes little-endian, lowest byte first, matching ReadIntValue; 300 becomes 2C 01 00 00.
        /// </summary>
        public void WriteIntValue(int val) {
            Write( (byte)val );
            Write( (byte)( val >> 8 ) );
            Write( (byte)( val >> 16 ) );
            Write( (byte)( val >> 24 ) );
        }
		
        public void WriteBufIntSize(byte[] data)  {
            WriteIntValue( data.Length );
            Write( data );
        }
		
        public void WriteStrIntSize(String data) {
            var bytes = Encoding.UTF8.GetBytes( data );

            // The prefix counts the trailing zero byte, so "ab" is written as 03 00 00 00 61 62
            // 00.
            WriteIntValue( bytes.Length + 1 );
            Write( bytes );
            Write( NullByte );
        }
		
        public void WriteBufByteSize(byte[] data) {
            // Only the low 8 bits of the length are stored, so the prefix matches the data only
            // for arrays of at most 255 bytes.
            Write( (byte)( data.Length ) );
            Write( data );
        }

        private static byte[] NullByte = new byte[1];
    }
}
