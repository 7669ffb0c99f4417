/*
 * Extends BinaryReader with readers for the envelope field formats: little-endian 4-byte integers,
 * and arrays prefixed by a 4-byte or 1-byte length.
 */
using System.IO;

namespace CryptoIO {
    public class EnvelopeInputStream : BinaryReader {
        public EnvelopeInputStream(Stream stream) : base( stream ) { }

        public void SkipBytes(int bytes) {
            if( BaseStream.CanSeek ) {
				BaseStream.Seek( bytes, SeekOrigin.Current );
			} else {
				ReadBytes( bytes );
			}
        }

        /// <summary>
        /// Assembles the bytes lowest first, since C# evaluates operands left to right; bytes 2C 01
        /// 00 00 give 300. ReadByte throws at end of stream.
        /// </summary>
        public int ReadIntValue() {
            return ( ReadByte() & 0xFF ) + ( ( ReadByte() & 0xFF ) << 8 ) + ( ( ReadByte() & 0xFF ) << 16 ) + ( ( ReadByte() & 0xFF ) << 24 );
        }
		
        /// <summary>
        /// A negative prefix makes ReadBytes throw, and a stream that ends early yields a shorter
        /// array.
        /// </summary>
        public byte[] ReadBufIntSize()  {
            var size = ReadIntValue();
            return ReadBytes( size );
        }
		
        public byte[] ReadBufByteSize() {
            int size = ReadByte();
            return ReadBytes( size );
        }

        public byte[] ReadAllBytes() {
            using (var ms = new MemoryStream()) {
                var buffer = new byte[4096];
                int bytes;
                while ((bytes = Read(buffer, 0, buffer.Length)) != 0) {
                    ms.Write(buffer, 0, bytes);
                }
                return ms.ToArray();
            }
        }


    }
}
