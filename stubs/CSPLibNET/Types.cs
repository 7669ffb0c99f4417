// Stand-in of the CSPLibNET crypto library: the data types it hands to its callers
// (certificate and request info, request block, error, hex codec, random source).
using System;
using System.Text;
using Org.BouncyCastle.Security;

namespace CSPLibNET {
	/// <summary> Данные владельца сертификата (или запроса). </summary>
	public class UASubjectInfo {
		public string address = "", DRFO = "", EDRPOU = "", email = "", givenName = "", commonName = "", province = "",
			organizationalUnitName = "", organizationName = "", postalCode = "", qualifier = "", locality = "",
			serialNumber = "", surname = "", tel = "", title = "";
	}

	/// <summary> Разобранный сертификат. </summary>
	public class UACertificateInfo {
		public string accessCaIssuers = "", accessCaRepository = "", accessOCSP = "", accessTimeStamping = "",
			authorityKeyIdentifier = "", crlDistributionPoints = "", currencyCode = "", issuer = "", issuerID = "",
			serialNumber = "", subjectKeyIdentifier = "", validAfter = "", validBefore = "";
		public DateTime? validAfterLocal, validBeforeLocal;
		public int amount, exponent, extKeyUsage, keyUsage;
		public bool basicConstraints, limitValue, qualified;
		public UASubjectInfo subject = new UASubjectInfo();
	}

	/// <summary> Данные запроса на сертификат. </summary>
	public class UARequestInfo {
		public int exponent, amount, keyUsage, extKeyUsage;
		public string currencyCode = "", subjectKeyIdentifier = "";
		public bool qualified, limitValue;
		public UASubjectInfo subject = new UASubjectInfo();
	}

	/// <summary> Запрос на сертификат (PKCS#10) и защищённый паролем ключ к нему. </summary>
	public class ContRequestBlock {
		public byte[] request;
		public byte[] cont;
	}

	/// <summary> Ошибка библиотеки; 1016 - неверный пароль. </summary>
	public class CryptoLibException : Exception {
		internal const int WrongPassword = 1016;
		private readonly int code;
		public CryptoLibException(int code, string message, Exception inner = null) : base(message, inner) { this.code = code; }
		public int getErrorCode() { return code; }
	}

	public static class Codec {
		public static string toHexString(byte[] data) {
			return data == null ? "" : Convert.ToHexString(data);
		}
	}

	/// <summary> Источник случайных байт библиотеки. </summary>
	public class Dstu4145Rng {
		private readonly SecureRandom random = new SecureRandom();
		public byte[] NextBytes(int length) {
			var ret = new byte[length];
			random.NextBytes(ret);
			return ret;
		}
	}

	public static class Utils {
		/// <summary> Имитовставка (два 32-битных слова) в байтах, младший байт первым. </summary>
		public static byte[] toByteArray(int[] words) {
			var ret = new byte[words.Length * 4];
			for (int i = 0; i < words.Length; i++) System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(ret.AsSpan(i * 4), words[i]);
			return ret;
		}

		public static bool Equals(byte[] a, int aOff, byte[] b, int bOff, int len) {
			if (a == null || b == null || a.Length < aOff + len || b.Length < bOff + len) return false;
			return a.AsSpan(aOff, len).SequenceEqual(b.AsSpan(bOff, len));
		}

		private static readonly Encoding Utf8Strict = new UTF8Encoding(false, true);

		/// <summary> Пароль как текст: вызывающие передают его в UTF-8 или в windows-1251. </summary>
		internal static char[] Chars(byte[] pass) {
			try {
				return Utf8Strict.GetString(pass ?? new byte[0]).ToCharArray();
			} catch (DecoderFallbackException) {
				Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
				return Encoding.GetEncoding(1251).GetString(pass).ToCharArray();
			}
		}
	}
}
