/*
 * Packs and unpacks single envelope layers. Each block type starts with its signature from
 * Envelope, and its byte-array constructor reads the layout back only when that signature matches;
 * otherwise every field stays null. Encode writes the same layout through EnvelopeOutputStream and
 * the constructor reads it through EnvelopeInputStream, so the two must change in step. The sign,
 * crypt and stamp layouts share a header: signature, a 4-byte count of the bytes that follow it, a
 * 4-byte zero and the one-byte CSP_LIB_VER.
 */
using System.IO;
using System.Security.Cryptography;
using CSPLibNET;

namespace CryptoIO {
    /// <summary> Блок конверта с шифрованием </summary>
    public class CryptBlock {
        public byte[] cert;
        public byte[] data;
        public byte[] hash;
        public byte encryptionScheme;

        public CryptBlock() { }

        public CryptBlock(byte[] cert, byte[] data, byte[] hash, byte encryptionScheme) {
            this.cert = Util.GetClone( cert );
            this.data = Util.GetClone( data );
            this.hash = Util.GetClone( hash );
            this.encryptionScheme = encryptionScheme;
        }

        public CryptBlock(byte[] buf) {
            if( Envelope.CheckSignature( Envelope.QLB_CRYPT, buf ) ) {
				using (var ms = new MemoryStream( buf ))
				using (var inp = new EnvelopeInputStream( ms )) {
					// Skips the 9 header bytes after the signature: the 4-byte count, the 4-byte
					// zero and the version byte. The version value is not checked.
					inp.SkipBytes( Envelope.QLB_CRYPT.Length + 4 + 1 + 4 );
					cert = inp.ReadBufIntSize(); //cert
					hash = inp.ReadBufByteSize(); //hash
					encryptionScheme = inp.ReadByte(); //len
					// Skips the 4-byte zero that Encode writes with Write(0).
					inp.SkipBytes( 4 );
					data = inp.ReadBufIntSize(); //data
				}
            }
        }

        public byte[] Encode() {
            // Counts every byte after the count field: 4-byte zero, version byte, 4+cert, 1+hash,
            // scheme byte, 4-byte zero and 4+data, which is 19 plus the three lengths. A 300-byte
            // cert, 32-byte hash and 100-byte data give 451.
            int val = 9 + cert.Length + 1 + hash.Length + 1 + 4 + 4 + data.Length;
            using (var ms = new MemoryStream( Envelope.QLB_CRYPT.Length + 4 + val ))
			using (var outp = new EnvelopeOutputStream( ms )) {
				outp.Write( Envelope.QLB_CRYPT );
				outp.WriteIntValue( val ); // long val
				outp.WriteIntValue( 0 );
				outp.Write( Envelope.CSP_LIB_VER );
				outp.WriteBufIntSize( cert ); //cert
				outp.WriteBufByteSize( hash ); //len
				outp.Write( encryptionScheme ); //len
				// The int literal selects BinaryWriter's 4-byte overload, producing the zero field
				// that the parser skips.
				outp.Write( 0 );
				outp.WriteBufIntSize( data ); //data

				return ms.ToArray();
			}
        }
    }

    /// <summary> Блок конверта с подписью </summary>
    public class SignBlock {
        public byte[] cert;
        public byte[] sign;
        public byte[] data;
        public byte[] hash;

        public SignBlock() { }

        public SignBlock(byte[] cert, byte[] sign, byte[] data, byte[] hash) {
            this.cert = Util.GetClone( cert );
            this.sign = Util.GetClone( sign );
            this.data = Util.GetClone( data );
            this.hash = Util.GetClone( hash );
        }

        public SignBlock(byte[] buf) {
            if( Envelope.CheckSignature( Envelope.QLB_SIGN, buf ) ) {
				using (var ms = new MemoryStream( buf ))
				using (var inp = new EnvelopeInputStream( ms )) {
					// Skips the count, the zero field and the version byte that follow the
					// signature, 9 bytes in all.
					inp.SkipBytes( Envelope.QLB_SIGN.Length + 4 + 1 + 4 ); //sign + val.length + csp_ver + cert.length
					cert = inp.ReadBufIntSize(); //cert
					hash = inp.ReadBufByteSize(); //hash
					// Skips the 4-byte zero written between the hash and the signature.
					inp.SkipBytes( 4 );
					sign = inp.ReadBufIntSize(); //sign
					data = inp.ReadBufIntSize(); //data
				}
            }
        }

        public byte[] Encode() {
            // Bytes after the count field are 22 plus the lengths of cert, hash, sign and data. A
            // 300-byte cert, 32-byte hash, 64-byte sign and 10-byte data give 428.
            int val = 9 + cert.Length + 1 + hash.Length + 4 + 4 + sign.Length + 4 + data.Length;
            using (var ms = new MemoryStream( Envelope.QLB_SIGN.Length + 4 + val ))
			using (var outp = new EnvelopeOutputStream( ms )) {
				outp.Write( Envelope.QLB_SIGN );
				outp.WriteIntValue( val ); // long val
				outp.WriteIntValue( 0 );
				outp.Write( Envelope.CSP_LIB_VER );
				outp.WriteBufIntSize( cert ); //cert
				outp.WriteBufByteSize( hash ); //len
				outp.Write( 0 );
				outp.WriteBufIntSize( sign ); //sign
				outp.WriteBufIntSize( data ); //data

				return ms.ToArray();
			}
        }
    }

    /// <summary> Блок конверта о шифровании BOX сертификатов </summary>
    public class CertCryptBlock {
        public byte[] cert;
        public byte[] data;

