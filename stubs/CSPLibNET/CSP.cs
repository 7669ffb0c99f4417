// Stand-in of the CSPLibNET crypto library (DSTU 4145 / GOST / CAdES / key containers), built on
// BouncyCastle. BouncyCastle has no DSTU 4145 signer: keys are ECDSA on P-256 and signatures are
// ECDSA with SHA-256 (CMS). Key containers are password-protected PKCS#12 files (.dat/.pfx);
// a single key is a password-protected PKCS#8 block (EncryptedPrivateKeyInfo). IIT vendor
// containers and the old "BZ" containers cannot be converted and throw CryptoLibException.
// DRFO/EDRPOU are read from the certificate's subject directory attributes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X509.Qualified;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;

namespace CSPLibNET {
	public static class CSP {
		private const string OidDRFO = "1.2.804.2.1.1.1.11.1.4.1.1";
		private const string OidEDRPOU = "1.2.804.2.1.1.1.11.1.4.2.1";
		private const string PbeAlgorithm = "PBEwithSHA-1and3-keyTripleDES-CBC";
		private static readonly SecureRandom Random = new SecureRandom();

		#region Сертификаты

		public static UACertificateInfo GetCertificateInfo(byte[] cert) {
			var c = ReadCert(cert);
			var ret = new UACertificateInfo {
				issuer = c.IssuerDN.ToString(),
				issuerID = First(c.IssuerDN, X509Name.SerialNumber),
				serialNumber = c.SerialNumber.ToString(16).ToUpperInvariant(),
				validAfter = c.NotBefore.ToString("yyyy-MM-dd HH:mm:ss"),
				validBefore = c.NotAfter.ToString("yyyy-MM-dd HH:mm:ss"),
				validAfterLocal = c.NotBefore.ToLocalTime(),
				validBeforeLocal = c.NotAfter.ToLocalTime(),
				keyUsage = KeyUsageBits(c.GetKeyUsage()),
				basicConstraints = c.GetBasicConstraints() >= 0,
				subject = ReadSubject(c.SubjectDN, Ext(c, X509Extensions.SubjectDirectoryAttributes))
			};
			var ski = Ext(c, X509Extensions.SubjectKeyIdentifier);
			if (ski != null) ret.subjectKeyIdentifier = Codec.toHexString(Asn1OctetString.GetInstance(ski).GetOctets());
			var aki = Ext(c, X509Extensions.AuthorityKeyIdentifier);
			if (aki != null) ret.authorityKeyIdentifier = Codec.toHexString(AuthorityKeyIdentifier.GetInstance(aki).GetKeyIdentifier());
			foreach (var oid in new[] { X509Extensions.AuthorityInfoAccess, X509Extensions.SubjectInfoAccess }) {
				var aia = Ext(c, oid);
				if (aia == null) continue;
				foreach (var ad in Asn1Sequence.GetInstance(aia).Cast<Asn1Encodable>().Select(AccessDescription.GetInstance)) {
					string url = ad.AccessLocation.Name.ToString();
					switch (ad.AccessMethod.Id) {
						case "1.3.6.1.5.5.7.48.1": ret.accessOCSP = url; break;
						case "1.3.6.1.5.5.7.48.2": ret.accessCaIssuers = url; break;
						case "1.3.6.1.5.5.7.48.3": ret.accessTimeStamping = url; break;
						case "1.3.6.1.5.5.7.48.5": ret.accessCaRepository = url; break;
					}
				}
			}
			var crl = Ext(c, X509Extensions.CrlDistributionPoints);
			if (crl != null)
				ret.crlDistributionPoints = CrlDistPoint.GetInstance(crl).GetDistributionPoints()
					.Select(p => p.DistributionPointName?.Name).OfType<GeneralNames>()
					.SelectMany(n => n.GetNames()).Select(n => n.Name.ToString()).FirstOrDefault() ?? "";
			var qc = Ext(c, X509Extensions.QCStatements);
			if (qc != null) {
				ret.qualified = true;
				foreach (var st in Asn1Sequence.GetInstance(qc).Cast<Asn1Encodable>().Select(QCStatement.GetInstance))
					if (st.StatementId.Equals(EtsiQCObjectIdentifiers.IdEtsiQcsLimitValue)) {
						var mv = MonetaryValue.GetInstance(st.StatementInfo);
						ret.limitValue = true;
						ret.currencyCode = mv.Currency.IsAlphabetic ? mv.Currency.Alphabetic : mv.Currency.Numeric.ToString();
						ret.amount = mv.Amount.IntValue;
						ret.exponent = mv.Exponent.IntValue;
					}
			}
			return ret;
		}

