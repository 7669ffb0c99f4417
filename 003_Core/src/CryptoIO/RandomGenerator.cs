using System;

using CSPLibNET;

namespace CryptoIO
{
    /// <summary>
    /// Process-wide source of random bytes; prefers Dstu4145Rng and falls back to the platform
    /// cryptographic generator.
    /// </summary>
    public class RandomGenerator
    {
        private static RandomGenerator instance;

        private static readonly object locker = new object();

        private readonly Dstu4145Rng rng;

        private readonly Random rngSystem;

        /// <summary>
        /// Only a CryptoLibException from Dstu4145Rng switches to the fallback; any other exception
        /// leaves the constructor.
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

        /// <summary>
        /// The outer null check skips the lock once the instance exists; the inner check under the
        /// lock keeps two racing threads from each building one.
        /// </summary>
        public static RandomGenerator Instance
        {
            get
            {
                if (instance == null)
                    lock (locker)
                    {
                        if (instance == null) instance = new RandomGenerator();
                    }

                return instance;
            }
        }

        /// <summary>
        /// Any failure is logged and the bytes then come from SystemRandomBytes, so callers get
        /// length bytes unless length is negative.
        /// </summary>
        public byte[] NextBytes(int length)
        {
            try
            {
                if (rng != null)
                    return rng.NextBytes(length);
                // rngSystem only selects this path; the bytes themselves come from the platform
                // generator.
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
        /// Length zero gives an empty array.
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
        public static void Log(Exception ex)
        {
            if (ex is CryptoLibException)
                Core.Logger.LogException("CryptoProvider", ex);
            else
                Core.Logger.LogException("CryptoProvider", ex);
        }
    }

    public class KeyItem
    {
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
        /// True while ContBuf still holds a BZ-format container that ConvertContToQL has not yet
        /// converted.
        /// </summary>
        private bool isContBZ;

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
        /// True when EDRPOU is empty or whitespace. Otherwise false for 10 or more characters or
        /// when either of the first two is not a digit: "12345678" gives true, "1234567890" and
        /// "A2345678" give false.
        /// </summary>
        public bool IsJur
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(EDRPOU))
                {
                    if (EDRPOU.Length >= 10)
                        return false;
                    var array = EDRPOU.ToCharArray();
                    if (array.Length >= 1 && !char.IsDigit(array[0]))
                        return false;
                    if (array.Length >= 2 && !char.IsDigit(array[1]))
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// ASNBuffer gets a fresh array here; the other members go through Util.GetClone or plain
        /// assignment.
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
            if (ki.ASNBuffer != null && ki.ASNBuffer.Length != 0)
            {
                ASNBuffer = new byte[ki.ASNBuffer.Length];
                Array.Copy(ki.ASNBuffer, ASNBuffer, ki.ASNBuffer.Length);
            }

            SerialNumber = ki.SerialNumber;
            AccessTimeStamping = ki.AccessTimeStamping;
        }

        public void setContFileName(string fn)
        {
            KeyFileName = fn;
        }

        /// <summary>
        /// ERROR_DATA covers missing buffers, a failed pair check and other crypto errors; library
        /// error code 1016 maps to WRONG_PASS; only non-crypto exceptions reach ERROR_OVER.
        /// </summary>
        public CheckResult Check(byte[] pass)
        {
            if (ContBuf == null || CertBuf == null) return CheckResult.ERROR_DATA;
            try
            {
                // A BZ container is converted first so CheckKeyPair sees the same format as after
                // any earlier conversion.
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
        /// Writes the re-encrypted container to KeyFileName and returns false on any failure.
        /// </summary>
        public bool ChangePass(byte[] oldPass, byte[] newPass)
        {
            try
            {
                ConvertContToQL(oldPass);
                var numArray = CSP.ChangeKeystoragePassword(ContBuf, oldPass, newPass);
                var newZS2Cont = GetNewZS2Cont(numArray);
                // The file is written before ContBuf is updated, so if the write throws ContBuf
                // keeps the old-password container.
                Core.Config.PlatformInfo.FileWriteAllBytes(KeyFileName, newZS2Cont);
                ContBuf = Util.GetClone(numArray);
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
        /// Id is Base64 of the UTF-8 bytes of issuer followed by serial number. String fields pass
        /// through GetClone, which turns null into "", so DRFO.Length below does not throw on a
        /// missing value.
        /// </summary>
        public KeyItem(byte[] cert, string fileName)
        {
            var uACertificateInfo = CSP.GetCertificateInfo(cert);
            Id = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(uACertificateInfo.issuer + uACertificateInfo.serialNumber));
            CertBuf = Util.GetClone(cert);
            CertFileName = Util.GetClone(fileName);
            // When commonName equals this marker, ignoring case, the organisation name is shown
            // instead.
            Name = Util.GetClone(uACertificateInfo.subject.commonName.Equals("$$$NameOrg$$$", StringComparison.OrdinalIgnoreCase) ? uACertificateInfo.subject.organizationName : uACertificateInfo.subject.commonName);
            Surname = Util.GetClone(uACertificateInfo.subject.surname);
            GivenName = Util.GetClone(uACertificateInfo.subject.givenName);
            DRFO = Util.GetClone(uACertificateInfo.subject.DRFO);
            EDRPOU = Util.GetClone(uACertificateInfo.subject.EDRPOU);
            // An empty DRFO takes the EDRPOU value.
            if (DRFO.Length == 0) DRFO = EDRPOU;
            OrgName = Util.GetClone(uACertificateInfo.subject.organizationName);
            SubjectKeyId = Util.GetClone(uACertificateInfo.subjectKeyIdentifier);
            CertType = GetCertType(uACertificateInfo);
            // A missing validity bound becomes the current local time.
            DateTimeBeg = uACertificateInfo.validAfterLocal ?? DateTime.Now;
            DateTimeEnd = uACertificateInfo.validBeforeLocal ?? DateTime.Now;
            IsUSCCertificate = (uACertificateInfo.issuerID.Length >= "UA-36865753-03".Length && uACertificateInfo.issuerID.StartsWith("UA-36865753-03"));
            // CanCrypt needs either bit of mask 40; CanSign needs both bits of mask 192.
            CanCrypt = ((uACertificateInfo.keyUsage & 40) != 0);
            CanSign = ((uACertificateInfo.keyUsage & 192) == 192);
            IssuerID = uACertificateInfo.issuerID;
            SerialNumber = Util.GetClone(uACertificateInfo.subject.serialNumber);
            AccessTimeStamping = uACertificateInfo.accessTimeStamping;
        }

        public bool HasCont()
        {
            return ContBuf != null;
        }
        public void SetContBuf(byte[] data, string fileName)
        {
            ContBuf = Util.GetClone(data);
            KeyFileName = fileName;
        }
        /// <summary>
        /// Accepts data only when it starts with the QLB or BZ signature. After the signature come
        /// a length-prefixed container and a length-prefixed key id. Any exception gives false.
        /// </summary>
        public bool SetCont(byte[] data, string fileName)
        {
            try
            {
                if (CertBuf == null) return false;
                var flag = false;
                int num = 0;
                if (Envelope.CheckSignature(Envelope.QLB_PRIVATE_KEY, data))
                    num = Envelope.QLB_PRIVATE_KEY.Length;
                else if (Envelope.CheckSignature(Envelope.BZ_PRIVATE_KEY, data))
                {
                    num = Envelope.BZ_PRIVATE_KEY.Length;
                    flag = true;
                }
                else
                    return false;

                using (var input2 = new System.IO.MemoryStream(data))
                {
                    using (var envelopeInputStream = new EnvelopeInputStream(input2))
                    {
                        envelopeInputStream.SkipBytes(num);
                        var data2 = envelopeInputStream.ReadBufIntSize();
                        var id = envelopeInputStream.ReadBufIntSize();
                        var bytes = System.Text.Encoding.UTF8.GetBytes(SubjectKeyId);
                        // Only the first bytes.Length bytes of the stored id are compared, so a
                        // longer id sharing SubjectKeyId as a prefix still matches.
                        if (Util.Equals(id, bytes, bytes.Length))
                        {
                            ContBuf = Util.GetClone(data2);
                            // A BZ container is kept as is and converted on the next Check or
                            // ChangePass.
                            isContBZ = flag;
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
        /// Runs at most once per container because isContBZ is cleared afterwards. Library
        /// exceptions propagate to the caller.
        /// </summary>
        public void ConvertContToQL(byte[] pass)
        {
            if (isContBZ && ContBuf != null && CertBuf != null)
            {
                var objArray = CSP.ConvertOldContainer(ContBuf, pass, null, CertBuf);
                ContBuf = Util.GetClone(objArray);
                isContBZ = false;
            }
        }

        /// <summary>
        /// Writes the same layout SetCont reads: signature, container, SubjectKeyId, then a subject
        /// description string.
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
                        var uACertificateInfo = CSP.GetCertificateInfo(CertBuf);
                        var data = new System.Text.StringBuilder(1024)
                            .Append("CN=" + Util.GetStr(uACertificateInfo.subject.surname) + " " + Util.GetStr(uACertificateInfo.subject.givenName) + ";")
                            .Append("T=" + Util.GetStr(uACertificateInfo.subject.title) + ";")
                            .Append("C=UA;")
                            .Append("O=" + Util.GetStr(uACertificateInfo.subject.organizationName) + ";")
                            .Append("OU=" + Util.GetStr(uACertificateInfo.subject.EDRPOU) + ";")
                            .Append("Qualifier=" + Util.GetStr(uACertificateInfo.subject.qualifier) + ";")
                            .Append("SN=" + Util.GetStr(uACertificateInfo.subject.surname) + ";")
                            .Append("GN=" + Util.GetStr(uACertificateInfo.subject.givenName) + ";")
                            .Append("Postal code=" + Util.GetStr(uACertificateInfo.subject.postalCode) + ";")
                            .Append("L=" + Util.GetStr(uACertificateInfo.subject.locality) + ";")
                            .Append("P=" + Util.GetStr(uACertificateInfo.subject.province) + ";")
                            .Append("Postal address=" + Util.GetStr(uACertificateInfo.subject.address) + ";")
                            .Append("Serial number=" + Util.GetStr(uACertificateInfo.subject.serialNumber) + ";")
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

        public byte[] GetZS2ContFromIIT(byte[] cont)
        {
            return GetNewZS2Cont(cont);
        }

        /// <summary>
        /// The extended key usage bits take priority; otherwise the subject qualifier is parsed as
        /// an integer. Anything else gives -1.
        /// </summary>
        private int GetCertType(UACertificateInfo ci)
        {
            var certificateType = CertificateType.get(ci.extKeyUsage);
            if (certificateType != -1) return certificateType;
            if (string.IsNullOrWhiteSpace(ci.subject.qualifier)) return -1;
            return int.TryParse(ci.subject.qualifier, out certificateType) ? certificateType : -1;
        }

        public string FileName
        {
            get
            {
                return CertFileName;
            }
        }

        /// <summary>
        /// Replaces the first "FC_" (checked before "FS_") with "_": "KeyFC_1.cer" becomes
        /// "Key_1.cer". Returns "" when neither occurs.
        /// </summary>
        public string NormalizedFileName
        {
            get
            {
                var empty = "";
                var num = CertFileName.IndexOf("FC_", StringComparison.OrdinalIgnoreCase);
                var num2 = CertFileName.IndexOf("FS_", StringComparison.OrdinalIgnoreCase);
                if (num >= 0)
                    empty = CertFileName.Substring(0, num) + "_" + CertFileName.Substring(num + 3);
                else if (num2 >= 0) empty = CertFileName.Substring(0, num2) + "_" + CertFileName.Substring(num2 + 3);

                return empty;
            }
        }

        public string SubjectKeyId
        {
            get;
        }
    }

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
        /// The first matching bit in this order wins: 65536|131072 gives 0.
        /// </summary>
        public static int get(int ExtKeyUsage)
        {
            if ((ExtKeyUsage & 65536) != 0) return 0;
            if ((ExtKeyUsage & 131072) != 0) return 1;
            if ((ExtKeyUsage & 262144) != 0) return 2;
            if ((ExtKeyUsage & 524288) != 0) return 3;
            if ((ExtKeyUsage & 1048576) != 0) return 5;
            if ((ExtKeyUsage & 2097152) != 0) return 6;
            return -1;
        }
    }

    public class SecretKey
    {
        private System.Collections.Generic.List<KeyItem> certs;

        private System.Collections.Generic.List<byte[]> keys;

        private System.Collections.Generic.List<string> publicKeyIds;

        /// <summary>
        /// The container type is decided from both the content and the file name.
        /// </summary>
        public SecretKey(byte[] cont, string fileName)
        {
            Key = cont;
            FileName = fileName;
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
        /// Needs at least one unlocked key and at least one certificate.
        /// </summary>
        public bool HasCertificates
        {
            get
            {
                var count = Keys.Count;
                var count2 = Certificates.Count;
                return count != 0 && count2 != 0;
            }
        }
        public void SetCertificate(byte[] crt)
        {
            Cert = crt;
        }

        /// <summary>
        /// pass must be non-null because it is encoded before Key is checked. Keys and
        /// SubjectKeyIdentifiers are appended in step and are never cleared here.
        /// </summary>
        public KeyItem.CheckResult CheckPassword(string pass)
        {
            KeyItem.CheckResult checkResult = KeyItem.CheckResult.WRONG_PASS;
            var bytes = System.Text.Encoding.UTF8.GetBytes(pass);
            if (Key == null)
                return KeyItem.CheckResult.ERROR_DATA;
            switch (ContainerType)
            {
                case pkContainerType.pkASN:
                case pkContainerType.pkJKS:
                    if (ContainerType == pkContainerType.pkJKS)
                        try
                        {
                            // The JKS data is replaced by its exported form and then read as PFX
                            // below. Later calls take the pkASN branch.
                            var p10 = CSP.LoadPBKey(Key, bytes).Export();
                            Key = p10;
                            ContainerType = pkContainerType.pkASN;
                        }
                        catch (Exception ex8)
                        {
                            Core.Logger.LogException("pkJKS", ex8);
                            return KeyItem.CheckResult.WRONG_PASS;
                        }

                    try
                    {
                        // A count of zero gives ERROR_DATA; an exception moves on to the IIT
                        // conversion attempt below.
                        int num = CSP.PfxGetFileCount(Key, bytes, 2);
                        if (num != 0)
                        {
                            checkResult = KeyItem.CheckResult.SUCCESS;
                            for (int nindex = 0; nindex < num; nindex++)
                            {
                                var pfxcont = CSP.PfxGetFile(Key, bytes, 2, nindex);
                                var pfxid = CSP.PfxGetId(Key, bytes, 2, nindex);
                                PublicKeyId = Codec.toHexString(pfxid);
                                if (checkResult == KeyItem.CheckResult.SUCCESS && pfxcont != null)
                                {
                                    byte[] array = null;
                                    // With no id in the PFX, the id is taken from a user
                                    // certificate whose key pair matches. The last match wins.
                                    if (string.IsNullOrWhiteSpace(PublicKeyId))
                                        if (Core.Crypto.UserCerts?.Count > 0)
                                            foreach (var certs in Core.Crypto.UserCerts)
                                                try
                                                {
                                                    if (CSP.CheckKeyPair(certs.CertBuf, pfxcont, bytes)) PublicKeyId = certs.SubjectKeyId;
                                                }
                                                catch
                                                {
                                                }
                                    try
                                    {
                                        // Re-encrypting with the same password serves as the
                                        // password check. A throw ends the whole call with
                                        // WRONG_PASS.
                                        array = CSP.ChangeKeystoragePassword(pfxcont, bytes, bytes);
                                    }
                                    catch
                                    {
                                        return KeyItem.CheckResult.WRONG_PASS;
                                    }

                                    if (array == null)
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
                                    // Once any entry fails, every later entry also takes this
                                    // branch, while keys already added stay in Keys.
                                    checkResult = KeyItem.CheckResult.WRONG_PASS;
                                }
                            }
                        }
                        else
                        {
                            return KeyItem.CheckResult.ERROR_DATA;
                        }
                    }
                    catch (Exception ex7)
                    {
                        Core.Logger.LogException("PfxGetFileCount", ex7);
                        try
                        {
                            // The result alternates container and id, so pairs are read at even
                            // indexes. The first accepted pair ends the call; an empty result
                            // leaves WRONG_PASS.
                            var array2 = CSP.ConvertIITContainerToQL(Key, bytes);
                            for (var num2 = 0; num2 < array2.Length; num2 += 2)
                            {
                                var numArray2 = CSP.ChangeKeystoragePassword(array2[num2], bytes, bytes);
                                var text = Codec.toHexString(array2[num2 + 1]);
                                if (numArray2 == null)
                                {
                                    checkResult = KeyItem.CheckResult.WRONG_PASS;
                                    continue;
                                }

                                checkResult = KeyItem.CheckResult.SUCCESS;
                                Pass = pass;
                                Keys.Add(array2[num2]);
                                SubjectKeyIdentifiers.Add(text);
                                return checkResult;
                            }
                        }
                        catch (Exception ex5)
                        {
                            checkResult = KeyItem.CheckResult.WRONG_PASS;
                            Core.Logger.LogException("PfxGetFileCount", ex5);
                        }
                    }

                    break;
                case pkContainerType.pkQLB:
                case pkContainerType.pkBZ:
                    try
                    {
                        var ptr = 0;
                        if (Envelope.CheckSignature(Envelope.QLB_PRIVATE_KEY, Key))
                            ptr = Envelope.QLB_PRIVATE_KEY.Length;
                        else if (Envelope.CheckSignature(Envelope.BZ_PRIVATE_KEY, Key))
                            ptr = Envelope.BZ_PRIVATE_KEY.Length;
                        else
                            return KeyItem.CheckResult.ERROR_DATA;
                        using (var input2 = new System.IO.MemoryStream(Key))
                        {
                            using (var envelopeInputStream = new EnvelopeInputStream(input2))
                            {
                                envelopeInputStream.SkipBytes(ptr);
                                var bytes2 = envelopeInputStream.ReadBufIntSize();
                                var array3 = envelopeInputStream.ReadBufIntSize();
                                // The key id is stored as UTF-8 text, unlike the hex ids from the
                                // PFX paths.
                                PublicKeyId = System.Text.Encoding.UTF8.GetString(array3, 0, array3.Length);
                                var array4 = CSP.ChangeKeystoragePassword(bytes2, bytes, bytes);
                                if (array4 == null)
                                {
                                    checkResult = KeyItem.CheckResult.WRONG_PASS;
                                }
                                else
                                {
                                    checkResult = KeyItem.CheckResult.SUCCESS;
                                    Pass = pass;
                                    Keys.Add(bytes2);
                                    // Key now holds the bare container with no signature, so a
                                    // repeated call on this object returns ERROR_DATA.
                                    Key = bytes2;
                                    SubjectKeyIdentifiers.Add(PublicKeyId);
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Malformed envelopes and library errors both end up here.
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
        public static byte[] GetClone(byte[] src)
        {
            return src;
        }

        public static string GetClone(string src)
        {
            // A null string becomes "".
            return new System.Text.StringBuilder(src).ToString();
        }

        public static DateTime GetClone(DateTime src)
        {
            // Milliseconds and Kind are dropped: 12:00:00.750 Local becomes 12:00:00 Unspecified.
            return new DateTime(src.Year, src.Month, src.Day, src.Hour, src.Minute, src.Second);
        }

        /// <summary>
        /// False if either buffer is null or shorter than length; length 0 with two non-null
        /// buffers gives true.
        /// </summary>
        public static bool Equals(byte[] buf1, byte[] buf2, int length)
        {
            if (buf1 == null || buf2 == null || buf1.Length < length || buf2.Length < length) return false;
            for (var i = 0; i < length; i++)
                if (buf1[i] != buf2[i])
                    return false;
            return true;
        }

        public static bool Equals(byte[] buf1, byte[] buf2)
        {
            // Two nulls compare equal; one null never does.
            if (buf1 == null && buf2 == null) return true;
            if (buf1 == null || buf2 == null || buf1.Length != buf2.Length) return false;
            return Equals(buf1, buf2, buf1.Length);
        }

        public static string GetStr(string src)
        {
            // Whitespace-only input also becomes "".
            if (!string.IsNullOrWhiteSpace(src)) return src;
            return "";
        }

        public static byte[] Concat(byte[] buf1, byte[] buf2)
        {
            var array = new byte[buf1.Length + buf2.Length];
            Buffer.BlockCopy(buf1, 0, array, 0, buf1.Length);
            Buffer.BlockCopy(buf2, 0, array, buf1.Length, buf2.Length);
            return array;
        }

        /// <summary>
        /// Two uppercase hex digits per byte: {0x0A, 0xFF} gives "0AFF". An empty array gives "".
        /// </summary>
        public static string HexStrFromBytes(byte[] inBuf)
        {
            var text = string.Empty;
            for (var i = 0; i < inBuf.Length; i++)
            {
                var text2 = Convert.ToString(inBuf[i], 16).ToUpper();
                text = text + ((text2.Length < 2) ? ("0" + text2) : text2);
            }

            return text;
        }
    }
}
