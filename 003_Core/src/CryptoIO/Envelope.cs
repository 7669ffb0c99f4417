/*
 * Holds the byte signatures that open each envelope layer and key container, and the format
 * constants written into encoded blocks. CheckSignature is how the parser and every block type
 * recognise a layer.
 */
using System;
using System.Text;

namespace CryptoIO {
	/// <summary> Различные сигнатуры </summary>
	public class Envelope {
		/// <summary>
		/// Uses the signature's own length as the comparison length, so each signature array
		/// decides how many bytes of buff are checked.
		/// </summary>
		public static bool CheckSignature(byte[] signature, byte[] buff) { return Util.Equals( signature, buff, signature.Length ); }

		/// <summary>
		/// 0 - много контекстов - может распарсить любой блок (устаревший конверт, без версии).
		/// 1 - только старые блоки,(устаревший конверт с версией.
		/// 2 - +новые блоки,+UA1_Sing,+ФизикПодпись.
		/// </summary>
		public const Int32 IS_CTX_MODEL = 0;
		/// <summary>
		/// 0 - для 8-биотного формата (первый байт - количество последующих байт для чтения длины)
		/// 1 - 32(integer)-битного формата 
		/// 2 - DER-format
		/// </summary>
		public const byte CSP_LIB_VER = 2;

		/// <summary>
		/// Each envelope signature ends with the zero byte from \0, so QLB_SIGN is 9 bytes long,
		/// and the block readers skip that full length.
		/// </summary>
		public static byte[] QLB_SIGN = Encoding.UTF8.GetBytes( "QLB_SIGN\0" );
		public static byte[] QLB_CRYPT = Encoding.UTF8.GetBytes( "QLB_CRYPT\0" );
		public static byte[] QLB_STAMP = Encoding.UTF8.GetBytes( "QLB_STAMP\0" );

		public static byte[] USC_SIGN = Encoding.UTF8.GetBytes( "USC_SIGN\0" );
		public static byte[] UA1_SIGN = Encoding.UTF8.GetBytes( "UA1_SIGN\0" );
		public static byte[] USC_CRYPT = Encoding.UTF8.GetBytes( "USC_CRYPT\0" );
		public static byte[] USC_STAMP = Encoding.UTF8.GetBytes( "USC_STAMP\0" );

		public static byte[] TRANSPORTABLE = Encoding.UTF8.GetBytes( "TRANSPORTABLE\0" );
		public static byte[] ZPOSTTRANSPORTABLE = Encoding.UTF8.GetBytes( "ZPOSTTRANSPORTABLE\0" );

		public static byte[] CERTCRYPT = Encoding.UTF8.GetBytes( "CERTCRYPT\0" );

		//ident code of	bz's private key 
		public static byte[] QLB_PRIVATE_KEY = Encoding.UTF8.GetBytes( "QL" ); //iit ql-key
		/// <summary>
		/// The key-container marks are two bytes with no terminating zero, unlike the envelope
		/// signatures above.
		/// </summary>
		public static byte[] BZ_PRIVATE_KEY = Encoding.UTF8.GetBytes( "BZ" ); //iit bz-key

		public static string IIT_ISSUER = "UA-39384476";
	}
}