		/// <summary> Сертификаты из хранилища JKS (целостность не проверяется: пароль не нужен). </summary>
		public static byte[][] GetPBKeyCerts(byte[] jks, bool skipIntegrity) {
			var store = new JksStore();
			store.Load(new MemoryStream(jks), null);
			return store.Aliases.Select(a => store.GetCertificate(a) ?? store.GetCertificateChain(a)?.FirstOrDefault())
				.Where(c => c != null).Select(c => c.GetEncoded()).ToArray();
		}

		/// <summary> Открывает хранилище JKS паролем; Export даёт PKCS#12 с тем же паролем. </summary>
		public static PBKey LoadPBKey(byte[] jks, byte[] pass) {
			var store = new JksStore();
			var p = Utils.Chars(pass);
			try {
				store.Load(new MemoryStream(jks), p);
			} catch (Exception ex) { throw new CryptoLibException(CryptoLibException.WrongPassword, "JKS: wrong password", ex); }
			var p12 = new Pkcs12StoreBuilder().Build();
			foreach (var alias in store.Aliases.Where(store.IsKeyEntry))
				p12.SetKeyEntry(alias, new AsymmetricKeyEntry(store.GetKey(alias, p)),
					store.GetCertificateChain(alias).Select(c => new X509CertificateEntry(c)).ToArray());
			return new PBKey(p12, pass);
		}

		#endregion

		#region Контейнеры ключей

		public static int PfxGetFileCount(byte[] pfx, byte[] pass, int type) {
			return KeyAliases(LoadPfx(pfx, pass)).Count;
		}

		/// <summary> Ключ номер index из PKCS#12 в виде отдельного контейнера с тем же паролем. </summary>
		public static byte[] PfxGetFile(byte[] pfx, byte[] pass, int type, int index) {
			var store = LoadPfx(pfx, pass);
			return EncryptKey(store.GetKey(KeyAliases(store)[index]).Key, pass);
		}

		/// <summary> Идентификатор открытого ключа (subject key identifier) ключа номер index. </summary>
		public static byte[] PfxGetId(byte[] pfx, byte[] pass, int type, int index) {
			var store = LoadPfx(pfx, pass);
			var alias = KeyAliases(store)[index];
			var cert = store.GetCertificateChain(alias)?.FirstOrDefault()?.Certificate;
			var ski = cert == null ? null : Ext(cert, X509Extensions.SubjectKeyIdentifier);
			return ski != null ? Asn1OctetString.GetInstance(ski).GetOctets() : KeyId(PublicOf(store.GetKey(alias).Key));
		}

		/// <summary> true - ключ контейнера соответствует сертификату; неверный пароль - CryptoLibException 1016. </summary>
		public static bool CheckKeyPair(byte[] cert, byte[] key, byte[] pass) {
			var pub = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(PublicOf(DecryptKey(key, pass)));
			return pub.PublicKeyData.GetBytes().SequenceEqual(ReadCert(cert).CertificateStructure.SubjectPublicKeyInfo.PublicKeyData.GetBytes());
		}

		public static byte[] ChangeKeystoragePassword(byte[] cont, byte[] oldPass, byte[] newPass) {
			return EncryptKey(DecryptKey(cont, oldPass), newPass);
		}

		public static byte[][] ConvertIITContainerToQL(byte[] cont, byte[] pass) {
			throw new CryptoLibException(1, "IIT key containers are not supported");
		}

		public static byte[][] ConvertIITContainerToUC(byte[] key, byte[] pass, byte[] cert) {
			throw new CryptoLibException(1, "IIT key containers are not supported");
		}

		public static byte[] ConvertOldContainer(byte[] cont, byte[] pass, object parameters, byte[] cert) {
			throw new CryptoLibException(1, "BZ key containers are not supported");
		}

