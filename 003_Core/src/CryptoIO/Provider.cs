/*
 * Puts key-file handling and the signing, encryption, envelope-unpacking and symmetric operations
 * of the CSP library behind static methods. Each signing or encrypting method first calls
 * ConvertContToQL on the KeyItem with the password, then uses its ContBuf and CertBuf. The
 * envelope methods build blocks from EnvelopeDerFormat and add a USC prefix for USC certificates,
 * and GetOriginal reverses them through EnvelopeParser. The public methods catch every exception,
 * log it through ErrorLogger and return null, so null is their only failure signal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CSPLibNET;

namespace CryptoIO {
	/// <summary> Класс Provider расширяет класс Security, добавляя в него реализации подписи, шифрования и метки времени.
	/// Класс статичен. </summary>
	internal class Provider {
		/// <summary>
		/// Copies certificate and key files from the shared storage location into the certificate
		/// folder. On Android Q or later it reads through the external-directory calls instead of
		/// the path. An exception outside the .jks handling reaches the outer catch and stops the
		/// remaining files.
		/// </summary>
		public static void ImportKeys() {
			try {
				var sdcardPath = Core.Config.PlatformInfo.SdcardCertFolder;
				var certFolder = Core.Config.PlatformInfo.CertFolder;

				//Проверяем путь
				if( Core.Config.PlatformInfo.AndroidQorLater && sdcardPath == certFolder ) { return; }

				//Все ключи импортируем в папку Cert
				foreach( var file in ( Core.Config.PlatformInfo.AndroidQorLater
						? Core.Config.PlatformInfo.ExternalDirectoryGetFiles()
						: Core.Config.PlatformInfo.DirectoryGetFiles( sdcardPath, "*.*", false ) )
					.Where( s => s.EndsWith( ".cer", StringComparison.OrdinalIgnoreCase ) ||
							s.EndsWith( ".crt", StringComparison.OrdinalIgnoreCase ) ||
							s.EndsWith( ".zs2", StringComparison.OrdinalIgnoreCase ) ||
							s.EndsWith( ".sk", StringComparison.OrdinalIgnoreCase ) ||
							s.EndsWith( ".dat", StringComparison.OrdinalIgnoreCase ) ||
							s.EndsWith( ".jks", StringComparison.OrdinalIgnoreCase ) ) ) {
					// Only the file name is kept, so every file lands directly in the cert folder
					// and replaces any file of the same name.
					var newFile = Core.Config.PlatformInfo.PathCombine( certFolder, Core.Config.PlatformInfo.GetFileName( file ) );
					byte[] buff = Core.Config.PlatformInfo.AndroidQorLater
						? Core.Config.PlatformInfo.ExternalFileReadAllBytes( file )
						: Core.Config.PlatformInfo.FileReadAllBytes( file );

					// For a .jks file, each qualifying key certificate is also written out as
					// subjectKeyIdentifier.crt. The .jks itself is copied only when at least one
					// block was found and no exception occurred.
					if( file.EndsWith( ".jks", StringComparison.OrdinalIgnoreCase ) ) {
						try {
							//jks может содержать больше одного "Ключ-Сертификат"
							var pbKeyCertBlocks = CSP.GetPBKeyCerts( buff, true );
							if( pbKeyCertBlocks != null && pbKeyCertBlocks.Length > 0 ) {
								foreach( var keyCert in pbKeyCertBlocks ) {
									var info = CSP.GetCertificateInfo( keyCert );
									// Both bits 128 and 64 must be set: a keyUsage of 0xC0 or 0xE0
									// passes, while 0x80 alone is skipped.
									if( ( info.keyUsage & 192 ) != 192 ) { continue; }
									var newCertFile = Core.Config.PlatformInfo.PathCombine( certFolder, info.subjectKeyIdentifier + ".crt" );
									Core.Config.PlatformInfo.FileWriteAllBytes( newCertFile, keyCert );
								}
							} else {
								continue;
							} //pbKeyCertBlocks.Length
						} catch(Exception ex) {
							ErrorLogger.Log( ex );
							continue;
						}
					}

					Core.Config.PlatformInfo.FileWriteAllBytes( newFile, buff );
				} //перебор файлов
			} catch( Exception ex ) { ErrorLogger.Log( ex ); }
		}//меод импорта ключей

		/// <summary>
		/// Определяет тип контейнера ключей.
		/// </summary>
		/// <param name="data"> Данные</param>
		/// <returns>В случае неверных входных данных - возвращается pkASN. </returns>
		public static pkContainerType GetContainerType(byte[] data, string fileName) {
			// The .jks extension decides first, before any content check. Other data is matched by
			// its two-byte QL or BZ prefix, and anything else counts as ASN.
			if (fileName.EndsWith(".jks", StringComparison.OrdinalIgnoreCase)) {
				return pkContainerType.pkJKS;
			} else if (Envelope.CheckSignature(Envelope.QLB_PRIVATE_KEY, data)) {
				return pkContainerType.pkQLB;
			} else if (Envelope.CheckSignature(Envelope.BZ_PRIVATE_KEY, data)) {
				return pkContainerType.pkBZ;
			} else {
				return pkContainerType.pkASN;
			}
		}

		/// <summary>
		/// Maps each key file's path, as DirectoryGetFiles returns it, to its contents. Files that
		/// fail to read are left out without logging.
		/// </summary>
		public static Dictionary<string, byte[]> LoadKeyFiles(string keysPath) {
			var ret = new Dictionary<string, byte[]>();
			foreach( var fileName in Core.Config.PlatformInfo.DirectoryGetFiles( keysPath, "*.*", false )
				.Where( s => s.EndsWith( ".zs2", StringComparison.OrdinalIgnoreCase ) ||
						s.EndsWith( ".sk", StringComparison.OrdinalIgnoreCase ) ||
						s.EndsWith( ".dat", StringComparison.OrdinalIgnoreCase ) ||
						s.EndsWith( ".jks", StringComparison.OrdinalIgnoreCase ) ) ) {
				try {
					var keyFile = Core.Config.PlatformInfo.FileReadAllBytes( fileName );
					ret.Add( fileName, keyFile );
				} catch { }
			}
			return ret;
		}

		/// <summary>
		/// Загружает ключи подписи из заданной папки.
		/// </summary>
		/// <param name="keysDirPath"> Путь к папке с ключами. </param>
		public static List<KeyItem> LoadKeys(string keysDirPath, bool checkDates, bool signOnly) {
			var ret = new List<KeyItem>();
			// A missing folder yields an empty list, not an error.
			if( !Core.Config.PlatformInfo.DirectoryExists( keysDirPath ) ) return ret;

			var keysList = new List<KeyItem>();
			DateTime now = Core.SyncDate.SyncNow();
			//собрали
			foreach( var fileName in Core.Config.PlatformInfo.DirectoryGetFiles( keysDirPath, "*.*", false )
				.Where( s => s.EndsWith( ".cer", StringComparison.OrdinalIgnoreCase ) || s.EndsWith( ".crt", StringComparison.OrdinalIgnoreCase ) ) ) {
				try {
					byte[] certFile = Core.Config.PlatformInfo.FileReadAllBytes( fileName );
					// Files that cannot be read or turned into a KeyItem are skipped by the empty
					// catch below.
					var key = new KeyItem( certFile, fileName );
					if( signOnly && !key.CanSign ) continue;//только подписывающие

					if( checkDates ) {
						// Both ends are inclusive: a key is kept when DateTimeBeg <= now <=
						// DateTimeEnd, with now taken from SyncNow.
						if( DateTime.Compare( key.DateTimeBeg, now ) > 0 || DateTime.Compare( key.DateTimeEnd, now ) < 0 ) continue;//Даты неверные
					}
					// The first file with a given SubjectKeyId wins, in the order
					// DirectoryGetFiles returns them.
					if( keysList.Any( x => x.SubjectKeyId == key.SubjectKeyId ) ) continue;// ok уже был такой

					keysList.Add( key );
				}//end try
				catch { }//keysLoad

			}//загрузили
			foreach( var item in keysList ) ret.Add( item );
			return ret;
		}//Load

		/// <summary>
		/// Имитирует подпись стандартного конверта.
		/// </summary>
		/// <param name="data"> Подписываемые данные. </param>
		/// <param name="cert"> Сертификат подписывающей стороны. </param>
		/// <param name="sk"> Закрытый ключ подписывающей стороны. </param>
		/// <param name="pass"> Пароль доступа к секретному ключу. </param>
		/// <returns> Возвращает конверт с финальной подписью. </returns>
		public static byte[] SignData(byte[] data, ref KeyItem key, byte[] pass) {
			try {
				// Null inputs become an exception, so they are logged and return null like any
				// other failure.
				if( data == null || key == null || pass == null ) throw new Exception( "Wrong input parameter" );
				key.ConvertContToQL( pass );

				var blk = new SignBlock() { cert = key.CertBuf, data = data };
				blk.hash = CSP.HashBlockData( blk.data, blk.cert );//mod
				blk.sign = CSP.SignExternalData( blk.data, key.ContBuf, pass, blk.cert );
				var ret = blk.Encode();
				// USC certificates get USC_SIGN in front of the QLB_SIGN block; EnvelopeParser
				// strips that prefix before dispatch.
				if( key.IsUSCCertificate ) { ret = CryptoIO.Util.Concat( Envelope.USC_SIGN, ret ); }
				return ret;
			} catch( Exception ex ) { ErrorLogger.Log( ex ); }
			return null;
		}//sign

		/// <summary>
		/// Имитирует подпись стандартного конверта.
		/// </summary>
		/// <param name="data"> Подписываемые данные. </param>
		/// <param name="cert"> Сертификат подписывающей стороны. </param>
		/// <param name="sk"> Закрытый ключ подписывающей стороны. </param>
		/// <param name="pass"> Пароль доступа к секретному ключу. </param>
		/// <returns> Возвращает конверт с финальной подписью. </returns>
		public static byte[] SignDataUA1(byte[] data, ref KeyItem key, byte[] pass) {
			try {
				if( data == null || key == null || pass == null ) throw new Exception( "Wrong input parameter" );
				key.ConvertContToQL( pass );
				var blk = new SignBlock();
				blk.cert = key.CertBuf;
				blk.data = data;
				blk.hash = CSP.HashBlockData( blk.data, blk.cert );//mod
				blk.sign = CSP.SignExternalData( blk.data, key.ContBuf, pass, blk.cert );

				byte[] ret;
				var p7sBuff = CSP.SignData( data, key.ContBuf, pass, key.CertBuf ); //P7S подпись

				ret = null;
				// The result is UA1_SIGN, a 4-byte little-endian length and the PKCS#7 buffer. A
				// 1500-byte buffer gives 9 + 4 + 1500 = 1513 bytes.
				using( var ms = new MemoryStream( Envelope.UA1_SIGN.Length + 4 + p7sBuff.Length ) )
				using( var outp = new EnvelopeOutputStream( ms ) ) {
					outp.Write( Envelope.UA1_SIGN );
					outp.WriteIntValue( p7sBuff.Length );
					outp.Write( p7sBuff );

					ret = ms.ToArray();
				}
				return ret;
			} catch( Exception ex ) { ErrorLogger.Log( ex ); }
			return null;
		}//sign

		/// <summary>
		/// Подписывает данные алгоритмом ДСТУ 4145 в формате PKCS#7 (.p7s) . 
		/// </summary>
		public static byte[] SignP7S(byte[] data, ref KeyItem key, byte[] pass) {
			try {
				if( data == null || key == null || pass == null ) throw new Exception( "Wrong input parameter" );
				key.ConvertContToQL( pass );
				return CSP.SignData( data, key.ContBuf, pass, key.CertBuf );
			} catch( Exception ex ) { ErrorLogger.Log( ex ); }
			return null;
		}

		/// <summary>
		/// Подписывает внешние данные алгоритмом ДСТУ 4145 в формате PKCS#7. 
		/// </summary>
		public static byte[] SignExternalData(byte[] data, ref KeyItem key, byte[] pass) {
			try {
				if (data == null || key == null || pass == null) throw new Exception("Wrong input parameter");
				key.ConvertContToQL(pass);
				return CSP.SignExternalData(data, key.ContBuf, pass, key.CertBuf);
			} catch (Exception ex) { ErrorLogger.Log(ex); }
			return null;
		}

		/// <summary>
		/// Имитирует шифрование стандартного конверта.
		/// </summary>
		/// <param name="data"> Шифруемые данные. </param>
		/// <param name="cert"> Сертификат зашифровывающей стороны. </param>
		/// <param name="sk"> Закрытый ключ зашифровывающей стороны. </param>
		/// <param name="pass"> Пароль доступа к секретному ключу. </param>
		/// <param name="certRecipient"> Сертификат получателя. </param>
		public static byte[] EncryptData(byte[] data, ref KeyItem key, byte[] pass, byte[] certRecipient) {
			try {
				if( data == null || key == null || pass == null || certRecipient == null ) {
					throw new Exception( "Wrong input parameter" );
				}
				key.ConvertContToQL( pass );
				var blk = new CryptBlock();
				// Scheme 2 is stored in the block and also passed to the CSP call below.
				blk.encryptionScheme = 2;
				blk.cert = certRecipient;
				// The hash covers the plaintext, computed with the recipient certificate.
				blk.hash = CSP.HashBlockData( data, blk.cert );//mods
				blk.data = CSP.EncryptData( data, key.ContBuf, pass, blk.cert, null, blk.encryptionScheme );
				byte[] ret = blk.Encode();
				if( key.IsUSCCertificate ) { ret = CryptoIO.Util.Concat( Envelope.USC_CRYPT, ret ); }

				// The outer CERTCRYPT layer carries the sender's certificate. EnvelopeParser
				// records it and decrypts the inner crypt block with it instead of the recipient
				// certificate stored in that block.
				CertCryptBlock blkWrap = new CertCryptBlock( key.CertBuf, ret ); //всунули в CryptBlock
				return blkWrap.Encode();

			} catch( Exception ex ) { ErrorLogger.Log( ex ); }
			return null;
		}


		/// <summary>
		/// Зашифровывает данные в формает PKCS#7 (P7E).
		/// </summary>
		/// <param name="data"> Шифруемые данные. </param>
		/// <param name="cert"> Сертификат зашифровывающей стороны. </param>
		/// <param name="sk"> Закрытый ключ зашифровывающей стороны. </param>
		/// <param name="pass"> Пароль доступа к секретному ключу. </param>
		/// <param name="certRecipient"> Сертификат получателя. </param>
		public static byte[] EncryptDataP7E(byte[] data, ref KeyItem key, byte[] pass, byte[] certRecipient) {
			try {
				if( data == null || key == null || pass == null || certRecipient == null ) {
					throw new Exception( "Wrong input parameter" );
				}
				key.ConvertContToQL( pass );
				// Uses the same scheme 2 as the envelope variant, but returns the CSP output with
				// no envelope around it.
				return CSP.EncryptData( data, key.ContBuf, pass, certRecipient, null, 2 );
			} catch( Exception ex ) { ErrorLogger.Log( ex ); }
			return null;
		}

		/// <summary>
		/// Имитирует шифрование стандартного конверта.
		/// </summary>
		/// <param name="data"> Шифруемые данные. </param>
		/// <param name="cert"> Сертификат зашифровывающей стороны. </param>
		/// <param name="sk"> Закрытый ключ зашифровывающей стороны. </param>
		/// <param name="pass"> Пароль доступа к секретному ключу. </param>
		/// <param name="certRecipient"> Сертификат получателя. </param>
		/// <returns> Возвращает конверт с финальной подписью. </returns>
		public static byte[] EncryptData(byte[] data, byte[] cert, byte[] secretKey, byte[] pass, byte[] certRecipient) {
			try {
				if (data == null || cert == null || secretKey == null || pass == null || certRecipient == null) 
					throw new Exception("Wrong input parameter");
				// Builds a KeyItem from the raw certificate and secret key; a false SetCont
				// becomes an exception and so a null result.
				KeyItem key = new KeyItem(cert, "cert");
				if (!key.SetCont(secretKey, "sk")) throw new Exception("Wrong key pair");
				return EncryptData(data, ref key, pass, certRecipient);
			} catch (Exception ex) { ErrorLogger.Log(ex); }
			return null;
		}

		/// <summary>
		/// Имитирует распаковку и проверку сигнатуры конверта данных. 
		/// </summary>
		/// <param name="data"> Контейнер данных. </param>
		/// <param name="cert"> Сертификат подписи контейнера данных. </param>
		/// <param name="sk"> Закрытый ключ подписи контейнера данных. </param>
		/// <param name="pass"> Пароль доступа к секретному ключу. </param>
		/// <returns> Возвращает распакованные данные или <c> null </c> в случае неудачи. </returns>
		public static byte[] GetOriginal(byte[] data, ref KeyItem key, byte[] pass) {
			try {
				if( data == null || key == null || pass == null ) throw new Exception( "Wrong input parameter" );
				key.ConvertContToQL( pass );
				EnvelopeParser env = new EnvelopeParser( key.ContBuf, pass );
				byte[] res = env.Parse( data, false, false, false, false, null );
				// Nothing is kept and no cp1251 conversion is done. Any failed signature or
				// time-stamp check in any layer turns the result into null.
				if( !env.Verified ) throw new Exception( "Check signature error" );
				return res;
			} catch( Exception ex ) { ErrorLogger.Log( ex ); }
			return null;
		}

		/// <summary>
		/// Encrypts or decrypts with GOST 28147 gamming plus a MAC. The encrypted form is an 8-byte
		/// IV, then the ciphertext, then the MAC.
		/// </summary>
		public static byte[] Symmetric(byte[] data, bool encryption, byte[] key, byte[] seed) {
			try {
				if( data == null || key == null ) throw new Exception( "Wrong input parameter" );
				//для расшифровывания данных длина должна быть минимум 16
				if( ( encryption == false ) && ( data.Length < 16 ) )
					throw new Exception( "Wrong input parameter: data length wrong < 16" );
				byte[] res;
				byte[] key32;
				// With a seed, the key is the GOST 34.311 hash of the seed followed by the key.
				// Without one, the key is cut or zero-padded to 32 bytes: a 20-byte key gets 12
				// zero bytes, and a 40-byte key loses its last 8.
				if( seed != null ) {
					var hash = new CSPLibNET.Gost34311( null, null );
					hash.Update( seed, 0, seed.Length );
					hash.Update( key, 0, key.Length );
					key32 = hash.Final();
				} else {
					key32 = new byte[32];
					Array.Copy( key, 0, key32, 0, key.Length <= 32 ? key.Length : 32 );
				}
				if( encryption ) {
					var mac = new CSPLibNET.Gost28147MAC( null, key32 );
					// The MAC is taken over the plaintext, before encryption.
					mac.processBuffer( data, 0, data.Length );
					byte[] macBytes = CSPLibNET.Utils.toByteArray( mac.getMAC() );
					byte[] tmpIV = RandomGenerator.Instance.NextBytes( 8 );
					byte[] cache = new byte[tmpIV.Length + data.Length + macBytes.Length];
					Array.Copy( tmpIV, 0, cache, 0, tmpIV.Length );
					Array.Copy( data, 0, cache, tmpIV.Length, data.Length );
					// Gamming runs in place over the data region only, leaving the IV in clear at
					// the front.
					new CSPLibNET.Gost28147Gamming( null, key32, tmpIV ).processBuffer( cache, tmpIV.Length, data.Length );
					Array.Copy( macBytes, 0, cache, tmpIV.Length + data.Length, macBytes.Length );
					res = cache;
				} else {
					byte[] tmpIV = new byte[8];
					Array.Copy( data, 0, tmpIV, 0, tmpIV.Length );
					// Treats the last 8 bytes as the MAC; 40 input bytes give an 8-byte IV, 24
					// bytes of ciphertext and the MAC.
					byte[] enc = new byte[data.Length - tmpIV.Length - 8];
					Array.Copy( data, tmpIV.Length, enc, 0, enc.Length );
					new CSPLibNET.Gost28147Gamming( null, key32, tmpIV ).processBuffer( enc, 0, enc.Length );
					var mac = new CSPLibNET.Gost28147MAC( null, key32 );
					// Recomputes the MAC over the decrypted plaintext and compares it with the
					// trailer. A mismatch throws, which is logged and returns null.
					mac.processBuffer( enc, 0, enc.Length );
					if( !CSPLibNET.Utils.Equals( data, ( tmpIV.Length + enc.Length ), CSPLibNET.Utils.toByteArray( mac.getMAC() ), 0, 8 ) )
						throw new Exception( "Invalid MAC" );
					res = enc;
				}//else 
				return res;
			} catch( Exception ex ) { ErrorLogger.Log( ex ); }
			return null;
		}//метод

		/// <summary>
		/// Passes no seed, so the key is used directly, padded or truncated to 32 bytes.
		/// </summary>
		public static byte[] Symmetric(byte[] data, bool encryption, byte[] key) {
			return Symmetric( data, encryption, key, null );
		}
	} //класс
} //нэймспейс
