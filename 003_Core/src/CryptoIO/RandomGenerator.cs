/*
 * Supplies random bytes and models signing-key material: RandomGenerator uses a library generator
 * or falls back to the platform cryptographic generator, KeyItem pairs a parsed certificate with
 * its private-key container, and SecretKey opens a container file and collects the keys that pass
 * a password check. A KeyItem is built from certificate bytes first; SetCont or SetContBuf then
 * attaches a container, and Check and ChangePass run ConvertContToQL before handing that container
 * to the library. SecretKey.CheckPassword fills its Keys and SubjectKeyIdentifiers lists in step.
 * Util supplies the copy, compare and formatting helpers, and ErrorLogger sends failures to the
 * shared logger.
 */
using System;

using CSPLibNET;

namespace CryptoIO
{
    /// <summary>
    /// Shared source of random bytes. Instance gives one process-wide object, but the public
    /// constructor can also create separate ones.
    /// </summary>
    public class RandomGenerator
    {
        private static RandomGenerator instance;

        private static readonly object locker = new object();

        private readonly Dstu4145Rng rng;

        /// <summary>
        /// Set only when the library generator could not be created. NextBytes never draws from it;
        /// it only marks that the platform generator in SystemRandomBytes is to be used.
        /// </summary>
        private readonly Random rngSystem;

        /// <summary>
        /// After construction exactly one of rng and rngSystem is non-null. A CryptoLibException
        /// selects the fallback; any other exception propagates out of the constructor.
        /// </summary>
        public RandomGenerator()
        {
            try
            {
                rng = new Dstu4145Rng();
            }
            catch (CryptoLibException)
            {
                rngSystem = new Random();
            }
        }

        public static RandomGenerator Instance
        {
            get
            {
                // Double-checked locking. The outer test skips the lock once an instance exists,
                // and the inner test stops two threads that both saw null from each building an
                // instance.
                if (instance == null)
                    lock (locker)
                    {
                        if (instance == null) instance = new RandomGenerator();
                    }

                return instance;
            }
        }

        /// <summary>
        /// Any exception, including one thrown by the library generator, is logged and answered
        /// with platform bytes. A negative length still throws, from the array allocation in
        /// SystemRandomBytes.
        /// </summary>
        public byte[] NextBytes(int length)
        {
            try
            {
                if (rng != null)
                    return rng.NextBytes(length);
                if (rngSystem != null)
                    return SystemRandomBytes(length);

                throw new Exception("Not found random generator");
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex);
            }

            return SystemRandomBytes(length);
        }