		/// <summary> Новый ключ (ECDSA P-256, алгоритм alg не различается) и запрос PKCS#10 на сертификат. </summary>
		public static ContRequestBlock CreateSimpleCertRequest(UARequestInfo info, int alg, byte[] pass) {
			var gen = new ECKeyPairGenerator("EC");
			gen.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, Random));
			var pair = gen.GenerateKeyPair();
			var ext = new X509ExtensionsGenerator();
			ext.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(info.keyUsage));
			ext.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new SubjectKeyIdentifier(KeyId(pair.Public)));
			// атрибуты субъекта: ДРФО и ЕДРПОУ
			var sda = new List<AttributeX509>();
			if (!string.IsNullOrEmpty(info.subject.DRFO)) sda.Add(new AttributeX509(new DerObjectIdentifier(OidDRFO), new DerSet(new DerPrintableString(info.subject.DRFO))));
			if (!string.IsNullOrEmpty(info.subject.EDRPOU)) sda.Add(new AttributeX509(new DerObjectIdentifier(OidEDRPOU), new DerSet(new DerPrintableString(info.subject.EDRPOU))));
			if (sda.Count > 0) ext.AddExtension(X509Extensions.SubjectDirectoryAttributes, false, new SubjectDirectoryAttributes(sda));
			var attrs = new DerSet(new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest, new DerSet(ext.Generate())));
			var req = new Pkcs10CertificationRequest(new Asn1SignatureFactory("SHA256WITHECDSA", pair.Private), SubjectName(info.subject), pair.Public, attrs);
			return new ContRequestBlock { request = req.GetEncoded(), cont = EncryptKey(pair.Private, pass) };
		}

		public static UARequestInfo GetUARequestInfo(byte[] request) {
			var req = new Pkcs10CertificationRequest(request);
			var ext = req.GetRequestedExtensions();
			var ku = ext?.GetExtension(X509Extensions.KeyUsage);
			var sda = ext?.GetExtension(X509Extensions.SubjectDirectoryAttributes);
			return new UARequestInfo {
				subject = ReadSubject(req.GetCertificationRequestInfo().Subject, sda?.GetParsedValue()),
				keyUsage = ku == null ? 0 : KeyUsage.GetInstance(ku.GetParsedValue()).IntValue,
				subjectKeyIdentifier = Codec.toHexString(KeyId(req.GetPublicKey()))
			};
		}

		#endregion

		#region Подпись

		/// <summary> Хэш данных (ГОСТ 34.311); сертификат не влияет на параметры. </summary>
		public static byte[] HashBlockData(byte[] data, byte[] cert) {
			return new Gost34311Hasher().EvalHash(data);
		}

		/// <summary> Подпись CMS с данными внутри (attached). </summary>
		public static byte[] SignData(byte[] data, byte[] cont, byte[] pass, byte[] cert) {
			return Sign(data, cont, pass, cert, true);
		}

		/// <summary> Подпись CMS без данных (detached). </summary>
		public static byte[] SignExternalData(byte[] data, byte[] cont, byte[] pass, byte[] cert) {
			return Sign(data, cont, pass, cert, false);
		}

		public static bool VerifyExternalData(byte[] data, byte[] sign, byte[] cert) {
			try {
				var sd = new CmsSignedData(new CmsProcessableByteArray(data), sign);
				var c = ReadCert(cert);
				var signers = sd.GetSignerInfos().GetSigners();
				return signers.Count > 0 && signers.All(s => s.Verify(c));
			} catch { return false; }
		}

		/// <summary> Сертификат номер index из подписи; null - если такого нет. </summary>
		public static byte[] GetSignedDataCertificate(byte[] p7s, int index) {
			var certs = Signed(p7s).GetCertificates().EnumerateMatches(null).ToList();
			return index < certs.Count ? certs[index].GetEncoded() : null;
		}

		/// <summary> Данные из подписи; подписи всех подписантов проверяются (ошибка - CryptoLibException). </summary>
		public static byte[] GetSignedDataContent(byte[] p7s) {
			var sd = Signed(p7s);
			var certs = sd.GetCertificates();
			var signers = sd.GetSignerInfos().GetSigners();
			bool ok;
			try {
				ok = signers.Count > 0 && signers.All(s => certs.EnumerateMatches(s.SignerID).Any(c => s.Verify(c)));
			} catch (Exception) { ok = false; }
			if (!ok || sd.SignedContent == null) throw new CryptoLibException(2, "Signature verification failed");
			var ms = new MemoryStream();
			sd.SignedContent.Write(ms);
			return ms.ToArray();
		}

		/// <summary> Проверка метки времени (ответа или токена) на сертификате службы меток. </summary>
		public static bool CheckSignatureTSResponse(byte[] ts, byte[] cert) {
			try {
				TimeStampToken token;
				try { token = new TimeStampResponse(ts).TimeStampToken; } catch { token = new TimeStampToken(new CmsSignedData(ts)); }
				token.Validate(ReadCert(cert));
				return true;
			} catch { return false; }
		}

		#endregion

		#region Шифрование

		/// <summary> Конверт CMS (ECDH + AES-256) для получателя certRecipient от владельца ключа cont. </summary>
		public static byte[] EncryptData(byte[] data, byte[] cont, byte[] pass, byte[] certRecipient, object parameters, int scheme) {
			var priv = DecryptKey(cont, pass);
			var gen = new CmsEnvelopedDataGenerator();
			gen.AddKeyAgreementRecipient(CmsEnvelopedGenerator.ECDHSha1Kdf, priv, PublicOf(priv), ReadCert(certRecipient), CmsEnvelopedGenerator.Aes256Wrap);
			return gen.Generate(new CmsProcessableByteArray(data), CmsEnvelopedGenerator.Aes256Cbc).GetEncoded();
		}

		public static byte[] DecryptData(byte[] data, byte[] cont, byte[] pass, byte[] cert, object parameters) {
			var priv = DecryptKey(cont, pass);
			foreach (var r in new CmsEnvelopedData(data).GetRecipientInfos().GetRecipients())
				try { return r.GetContent(priv); } catch (CmsException) { }
			throw new CryptoLibException(3, "No recipient matches the key");
		}

		#endregion

		#region Внутреннее

		private static X509Certificate ReadCert(byte[] cert) {
			try {
				return new X509CertificateParser().ReadCertificate(cert) ?? throw new IOException("empty");
			} catch (Exception ex) when (ex is not CryptoLibException) { throw new CryptoLibException(4, "Bad certificate", ex); }
		}

		private static CmsSignedData Signed(byte[] p7s) {
			try { return new CmsSignedData(p7s); } catch (Exception ex) { throw new CryptoLibException(5, "Bad signed data", ex); }
		}

		private static byte[] Sign(byte[] data, byte[] cont, byte[] pass, byte[] cert, bool attached) {
			var c = ReadCert(cert);
			var gen = new CmsSignedDataGenerator();
			gen.AddSigner(DecryptKey(cont, pass), c, CmsSignedGenerator.DigestSha256);
			gen.AddCertificate(c);
			return gen.Generate(new CmsProcessableByteArray(data), attached).GetEncoded(Asn1Encodable.Der);
		}

		/// <summary> Контейнер одного ключа: PKCS#8, зашифрованный паролем. </summary>
		private static byte[] EncryptKey(AsymmetricKeyParameter key, byte[] pass) {
			var salt = new byte[16];
			Random.NextBytes(salt);
			return EncryptedPrivateKeyInfoFactory.CreateEncryptedPrivateKeyInfo(PbeAlgorithm, Utils.Chars(pass), salt, 2048, key).GetEncoded();
		}

		public static AsymmetricKeyParameter DecryptKey(byte[] cont, byte[] pass) {
			try {
				return PrivateKeyFactory.DecryptKey(Utils.Chars(pass), cont);
			} catch (Exception ex) { throw new CryptoLibException(CryptoLibException.WrongPassword, "Wrong password or damaged key", ex); }
		}

		private static Pkcs12Store LoadPfx(byte[] pfx, byte[] pass) {
			var store = new Pkcs12StoreBuilder().Build();
			try {
				store.Load(new MemoryStream(pfx), Utils.Chars(pass));
			} catch (Exception ex) { throw new CryptoLibException(CryptoLibException.WrongPassword, "Wrong password or not a PKCS#12 container", ex); }
			return store;
		}

		private static List<string> KeyAliases(Pkcs12Store store) {
			return store.Aliases.Where(store.IsKeyEntry).OrderBy(a => a, StringComparer.Ordinal).ToList();
		}

		private static AsymmetricKeyParameter PublicOf(AsymmetricKeyParameter key) {
			switch (key) {
				case ECPrivateKeyParameters ec:
					return new ECPublicKeyParameters(ec.AlgorithmName, ec.Parameters.G.Multiply(ec.D).Normalize(), ec.Parameters);
				case RsaPrivateCrtKeyParameters rsa:
					return new RsaKeyParameters(false, rsa.Modulus, rsa.PublicExponent);
				default:
					throw new CryptoLibException(6, "Unsupported key type");
			}
		}

		/// <summary> Идентификатор ключа: SHA-1 битовой строки открытого ключа (RFC 5280, способ 1). </summary>
		public static byte[] KeyId(AsymmetricKeyParameter pub) {
			return DigestUtilities.CalculateDigest("SHA-1", SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pub).PublicKeyData.GetBytes());
		}

		private static Asn1Object Ext(X509Certificate c, DerObjectIdentifier oid) {
			return c.GetExtensionParsedValue(oid)?.ToAsn1Object();
		}

		private static string First(X509Name name, DerObjectIdentifier oid) {
			return name.GetValueList(oid).FirstOrDefault() ?? "";
		}

		private static readonly (DerObjectIdentifier oid, Func<UASubjectInfo, string> get, Action<UASubjectInfo, string> set)[] NameParts = {
			(X509Name.O, s => s.organizationName, (s, v) => s.organizationName = v),
			(X509Name.OU, s => s.organizationalUnitName, (s, v) => s.organizationalUnitName = v),
			(X509Name.T, s => s.title, (s, v) => s.title = v),
			(X509Name.CN, s => s.commonName, (s, v) => s.commonName = v),
			(X509Name.Surname, s => s.surname, (s, v) => s.surname = v),
			(X509Name.GivenName, s => s.givenName, (s, v) => s.givenName = v),
			(X509Name.SerialNumber, s => s.serialNumber, (s, v) => s.serialNumber = v),
			(X509Name.DnQualifier, s => s.qualifier, (s, v) => s.qualifier = v),
			(X509Name.Street, s => s.address, (s, v) => s.address = v),
			(X509Name.L, s => s.locality, (s, v) => s.locality = v),
			(X509Name.ST, s => s.province, (s, v) => s.province = v),
			(X509Name.PostalCode, s => s.postalCode, (s, v) => s.postalCode = v),
			(X509Name.TelephoneNumber, s => s.tel, (s, v) => s.tel = v),
			(X509Name.EmailAddress, s => s.email, (s, v) => s.email = v),
		};

		/// <summary> Имя субъекта из непустых полей (C=UA). </summary>
		public static X509Name SubjectName(UASubjectInfo s) {
			var oids = new List<DerObjectIdentifier>();
			var values = new List<string>();
			foreach (var p in NameParts)
				if (!string.IsNullOrEmpty(p.get(s))) { oids.Add(p.oid); values.Add(p.get(s)); }
			oids.Add(X509Name.C);
			values.Add("UA");
			return new X509Name(oids, values);
		}

		private static UASubjectInfo ReadSubject(X509Name name, Asn1Encodable attributes) {
			var s = new UASubjectInfo();
			foreach (var p in NameParts) p.set(s, First(name, p.oid));
			if (attributes != null)
				foreach (var a in SubjectDirectoryAttributes.GetInstance(attributes).Attributes) {
					var v = a.AttrValues.Count > 0 ? ((IAsn1String)a.AttrValues[0]).GetString() : "";
					if (a.AttrType.Id == OidDRFO) s.DRFO = v;
					else if (a.AttrType.Id == OidEDRPOU) s.EDRPOU = v;
				}
			return s;
		}

		/// <summary> Биты использования ключа как в DER: 128 - подпись, 64 - неотрекаемость, 32, 8 - шифрование. </summary>
		private static int KeyUsageBits(bool[] ku) {
			int ret = 0;
			for (int i = 0; ku != null && i < ku.Length && i < 9; i++)
				if (ku[i]) ret |= i < 8 ? 128 >> i : 0x8000;
			return ret;
		}

		#endregion
	}

	/// <summary> Открытое паролем хранилище JKS. </summary>
	public class PBKey {
		private readonly Pkcs12Store store;
		private readonly byte[] pass;
		internal PBKey(Pkcs12Store store, byte[] pass) { this.store = store; this.pass = pass; }

		/// <summary> Ключи с сертификатами в виде PKCS#12 с тем же паролем. </summary>
		public byte[] Export() {
			var ms = new MemoryStream();
			store.Save(ms, Utils.Chars(pass), new SecureRandom());
			return ms.ToArray();
		}
	}
}