        public CertCryptBlock() { }

        public CertCryptBlock(byte[] cert, byte[] data) {
            this.cert = Util.GetClone( cert );
            this.data = Util.GetClone( data );
        }

        /// <summary>
        /// This layout has no count, zero or version fields. The certificate follows the signature
        /// directly, and the data has no length prefix and runs to the end of the buffer.
        /// </summary>
        public CertCryptBlock(byte[] buf) {
            if( Envelope.CheckSignature( Envelope.CERTCRYPT, buf ) ) {
				using( var ms = new MemoryStream( buf ) )
				using( var inp = new EnvelopeInputStream( ms ) ) {
					inp.SkipBytes( Envelope.CERTCRYPT.Length );
					cert = inp.ReadBufIntSize(); //cert
					data = inp.ReadAllBytes();
				}
            }
        }

        public byte[] Encode() {
			using (var ms = new MemoryStream(Envelope.CERTCRYPT.Length + 4 + cert.Length + data.Length ))
			using( var outp = new EnvelopeOutputStream( ms ) ) {
				outp.Write( Envelope.CERTCRYPT );
				outp.WriteBufIntSize( cert ); //cert
				outp.Write( data );

				return ms.ToArray();
			}
        }
    }

    /// <summary> Блок конверта с меткой времени </summary>
    public class StampBlock {
        public byte[] cert;
        public byte[] ts;
        public byte[] hash;
        public byte[] data;


        public StampBlock(byte[] cert, byte[] ts, byte[] hash, byte[] data) {
            this.cert = Util.GetClone( cert );
            this.ts = Util.GetClone( ts );
            this.hash = Util.GetClone( hash );
            this.data = Util.GetClone( data );
        }

        public StampBlock(byte[] buf) {
            if( Envelope.CheckSignature( Envelope.QLB_STAMP, buf ) ) {
				using( var ms = new MemoryStream( buf ) )
				using( var inp = new EnvelopeInputStream( ms ) ) {
					// Skips the count, the zero field and the version byte. Unlike the sign and
					// crypt blocks, the hash comes first here, ahead of the certificate.
					inp.SkipBytes( Envelope.QLB_STAMP.Length + 4 + 1 + 4 ); //stamp + val.length + csp_ver + hash.length
					hash = inp.ReadBufByteSize(); //hash
					cert = inp.ReadBufIntSize(); //cert
					ts = inp.ReadBufIntSize(); //ts
					data = inp.ReadBufIntSize(); //data
				}
            }
        }

        public byte[] Encode() {
            // The count is 18 plus the four lengths: zero field 4, version 1, hash prefix 1, and a
            // 4-byte prefix each for cert, ts and data.
            int val = 4 + 1 + 1 + hash.Length + 4 + cert.Length + 4 + ts.Length + 4 + data.Length;
			using (var ms = new MemoryStream(Envelope.QLB_STAMP.Length + 4 + 1 + 1 + hash.Length + 4 + cert.Length + 4 + ts.Length + 4 + data.Length))
			using( var outp = new EnvelopeOutputStream( ms ) ) {
				outp.Write( Envelope.QLB_STAMP );
				outp.WriteIntValue( val ); // long val
				outp.WriteIntValue( 0 );
				outp.Write( Envelope.CSP_LIB_VER );
				outp.WriteBufByteSize( hash ); //len
				outp.WriteBufIntSize( cert ); //cert
				outp.WriteBufIntSize( ts ); //ts
				outp.WriteBufIntSize( data ); //data

				return ms.ToArray();
			}
        }
    }

    /// <summary>
    /// Wraps data behind a length-prefixed header, with the data unprefixed to the end of the
    /// buffer. The signature comes from GetSignature, so a subclass reuses the layout under another
    /// signature.
    /// </summary>
    public class TransportableBlock {
        public byte[] header;
        public byte[] data;

        public TransportableBlock() { }

        public TransportableBlock(byte[] header, byte[] data) {
            this.header = Util.GetClone( header );
            this.data = Util.GetClone( data );
        }

        public TransportableBlock(byte[] buf) {
            // GetSignature is virtual, and C# dispatches it to the override even from the base
            // constructor. A ZPostTransportableBlock therefore parses against its own signature.
            if( Envelope.CheckSignature( GetSignature(), buf ) ) {
				using( var ms = new MemoryStream( buf ) )
				using( var inp = new EnvelopeInputStream( ms ) ) {
					inp.SkipBytes( GetSignature().Length );
					header = inp.ReadBufIntSize();
					data = inp.ReadAllBytes();
				}
            }
        }

        public byte[] Encode() {
			using (var ms = new MemoryStream(GetSignature().Length + 4 + header.Length + 4 + data.Length))
			using( var outp = new EnvelopeOutputStream( ms ) ) {
				outp.Write( GetSignature() );
				outp.WriteBufIntSize( header );
				outp.Write( data );

				return ms.ToArray();
			}
        }

        protected virtual byte[] GetSignature() {
            return Envelope.TRANSPORTABLE;
        }
    }

    /// <summary>
    /// Same layout as TransportableBlock; only GetSignature differs.
    /// </summary>
    public class ZPostTransportableBlock : TransportableBlock {
        public ZPostTransportableBlock() { }
        public ZPostTransportableBlock(byte[] header, byte[] data) : base( header, data ) { }
        public ZPostTransportableBlock(byte[] buf) : base( buf ) { }

        protected override byte[] GetSignature() {
            return Envelope.ZPOSTTRANSPORTABLE;
        }
    }
}