        /// <summary>
        /// Fills a fresh array from the platform cryptographic generator; a length of 0 returns an
        /// empty array.
        /// </summary>
        private static byte[] SystemRandomBytes(int length)
        {
            var buffer = new byte[length];
            using (var generator = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                generator.GetBytes(buffer);
            }

            return buffer;
        }
    }

    internal class ErrorLogger
    {
        /// <summary>
        /// Sends crypto-layer failures to Core.Logger under the "CryptoProvider" category.
        /// </summary>
        public static void Log(Exception ex)
        {
            if (ex is CryptoLibException)
                Core.Logger.LogException("CryptoProvider", ex);
            else
                Core.Logger.LogException("CryptoProvider", ex);
        }
    }

    /// <summary>
    /// One certificate plus an optional private-key container. Identity fields are read once by a
    /// constructor, while the container, its file name and its format flag change through SetCont,
    /// SetContBuf, ConvertContToQL and ChangePass.
    /// </summary>
    public class KeyItem
    {
        /// <summary>
        /// Results of password and key checks. Each ERR_ name is an alias with the same value as
        /// one of the first four members, so OK equals SUCCESS (0) and
        /// ERR_TUACERTIFICATECHECK_INCORRECTCERT equals ERROR_DATA (1).
        /// </summary>
        public enum CheckResult
        {
            SUCCESS,
            ERROR_DATA,
            WRONG_PASS,
            ERROR_OVER,
            OK = SUCCESS,
            ERR_TUACERTIFICATECHECK_INCORRECTCERT = ERROR_DATA,
            ERR_TUACERTIFICATECHECK_INCORRECTPASS = WRONG_PASS,
            ERR_TUACERTIFICATECHECK_INVALIDPASSWORD = ERROR_OVER
        }

        /// <summary>
        /// True while ContBuf holds a container read from a BZ-signed envelope. ConvertContToQL
        /// converts that container and clears the flag.
        /// </summary>
        private bool isContBZ;

        /// <summary>
        /// Prefix tested by IsUSCCertificate. It is compared with StartsWith, so a longer issuer ID
        /// that begins with it also matches.
        /// </summary>
        private const string IssuerID_ACSK_USC = "UA-36865753-03";

        public string Id
        {
            get;
        }

        public string Name
        {
            get;
        }

        public string Surname
        {
            get;
        }

        public string GivenName
        {
            get;
        }

        public string DRFO
        {
            get;
        }

        public string EDRPOU
        {
            get;
        }

        public string OrgName
        {
            get;
        }

        public int CertType
        {
            get;
        }

        public byte[] CertBuf
        {
            get;
        }

        public byte[] ContBuf
        {
            get;
            private set;
        }

        public DateTime DateTimeBeg
        {
            get;
        }

        public DateTime DateTimeEnd
        {
            get;
        }

        public string Pass
        {
            get;
            set;
        }

        public bool CanCrypt
        {
            get;
        }

        public bool CanSign
        {
            get;
        }

        public string CertFileName
        {
            get;
        }

        public string KeyFileName
        {
            get;
            private set;
        }

        public string IssuerID
        {
            get;
            set;
        }

        public byte[] IITOriginalKey
        {
            get;
            set;
        }

        public byte[] IITKey
        {
            get;
            set;
        }

        public bool IsUSCCertificate
        {
            get;
        }

        public pkContainerType ContainerType
        {
            get;
            set;
        }

        public byte[] ASNBuffer
        {
            get;
            set;
        }

        public string SerialNumber
        {
            get;
            set;
        }

        public string AccessTimeStamping
        {
            get;
            set;
        }

        /// <summary>
        /// True for an empty or whitespace EDRPOU. Otherwise false when the value has 10 or more
        /// characters, or when either of its first two characters is not a digit. For example,
        /// "12345678" gives true, "1234567890" gives false by length, and "AB12" gives false by its
        /// first character.
        /// </summary>
        public bool IsJur
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(EDRPOU))
                {
                    if (EDRPOU.Length >= 10)
                        return false;
                    var chars = EDRPOU.ToCharArray();
                    if (chars.Length >= 1 && !char.IsDigit(chars[0]))
                        return false;
                    if (chars.Length >= 2 && !char.IsDigit(chars[1]))
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Strings and dates are rebuilt, but Util.GetClone returns byte arrays unchanged, so
        /// CertBuf and ContBuf are shared with the source object; only ASNBuffer gets its own copy.
        /// Pass, IITOriginalKey and IITKey are not carried over.
        /// </summary>
        public KeyItem(KeyItem ki)
        {
            Id = Util.GetClone(ki.Id);
            CertBuf = Util.GetClone(ki.CertBuf);
            CertFileName = Util.GetClone(ki.CertFileName);
            Name = Util.GetClone(ki.Name);
            Surname = Util.GetClone(ki.Surname);
            GivenName = Util.GetClone(ki.GivenName);
            DRFO = Util.GetClone(ki.DRFO);
            EDRPOU = Util.GetClone(ki.EDRPOU);
            OrgName = Util.GetClone(ki.OrgName);
            SubjectKeyId = Util.GetClone(ki.SubjectKeyId);
            CertType = ki.CertType;
            // GetClone rebuilds the value to whole seconds, so sub-second ticks are dropped and
            // the Kind becomes Unspecified.
            DateTimeBeg = Util.GetClone(ki.DateTimeBeg);
            DateTimeEnd = Util.GetClone(ki.DateTimeEnd);
            IsUSCCertificate = ki.IsUSCCertificate;
            ContBuf = ((ki.ContBuf == null) ? null : Util.GetClone(ki.ContBuf));
            KeyFileName = Util.GetClone(ki.KeyFileName);
            isContBZ = ki.isContBZ;
            CanCrypt = ki.CanCrypt;
            CanSign = ki.CanSign;
            IssuerID = ki.IssuerID;
            ContainerType = ki.ContainerType;
            // A null or empty ASNBuffer on the source leaves this copy's ASNBuffer null.
            if (ki.ASNBuffer != null && ki.ASNBuffer.Length != 0)
            {
                ASNBuffer = new byte[ki.ASNBuffer.Length];
                Array.Copy(ki.ASNBuffer, ASNBuffer, ki.ASNBuffer.Length);
            }

            SerialNumber = ki.SerialNumber;
            AccessTimeStamping = ki.AccessTimeStamping;
        }

        /// <summary>
        /// Changes only the path ChangePass writes to; the container bytes and the BZ flag stay as
        /// they are.
        /// </summary>
        public void setContFileName(string fn)
        {
            KeyFileName = fn;
        }

        /// <summary>
        /// Returns ERROR_DATA when the certificate or container is missing. A BZ container is
        /// converted with this same password first, so a wrong password can already fail at that
        /// step. A CryptoLibException with code 1016 maps to WRONG_PASS, any other
        /// CryptoLibException maps to ERROR_DATA, and any other exception maps to ERROR_OVER; only
        /// the 1016 case is not logged.
        /// </summary>
        public CheckResult Check(byte[] pass)
        {
            if (ContBuf == null || CertBuf == null) return CheckResult.ERROR_DATA;
            try
            {
                ConvertContToQL(pass);
                return CSP.CheckKeyPair(CertBuf, ContBuf, pass) ? CheckResult.SUCCESS : CheckResult.ERROR_DATA;
            }
            catch (CryptoLibException ex)
            {
                if (ex.getErrorCode() == 1016)
                    return CheckResult.WRONG_PASS;
                ErrorLogger.Log(ex);
                return CheckResult.ERROR_DATA;
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex);
            }

            return CheckResult.ERROR_OVER;
        }

        /// <summary>
        /// Re-encrypts the container, wraps it in a QLB envelope and writes it to KeyFileName.
        /// ContBuf takes the new container only after the write returns, so a failed write keeps
        /// the old-password container in memory (already converted if it was BZ). Any exception
        /// gives false.
        /// </summary>
        public bool ChangePass(byte[] oldPass, byte[] newPass)
        {
            try
            {
                ConvertContToQL(oldPass);
                var newCont = CSP.ChangeKeystoragePassword(ContBuf, oldPass, newPass);
                var newZS2Cont = GetNewZS2Cont(newCont);
                Core.Config.PlatformInfo.FileWriteAllBytes(KeyFileName, newZS2Cont);
                ContBuf = Util.GetClone(newCont);
                return true;
            }
            catch (CryptoLibException ex)
            {
                ErrorLogger.Log(ex);
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex);
            }

            return false;
        }

        /// <summary>
        /// Reads every identity field from the parsed certificate; nothing here catches what
        /// GetCertificateInfo throws. Id is the Base64 of the UTF-8 bytes of the issuer followed by
        /// the serial number, so two certificates with the same issuer and serial number get the
        /// same Id.
        /// </summary>
        public KeyItem(byte[] cert, string fileName)
        {
            var certInfo = CSP.GetCertificateInfo(cert);
            Id = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(certInfo.issuer + certInfo.serialNumber));
            CertBuf = Util.GetClone(cert);
            CertFileName = Util.GetClone(fileName);
            // When the common name equals the literal "$$$NameOrg$$$" (compared ignoring case),
            // the organization name is used instead.
            Name = Util.GetClone(certInfo.subject.commonName.Equals("$$$NameOrg$$$", StringComparison.OrdinalIgnoreCase) ? certInfo.subject.organizationName : certInfo.subject.commonName);
            Surname = Util.GetClone(certInfo.subject.surname);
            GivenName = Util.GetClone(certInfo.subject.givenName);
            DRFO = Util.GetClone(certInfo.subject.DRFO);
            EDRPOU = Util.GetClone(certInfo.subject.EDRPOU);
            // GetClone turns a null string into an empty one, so DRFO is never null here; an empty
            // DRFO takes the EDRPOU value.
            if (DRFO.Length == 0) DRFO = EDRPOU;
            OrgName = Util.GetClone(certInfo.subject.organizationName);
            SubjectKeyId = Util.GetClone(certInfo.subjectKeyIdentifier);
            CertType = GetCertType(certInfo);
            // A missing validity bound falls back to the current local time.
            DateTimeBeg = certInfo.validAfterLocal ?? DateTime.Now;
            DateTimeEnd = certInfo.validBeforeLocal ?? DateTime.Now;
            IsUSCCertificate = (certInfo.issuerID.Length >= IssuerID_ACSK_USC.Length && certInfo.issuerID.StartsWith(IssuerID_ACSK_USC));
            // CanCrypt needs any bit of mask 40 in keyUsage, while CanSign needs both bits of mask
            // 192. For example, keyUsage 128 alone gives CanSign false.
            CanCrypt = ((certInfo.keyUsage & 40) != 0);
            CanSign = ((certInfo.keyUsage & 192) == 192);
            IssuerID = certInfo.issuerID;
            SerialNumber = Util.GetClone(certInfo.subject.serialNumber);
            AccessTimeStamping = certInfo.accessTimeStamping;
        }

        public bool HasCont()
        {
            return ContBuf != null;
        }
        /// <summary>
        /// Attaches a container without the signature and key-id checks that SetCont makes, and
        /// without changing isContBZ.
        /// </summary>
        public void SetContBuf(byte[] data, string fileName)
        {
            ContBuf = Util.GetClone(data);
            KeyFileName = fileName;
        }
        /// <summary>
        /// Accepts only a QLB- or BZ-signed envelope whose key id matches this certificate. It
        /// returns false for a missing certificate, an unknown signature, a mismatched id or any
        /// exception, and in each of those cases the current container is left as it was.
        /// </summary>
        public bool SetCont(byte[] data, string fileName)
        {
            try
            {
                if (CertBuf == null) return false;
                var isBZ = false;
                int signatureLength = 0;
                if (Envelope.CheckSignature(Envelope.QLB_PRIVATE_KEY, data))
                    signatureLength = Envelope.QLB_PRIVATE_KEY.Length;
                else if (Envelope.CheckSignature(Envelope.BZ_PRIVATE_KEY, data))
                {
                    signatureLength = Envelope.BZ_PRIVATE_KEY.Length;
                    isBZ = true;
                }
                else
                    return false;

                using (var input = new System.IO.MemoryStream(data))
                {
                    using (var envelopeInputStream = new EnvelopeInputStream(input))
                    {
                        envelopeInputStream.SkipBytes(signatureLength);
                        // The first buffer after the signature is used as the container and the
                        // second as its key id.
                        var cont = envelopeInputStream.ReadBufIntSize();
                        var id = envelopeInputStream.ReadBufIntSize();
                        var bytes = System.Text.Encoding.UTF8.GetBytes(SubjectKeyId);
                        // Only the first bytes.Length bytes of id are compared. An id that is
                        // longer than SubjectKeyId's UTF-8 bytes still matches if it starts with
                        // them, while a shorter id never matches.
                        if (Util.Equals(id, bytes, bytes.Length))
                        {
                            ContBuf = Util.GetClone(cont);
                            isContBZ = isBZ;
                            KeyFileName = Util.GetClone(fileName);
                            return true;
                        }

                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Does nothing unless the container came from a BZ envelope and both buffers exist. On
        /// success ContBuf is replaced and the flag is cleared, so the conversion runs only once.
        /// If the library call throws, the flag stays set and the exception reaches the caller.
        /// </summary>
        public void ConvertContToQL(byte[] pass)
        {
            if (isContBZ && ContBuf != null && CertBuf != null)
            {
                var converted = CSP.ConvertOldContainer(ContBuf, pass, null, CertBuf);
                ContBuf = Util.GetClone(converted);
                isContBZ = false;
            }
        }

        /// <summary>
        /// Builds the envelope that SetCont reads back: the QLB signature, the container,
        /// SubjectKeyId, then a semicolon-separated subject summary such as "CN=Surname
        /// Given;T=;C=UA;...", with empty fields written as empty text. The capacity is only a
        /// starting size. If the certificate cannot be parsed (CryptoLibException), the summary is
        /// left out and only the first three parts are written.
        /// </summary>
        private byte[] GetNewZS2Cont(byte[] cont)
        {
            using (var memoryStream = new System.IO.MemoryStream(Envelope.QLB_PRIVATE_KEY.Length + cont.Length + 1024))
            {
                using (var envelopeOutputStream = new EnvelopeOutputStream(memoryStream))
                {
                    envelopeOutputStream.Write(Envelope.QLB_PRIVATE_KEY);
                    envelopeOutputStream.WriteBufIntSize(cont);
                    envelopeOutputStream.WriteStrIntSize(SubjectKeyId);
                    try
                    {
                        var certInfo = CSP.GetCertificateInfo(CertBuf);
                        var data = new System.Text.StringBuilder(1024)
                            .Append("CN=" + Util.GetStr(certInfo.subject.surname) + " " + Util.GetStr(certInfo.subject.givenName) + ";")
                            .Append("T=" + Util.GetStr(certInfo.subject.title) + ";")
                            .Append("C=UA;")
                            .Append("O=" + Util.GetStr(certInfo.subject.organizationName) + ";")
                            .Append("OU=" + Util.GetStr(certInfo.subject.EDRPOU) + ";")
                            .Append("Qualifier=" + Util.GetStr(certInfo.subject.qualifier) + ";")
                            .Append("SN=" + Util.GetStr(certInfo.subject.surname) + ";")
                            .Append("GN=" + Util.GetStr(certInfo.subject.givenName) + ";")
                            .Append("Postal code=" + Util.GetStr(certInfo.subject.postalCode) + ";")
                            .Append("L=" + Util.GetStr(certInfo.subject.locality) + ";")
                            .Append("P=" + Util.GetStr(certInfo.subject.province) + ";")
                            .Append("Postal address=" + Util.GetStr(certInfo.subject.address) + ";")
                            .Append("Serial number=" + Util.GetStr(certInfo.subject.serialNumber) + ";")
                            .ToString();
                        envelopeOutputStream.WriteStrIntSize(data);
                    }
                    catch (CryptoLibException)
                    {
                    }
                }

                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Wraps a container from another source in the same envelope. Unlike ChangePass, it writes
        /// nothing to disk and leaves ContBuf unchanged.
        /// </summary>
        public byte[] GetZS2ContFromIIT(byte[] cont)
        {
            return GetNewZS2Cont(cont);
        }

        /// <summary>
        /// Takes the type from the extended key usage first. Only when no known bit is set is
        /// subject.qualifier parsed as an integer: a qualifier of "6" gives 6, while an empty or
        /// non-numeric qualifier gives enCertTypeUndef.
        /// </summary>
        private int GetCertType(UACertificateInfo ci)
        {
            var certificateType = CertificateType.get(ci.extKeyUsage);
            if (certificateType != CertificateType.enCertTypeUndef) return certificateType;
            if (string.IsNullOrWhiteSpace(ci.subject.qualifier)) return CertificateType.enCertTypeUndef;
            return int.TryParse(ci.subject.qualifier, out certificateType) ? certificateType : CertificateType.enCertTypeUndef;
        }

        public string FileName
        {
            get
            {
                return CertFileName;
            }
        }

        /// <summary>
        /// Replaces the first "FC_", or, when there is none, the first "FS_", with "_", ignoring
        /// case: "abcFC_x.cer" becomes "abc_x.cer". A name that contains neither gives an empty
        /// string, not the original name.
        /// </summary>
        public string NormalizedFileName
        {
            get
            {
                var result = "";
                var fcIndex = CertFileName.IndexOf("FC_", StringComparison.OrdinalIgnoreCase);
                var fsIndex = CertFileName.IndexOf("FS_", StringComparison.OrdinalIgnoreCase);
                if (fcIndex >= 0)
                    result = CertFileName.Substring(0, fcIndex) + "_" + CertFileName.Substring(fcIndex + 3);
                else if (fsIndex >= 0) result = CertFileName.Substring(0, fsIndex) + "_" + CertFileName.Substring(fsIndex + 3);

                return result;
            }
        }

        public string SubjectKeyId
        {
            get;
        }
    }

    /// <summary>
    /// Maps extended-key-usage bits to certificate type numbers. Each eku constant is a single bit,
    /// from 1&lt;&lt;16 up to 1&lt;&lt;21.
    /// </summary>
    public class CertificateType
    {
        public const int enCertTypeUndef = -1;
        public const int enCertTypeDir = 0;
        public const int enCertTypeBuhg = 1;
        public const int enCertTypeStamp = 2;
        public const int enCertTypeSgNlNk = 3;
        public const int enCertTypeAdmReg = 5;
        public const int enCertTypePhys = 6;

        private const int ekuCertTypeDir = 65536;
        private const int ekuCertTypeBuhg = 131072;
        private const int ekuCertTypeStamp = 262144;
        private const int ekuCertTypeSgNlNk = 524288;
        private const int ekuCertTypeAdmReg = 1048576;
        private const int ekuCertTypePhys = 2097152;


        /// <summary>
        /// Bits are tested in a fixed order and the first set bit wins: 65536 | 262144 yields
        /// enCertTypeDir, not enCertTypeStamp. No matching bit gives enCertTypeUndef.
        /// </summary>
        public static int get(int ExtKeyUsage)
        {
            if ((ExtKeyUsage & ekuCertTypeDir) != 0) return enCertTypeDir;
            if ((ExtKeyUsage & ekuCertTypeBuhg) != 0) return enCertTypeBuhg;
            if ((ExtKeyUsage & ekuCertTypeStamp) != 0) return enCertTypeStamp;
            if ((ExtKeyUsage & ekuCertTypeSgNlNk) != 0) return enCertTypeSgNlNk;
            if ((ExtKeyUsage & ekuCertTypeAdmReg) != 0) return enCertTypeAdmReg;
            if ((ExtKeyUsage & ekuCertTypePhys) != 0) return enCertTypePhys;
            return enCertTypeUndef;
        }
    }

    /// <summary>
    /// Raw bytes of a private-key container file plus the keys taken from it. CheckPassword adds to
    /// Keys and SubjectKeyIdentifiers together, so entries at the same index belong together;
    /// Certificates and Cert are filled only by callers.
    /// </summary>
    public class SecretKey
    {
        private System.Collections.Generic.List<KeyItem> certs;

        private System.Collections.Generic.List<byte[]> keys;

        private System.Collections.Generic.List<string> publicKeyIds;

        public SecretKey(byte[] cont, string fileName)
        {
            Key = cont;
            FileName = fileName;
            // The detected type selects the branch that CheckPassword takes.
            ContainerType = Provider.GetContainerType(cont, fileName);
        }

        public byte[] Key
        {
            get;
            private set;
        }

        public byte[] Cert
        {
            get;
            private set;
        }

        /// <summary>
        /// Certificates, Keys and SubjectKeyIdentifiers are each created on first read, so none of
        /// them returns null.
        /// </summary>
        public System.Collections.Generic.List<KeyItem> Certificates
        {
            get
            {
                return certs ?? (certs = new System.Collections.Generic.List<KeyItem>());
            }
        }

        public string FileName
        {
            get;
        }

        public pkContainerType ContainerType
        {
            get;
            private set;
        }

        public System.Collections.Generic.List<byte[]> Keys
        {
            get
            {
                if (keys == null)
                {
                    keys = new System.Collections.Generic.List<byte[]>();
                }
                return keys;
            }
        }

        public System.Collections.Generic.List<string> SubjectKeyIdentifiers
        {
            get
            {
                if (publicKeyIds == null) publicKeyIds = new System.Collections.Generic.List<string>();

                return publicKeyIds;
            }
        }

        public string PublicKeyId
        {
            get;
            private set;
        }

        public string Pass
        {
            get;
            private set;
        }

        /// <summary>
        /// Requires at least one extracted key and at least one attached certificate; the two
        /// counts are not compared with each other.
        /// </summary>
        public bool HasCertificates
        {
            get
            {
                return Keys.Count != 0 && Certificates.Count != 0;
            }
        }
        public void SetCertificate(byte[] crt)
        {
            Cert = crt;
        }

        /// <summary>
        /// Opens the container with pass and records each key that passes, where the password test
        /// is re-encrypting the key from pass to the same pass. It can change Key and ContainerType
        /// in place, and it adds to the lists without clearing them, so repeated calls can add the
        /// same key again.
        /// </summary>
        public KeyItem.CheckResult CheckPassword(string pass)
        {
            KeyItem.CheckResult checkResult = KeyItem.CheckResult.WRONG_PASS;
            var passBytes = System.Text.Encoding.UTF8.GetBytes(pass);
            if (Key == null)
                return KeyItem.CheckResult.ERROR_DATA;
            switch (ContainerType)
            {
                case pkContainerType.pkASN:
                case pkContainerType.pkJKS:
                    // A JKS container is replaced by its exported ASN form and the type is
                    // switched to pkASN, so it then follows the ASN path. A failure to load it is
                    // reported as WRONG_PASS.
                    if (ContainerType == pkContainerType.pkJKS)
                        try
                        {
                            Key = CSP.LoadPBKey(Key, passBytes).Export();
                            ContainerType = pkContainerType.pkASN;
                        }
                        catch (Exception ex)
                        {
                            Core.Logger.LogException("pkJKS", ex);
                            return KeyItem.CheckResult.WRONG_PASS;
                        }

                    try
                    {
                        int fileCount = CSP.PfxGetFileCount(Key, passBytes, 2);
                        // Zero entries in the store gives ERROR_DATA.
                        if (fileCount != 0)
                        {
                            checkResult = KeyItem.CheckResult.SUCCESS;
                            for (int nindex = 0; nindex < fileCount; nindex++)
                            {
                                var pfxcont = CSP.PfxGetFile(Key, passBytes, 2, nindex);
                                var pfxid = CSP.PfxGetId(Key, passBytes, 2, nindex);
                                // After the loop, PublicKeyId holds the id of the last entry
                                // processed.
                                PublicKeyId = Codec.toHexString(pfxid);
                                // Once an entry fails, checkResult is no longer SUCCESS, so every
                                // later entry is also marked WRONG_PASS and is not added. The
                                // result is that of the last entry: for entries A, B (null) and C,
                                // only A is added and the call returns WRONG_PASS.
                                if (checkResult == KeyItem.CheckResult.SUCCESS && pfxcont != null)
                                {
                                    byte[] reencrypted = null;
                                    // When the entry has no stored id, each user certificate is
                                    // tried against the key. Every match overwrites PublicKeyId,
                                    // so the last matching certificate wins, and errors from
                                    // single checks are ignored.
                                    if (string.IsNullOrWhiteSpace(PublicKeyId))
                                        if (Core.Crypto.UserCerts?.Count > 0)
                                            foreach (var cert in Core.Crypto.UserCerts)
                                                try
                                                {
                                                    if (CSP.CheckKeyPair(cert.CertBuf, pfxcont, passBytes)) PublicKeyId = cert.SubjectKeyId;
                                                }
                                                catch
                                                {
                                                }
                                    // An exception from re-encryption ends the whole call with
                                    // WRONG_PASS. It is caught here, so it never reaches the IIT
                                    // fallback below.
                                    try
                                    {
                                        reencrypted = CSP.ChangeKeystoragePassword(pfxcont, passBytes, passBytes);
                                    }
                                    catch
                                    {
                                        return KeyItem.CheckResult.WRONG_PASS;
                                    }

                                    if (reencrypted == null)
                                    {
                                        checkResult = KeyItem.CheckResult.WRONG_PASS;
                                    }
                                    else
                                    {
                                        checkResult = KeyItem.CheckResult.SUCCESS;
                                        Pass = pass;
                                        Keys.Add(pfxcont);
                                        SubjectKeyIdentifiers.Add(PublicKeyId);
                                    }
                                }
                                else
                                {
                                    checkResult = KeyItem.CheckResult.WRONG_PASS;
                                }
                            }
                        }
                        else
                        {
                            return KeyItem.CheckResult.ERROR_DATA;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure while reading the store falls back to converting it as an
                        // IIT container. Entries already added before the failure stay in the
                        // lists.
                        Core.Logger.LogException("PfxGetFileCount", ex);
                        try
                        {
                            var converted = CSP.ConvertIITContainerToQL(Key, passBytes);
                            // The converted array alternates container and id, so stepping by two
                            // pairs converted[i] with converted[i+1]. The first entry that
                            // re-encrypts is recorded and returned at once: for [c0,id0,c1,id1]
                            // where c0 fails, only c1 is recorded. If the conversion throws, the
                            // result is WRONG_PASS.
                            for (var i = 0; i < converted.Length; i += 2)
                            {
                                var reencrypted = CSP.ChangeKeystoragePassword(converted[i], passBytes, passBytes);
                                var keyId = Codec.toHexString(converted[i + 1]);
                                if (reencrypted == null)
                                {
                                    checkResult = KeyItem.CheckResult.WRONG_PASS;
                                    continue;
                                }

                                checkResult = KeyItem.CheckResult.SUCCESS;
                                Pass = pass;
                                Keys.Add(converted[i]);
                                SubjectKeyIdentifiers.Add(keyId);
                                return checkResult;
                            }
                        }
                        catch (Exception ex2)
                        {
                            checkResult = KeyItem.CheckResult.WRONG_PASS;
                            Core.Logger.LogException("PfxGetFileCount", ex2);
                        }
                    }

                    break;
                case pkContainerType.pkQLB:
                case pkContainerType.pkBZ:
                    try
                    {
                        var ptr = 0;
                        // The signature at the start of Key decides how many bytes to skip; an
                        // unknown signature gives ERROR_DATA.
                        if (Envelope.CheckSignature(Envelope.QLB_PRIVATE_KEY, Key))
                            ptr = Envelope.QLB_PRIVATE_KEY.Length;
                        else if (Envelope.CheckSignature(Envelope.BZ_PRIVATE_KEY, Key))
                            ptr = Envelope.BZ_PRIVATE_KEY.Length;
                        else
                            return KeyItem.CheckResult.ERROR_DATA;
                        using (var input = new System.IO.MemoryStream(Key))
                        {
                            using (var envelopeInputStream = new EnvelopeInputStream(input))
                            {
                                envelopeInputStream.SkipBytes(ptr);
                                var cont = envelopeInputStream.ReadBufIntSize();
                                var keyId = envelopeInputStream.ReadBufIntSize();
                                // Unlike the ASN path, the id here is read as UTF-8 text rather
                                // than converted to hex.
                                PublicKeyId = System.Text.Encoding.UTF8.GetString(keyId, 0, keyId.Length);
                                var reencrypted = CSP.ChangeKeystoragePassword(cont, passBytes, passBytes);
                                if (reencrypted == null)
                                {
                                    checkResult = KeyItem.CheckResult.WRONG_PASS;
                                }
                                else
                                {
                                    checkResult = KeyItem.CheckResult.SUCCESS;
                                    Pass = pass;
                                    Keys.Add(cont);
                                    // On success Key is replaced by the bare container, so it no
                                    // longer starts with either envelope signature.
                                    Key = cont;
                                    SubjectKeyIdentifiers.Add(PublicKeyId);
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Any exception in this branch, including one from re-encryption, gives
                        // ERROR_OVER rather than WRONG_PASS.
                        return KeyItem.CheckResult.ERROR_OVER;
                    }

                    break;
                default:
                    return KeyItem.CheckResult.ERROR_DATA;
            }

            return checkResult;
        }
    }

    internal class Util
    {
        /// <summary>
        /// Returns the same array, not a copy, so a caller that stores the result shares it with
        /// the source.
        /// </summary>
        public static byte[] GetClone(byte[] src)
        {
            return src;
        }

        /// <summary>
        /// Builds a new string with the same text; a null source yields an empty string.
        /// </summary>
        public static string GetClone(string src)
        {
            return new System.Text.StringBuilder(src).ToString();
        }

        public static DateTime GetClone(DateTime src)
        {
            return new DateTime(src.Year, src.Month, src.Day, src.Hour, src.Minute, src.Second);
        }

        /// <summary>
        /// Compares only the first length bytes. It returns false if either array is null or
        /// shorter than length, and true for a length of 0 when both arrays exist.
        /// </summary>
        public static bool Equals(byte[] buf1, byte[] buf2, int length)
        {
            if (buf1 == null || buf2 == null || buf1.Length < length || buf2.Length < length) return false;
            for (var i = 0; i < length; i++)
                if (buf1[i] != buf2[i])
                    return false;
            return true;
        }

        /// <summary>
        /// Two nulls count as equal; otherwise the lengths must match before the bytes are
        /// compared.
        /// </summary>
        public static bool Equals(byte[] buf1, byte[] buf2)
        {
            if (buf1 == null && buf2 == null) return true;
            if (buf1 == null || buf2 == null || buf1.Length != buf2.Length) return false;
            return Equals(buf1, buf2, buf1.Length);
        }

        public static string GetStr(string src)
        {
            // Whitespace-only text is also turned into an empty string.
            if (!string.IsNullOrWhiteSpace(src)) return src;
            return "";
        }

        /// <summary>
        /// The bytes of buf1 come first, followed by the bytes of buf2.
        /// </summary>
        public static byte[] Concat(byte[] buf1, byte[] buf2)
        {
            var result = new byte[buf1.Length + buf2.Length];
            Buffer.BlockCopy(buf1, 0, result, 0, buf1.Length);
            Buffer.BlockCopy(buf2, 0, result, buf1.Length, buf2.Length);
            return result;
        }

        /// <summary>
        /// Writes two uppercase hex digits per byte, adding a leading zero where needed: {0x0A,
        /// 0xFF} gives "0AFF".
        /// </summary>
        public static string HexStrFromBytes(byte[] inBuf)
        {
            var hex = string.Empty;
            for (var i = 0; i < inBuf.Length; i++)
            {
                var digits = Convert.ToString(inBuf[i], 16).ToUpper();
                hex = hex + ((digits.Length < 2) ? ("0" + digits) : digits);
            }

            return hex;
        }
    }
}
