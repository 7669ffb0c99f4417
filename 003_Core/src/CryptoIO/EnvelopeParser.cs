/*
 * Peels nested envelope layers recursively. takeOffEnvelope strips an optional USC prefix and
 * picks a handler by signature. Each handler parses its block and calls takeOffEnvelope again on
 * the inner bytes until no signature matches. Signature and time-stamp checks can only clear the
 * flags that Parse sets to true, so Verified tells whether every check passed. lastSignCert
 * carries the certificate of the last sign or CERTCRYPT layer down to a crypt layer, where it
 * selects the decryption certificate.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace CryptoIO {
    public class EnvelopeParser {
        /// <summary>
        /// The container and password are handed to DecryptData for every crypt layer.
        /// </summary>
        private byte[] passBuff;
        private byte[] contBuff;
        /// <summary>
        /// Parse does not reset this, so a reused instance starts with the certificate left by the
        /// previous call.
        /// </summary>
        private byte[] lastSignCert;

        private bool keepSign;
        private bool keepTStamp;
        private bool keepTrans;
        private bool verifySign;
        private bool verifyTS;
        /// <summary>
        /// Caller-owned list that receives signer certificates. Each crypt, stamp or transportable
        /// layer empties it, so after parsing it holds only the signers met below the last such
        /// layer.
        /// </summary>
        private List<byte[]> certsSigns;

        public bool Verified { get { return verifySign && verifyTS; } }

        public EnvelopeParser(byte[] cont, byte[] pass) {
            this.passBuff = pass;
            this.contBuff = cont;
        }

        /// <summary>
        /// Распаковка и проверка сигнатуры (шифрование применяется как обратное)
        /// </summary>
        /// <param name="keepSign">Оставить конверт о подписи</param>
        /// <param name="keepTStamp">Оставить конверт о метке врем.</param>
        /// <param name="keepTrans">Оставить Transportable о метке врем.</param>
        /// <param name="toUTF8">перекодировать информационные данные из cp1251</param>
        /// <param name="certsSigns">сертификаты подписи, требуется true для keepSign</param>
        public byte[] Parse(byte[] data, bool keepSign, bool keepTStamp, bool keepTrans, bool toUTF8, List<byte[]> certsSigns) {
            this.keepSign = keepSign;
            this.keepTStamp = keepTStamp;
            this.keepTrans = keepTrans;
            this.certsSigns = certsSigns;

            verifySign = true;
            verifyTS = true;

            byte[] d = takeOffEnvelope( data );
            if( toUTF8 ) { d = Encoding.Convert( Encoding.GetEncoding( "windows-1251" ), Encoding.UTF8, d ); }
            return d;
        }

        /// <summary>
        /// Избавляет от одного слоя конверта
        /// </summary>
        protected byte[] takeOffEnvelope(byte[] buff) {
            if( buff == null ) { return buff; }

            byte[] data = buff;
            int envSignLen = 0;

            // Only one USC prefix is removed. For example, a 509-byte buffer led by the 9-byte
            // USC_SIGN leaves 500 bytes to dispatch.
            if( Envelope.CheckSignature( Envelope.USC_SIGN, data ) ) { envSignLen = Envelope.USC_SIGN.Length; } else if( Envelope.CheckSignature( Envelope.USC_CRYPT, data ) ) { envSignLen = Envelope.USC_CRYPT.Length; } else if( Envelope.CheckSignature( Envelope.USC_STAMP, data ) ) { envSignLen = Envelope.USC_STAMP.Length; }
            if( envSignLen > 0 ) {
                data = new byte[buff.Length - envSignLen];
                Array.Copy( buff, envSignLen, data, 0, data.Length );
            }
            // Data with no known signature is the innermost payload and is returned as is, which
            // ends the recursion.
            if( Envelope.CheckSignature( Envelope.QLB_SIGN, data ) ) {
                data = takeOffSign( data );
            } else if( Envelope.CheckSignature( Envelope.QLB_CRYPT, data ) ) {
                data = takeOffCrypted( data );
            } else if( Envelope.CheckSignature( Envelope.QLB_STAMP, data ) ) {
                data = takeOffTStamp( data );
            } else if( Envelope.CheckSignature( Envelope.ZPOSTTRANSPORTABLE, data ) ) {
                data = takeOffPostTransportable( data );
            } else if( Envelope.CheckSignature( Envelope.TRANSPORTABLE, data ) ) {
                data = takeOffTransportable( data );
            } else if( Envelope.CheckSignature( Envelope.CERTCRYPT, data ) ) {
                data = takeOffCertCrypt( data );
            }
            return data;
        }

        private byte[] takeOffSign(byte[] buff) {
            SignBlock blk = new SignBlock( buff ); //выделили подпись

            // Verifies blk.data while it is still wrapped, that is, the inner envelope bytes
            // exactly as signed, before they are unpacked.
            if( !CSPLibNET.CSP.VerifyExternalData( blk.data, blk.sign, blk.cert ) ) {
                verifySign = false;
            }
            lastSignCert = Util.GetClone( blk.cert );//запомним tmp
            if( certsSigns != null ) { certsSigns.Add( lastSignCert ); }
            byte[] ret = takeOffEnvelope( blk.data );
            // When the layer is kept, the block is rebuilt around the unwrapped inner data,
            // keeping the original sign, hash and cert.
            if( keepSign ) {
                blk.data = ret;
                ret = blk.Encode();
            }//заново соберем
            return ret;
        }

        private byte[] takeOffCertCrypt(byte[] buff) {
            CertCryptBlock blk = new CertCryptBlock( buff ); //выделили

            // The certificate is remembered so that an inner crypt layer decrypts with it;
            // Provider.EncryptData puts the sender's certificate here.
            lastSignCert = Util.GetClone( blk.cert );//запомним tmp
            return takeOffEnvelope( blk.data );
        }

        private byte[] takeOffTStamp(byte[] buff) {
            clearCertSigns();

            StampBlock blk = new StampBlock( buff );

			if( !CSPLibNET.CSP.CheckSignatureTSResponse( blk.ts, blk.cert ) ) {
				verifyTS = false;
            }

            byte[] ret = takeOffEnvelope( blk.data );
            if( keepTStamp ) {
                blk.data = ret;
                // Recomputes the hash over the new inner data, passing null for the certificate.
                blk.hash = CSPLibNET.CSP.HashBlockData( blk.data, null );
                ret = blk.Encode();
            }
            return ret;
        }

        private byte[] takeOffTransportable(byte[] buff) {
            clearCertSigns();

            TransportableBlock blk = new TransportableBlock( buff );

            byte[] ret = takeOffEnvelope( blk.data );
            if( keepTrans ) {
                blk.data = ret;
                ret = blk.Encode();
            }
            return ret;
        }

        private byte[] takeOffPostTransportable(byte[] buff) {
            clearCertSigns();

            ZPostTransportableBlock blk = new ZPostTransportableBlock( buff );

            // This layer is never kept, whatever keepTrans says.
            return takeOffEnvelope( blk.data );
        }

        private byte[] takeOffCrypted(byte[] buff) {
            clearCertSigns();

            CryptBlock blk = new CryptBlock( buff );

            // A certificate remembered from an outer sign or CERTCRYPT layer takes precedence. The
            // block's own certificate is used only when none was seen.
            byte[] certToDec = ( lastSignCert == null || lastSignCert.Length == 0 ) ? blk.cert : lastSignCert;
            byte[] ret = CSPLibNET.CSP.DecryptData( blk.data, contBuff, passBuff, certToDec, null );

            return takeOffEnvelope( ret );
        }

        private void clearCertSigns() {
            if( certsSigns != null ) { certsSigns.Clear(); }
        }
    }
}
