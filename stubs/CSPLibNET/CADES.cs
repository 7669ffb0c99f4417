// Stand-in of the CSPLibNET crypto library: CAdES signature time stamps (RFC 3161 request over the
// signer's signature value; the token goes into the signer's unsigned attributes), via BouncyCastle.
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using AttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;

namespace CSPLibNET {
	public class CADES {
		private CmsSignedData signed;
		private readonly Dictionary<int, TimeStampRequest> requests = new Dictionary<int, TimeStampRequest>();

		public CADES(byte[] p7s) {
			signed = new CmsSignedData(p7s);
		}

		/// <summary> Запрос метки времени на подпись подписанта номер signer. </summary>
		public byte[] createSignatureTSRequest(int signer, byte[] cert) {
			var hash = DigestUtilities.CalculateDigest("SHA-256", signed.GetSignerInfos().GetSigners().ElementAt(signer).GetSignature());
			var gen = new TimeStampRequestGenerator();
			gen.SetCertReq(true);
			var req = gen.Generate(TspAlgorithms.Sha256, hash, new BigInteger(64, new SecureRandom()));
			requests[signer] = req;
			return req.GetEncoded();
		}

		/// <summary> Проверяет ответ службы меток по запросу и добавляет метку подписанту. </summary>
		public void addSignatureTS(int signer, byte[] tsResp) {
			var resp = new TimeStampResponse(tsResp);
			if (!requests.TryGetValue(signer, out var req)) throw new CryptoLibException(7, "No time-stamp request for this signer");
			resp.Validate(req);
			var token = resp.TimeStampToken ?? throw new CryptoLibException(7, "Time-stamp refused: " + resp.GetStatusString());
			var signers = signed.GetSignerInfos().GetSigners().ToList();
			var s = signers[signer];
			var attrs = s.UnsignedAttributes?.ToAsn1EncodableVector() ?? new Asn1EncodableVector();
			attrs.Add(new Attribute(PkcsObjectIdentifiers.IdAASignatureTimeStampToken, new DerSet(token.ToCmsSignedData().ContentInfo)));
			signers[signer] = SignerInformation.ReplaceUnsignedAttributes(s, new AttributeTable(attrs));
			signed = CmsSignedData.ReplaceSigners(signed, new SignerInformationStore(signers));
		}

		public byte[] getEncoded() {
			return signed.GetEncoded(Asn1Encodable.Der);
		}
	}
}
