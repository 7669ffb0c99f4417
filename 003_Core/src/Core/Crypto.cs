/*
 * Wraps the native crypto library in a static API that holds one active key and password for the
 * whole program. Init loads certificates and raw key files from the platform certificate folder
 * into shared lists. KeyCheck then opens containers with a password, links them to certificates
 * through FindAllMatchedKeys, and sets Cert and its Pass. Most signing, encryption and decryption
 * members read that active Cert, turn strings into bytes and call Provider or CSPLibNET. They
 * mostly return Base64, or an empty string when a guard fails or the library returns nothing.
 * Other members create signing and encryption key requests, read certificate details, add
 * timestamps to signatures and do symmetric session encryption.
 */
namespace Core
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    using global::CryptoIO;

    using Newtonsoft.Json;

    using Core.Common;

    /// <summary>
    /// Класс описывает все возможные методы-атрибуты шифровальной библиотеки
    /// </summary>
    public static class Crypto {
        /// <summary>
        /// WebClient that applies TspTimeout (5000 ms) to every request it creates. A timestamp
        /// server that does not answer ends the attempt after five seconds, so SignP7S_1251 can
        /// move on to the fallback server or give up.
        /// </summary>
        private class TspWebClient : System.Net.WebClient {
            protected override System.Net.WebRequest GetWebRequest(Uri uri) {
                System.Net.WebRequest request = base.GetWebRequest(uri);

                request.Timeout = Crypto.TspTimeout;

                return request;
            }
        }

        #region Private

        /// <summary>
        /// Fallback timestamp server, used when the signing key names none; a key's own address is
        /// also compared against it.
        /// </summary>
        private const string TspUrlDefault = "http://acskidd.gov.ua/services/tsp";

        private const int TspTimeout = 5000;
        /// <summary>
        /// Content type sent with the raw timestamp request body.
        /// </summary>
        private const string ContentType = "application/octet-stream";

        #endregion

        #region Public

        /// <summary>
        /// Ключ (сертификат) для шифрования/дешифрования
        /// </summary>
        public static KeyItem Cert = null;

        /// <summary>
        /// SetDemoCert copies this into Cert so the usual signing calls run with it.
        /// </summary>
        public static KeyItem DemoCert = null;

        /// <summary>
        /// Центральный ключ (сертификат) - специфические данные
        /// </summary>
        private static readonly KeyItem ServerCert = null;

        /// <summary>
        /// Raw key file contents keyed by the name LoadKeyFiles gives them. KeyCheck(item, pwd)
        /// matches these keys against KeyItem.KeyFileName, and FindAllMatchedKeys wraps each
        /// non-null entry in a SecretKey.
        /// </summary>
        private static Dictionary<string, byte[]> UserKeys;

        /// <summary>
        /// Certificates loaded by Init. Most lookups below iterate this list directly, so Init has
        /// to run before them.
        /// </summary>
        public static List<KeyItem> UserCerts;

        /// <summary>
        /// Replaced with a new list on every FindAllMatchedKeys call, so it holds only the key
        /// files that the last password opened.
        /// </summary>
        public static List<SecretKey> SecretKeys;

        /// <summary>
        /// Signing certificates with duplicate Ids removed. The All check over the growing list
        /// keeps the first occurrence in UserCerts order.
        /// </summary>
        public static List<KeyItem> Certificates {
            get {
                List<KeyItem> list = new List<KeyItem>();
                foreach (KeyItem key in UserCerts.Where(c => c.CanSign)) {
                    if (list.All(c => c.Id != key.Id)) {
                        list.Add(key);
                    }
                }

                return list;
            }
        }

        /// <summary>
        /// Zero before Init has created the dictionary.
        /// </summary>
        public static int KeysOnDisk => UserKeys?.Count ?? 0;

        /// <summary>
        /// Each name is cut at its last slash and keeps the slash, so a key stored as
        /// certs/user.ZS2 is listed as /user.ZS2.
        /// </summary>
        public static List<string> KeyNames {
            get {
                List<string> list = new List<string>();
                if (UserKeys?.Count > 0) {
                    foreach (var kvp in UserKeys) {
                        string name = kvp.Key;
                        name = name.Substring(name.LastIndexOf("/", StringComparison.OrdinalIgnoreCase));
                        list.Add(name);
                    }
                }

                return list;
            }
        }

        /// <summary>
        /// True once Init has loaded at least one certificate. KeyCheck and ChangePass refuse to
        /// work without it.
        /// </summary>
        public static bool isHasKey {
            get {
                if (UserCerts == null || UserCerts.Count == 0)
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Needs both the server certificate and an active Cert. Encrypt and Decrypt repeat the
        /// same test and return an empty string when it fails.
        /// </summary>
        public static bool isCanCrypt {
            get {
                if (ServerCert == null || Cert == null)
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Ищем от этого ключа пару с тем же серийным номером и того же типа: на подпись или шифрования.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public static KeyItem GetPair(KeyItem item) {
            KeyItem result = null;
            foreach (KeyItem key in UserCerts) {
                // Serial numbers are compared without their last two characters, so serials ending
                // in AB01 and AB02 share a base. Every serial must have at least two characters.
                string keySerialBase = key.SerialNumber.Substring(0, key.SerialNumber.Length - 2);
                string itemSerialBase = item.SerialNumber.Substring(0, item.SerialNumber.Length - 2);

                // A candidate must share DRFO, certificate type and serial base. The two checks
                // below then require the opposite capability: for a signing item the match must be
                // able to encrypt, and otherwise it must be able to sign. The first such key in
                // UserCerts order wins, or null if there is none.
                if (key.DRFO == item.DRFO && key.CertType == item.CertType && keySerialBase == itemSerialBase) {
                    if (item.CanSign)
                        if (!key.CanCrypt)
                            continue;

                    if (!item.CanSign)
                        if (!key.CanSign)
                            continue;

                    result = key;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Подготавливаем все ключи, которые лежат на диске.
        /// </summary>
        public static void Init(Events.EmptyDelegate callback, bool checkDates = true, bool signOnly = false) {
            // Clear mutates the existing list objects, so any code still holding them sees them
            // emptied. Both fields are then replaced by the Provider results below.
            if (UserCerts?.Count > 0) {
                UserCerts.Clear();
            }
            if (UserKeys == null)
                UserKeys = new Dictionary<string, byte[]>();
            else
                UserKeys.Clear();

            // The certificate folder is created on first run so the loaders have a directory to
            // read.
            if (!Config.PlatformInfo.DirectoryExists(Config.PlatformInfo.CertFolder))
                Config.PlatformInfo.CreateDirectory(Config.PlatformInfo.CertFolder);
            Provider.ImportKeys();
            // checkDates and signOnly go to LoadKeys unchanged; the key files are loaded without
            // them.
            UserCerts = Provider.LoadKeys(Config.PlatformInfo.CertFolder, checkDates, signOnly);
            UserKeys = Provider.LoadKeyFiles(Config.PlatformInfo.CertFolder);

            // Runs synchronously once both lists are ready; a null callback is allowed.
            callback?.Invoke();
        }

        public static void SetDemoCert() {
            Cert = DemoCert;
        }

        /// <summary>
        /// Если указанный пароль подходит - проставляем массив Key. Возвращаем результат проверки.
        /// </summary>
        /// <param name="pwd"></param>
        /// <returns></returns>
        public static KeyItem.CheckResult KeyCheck(string pwd) {
            // With no certificates there is nothing to test, and this is reported as ERROR_OVER.
            if (!isHasKey)
                return KeyItem.CheckResult.ERROR_OVER;
            // Clearing Cert first means any failure below leaves no active key.
            Cert = null;
            // Containers are attached to the certificates first; no key file opening with pwd is a wrong password.
            if (FindAllMatchedKeys(pwd).Count == 0 && KeysOnDisk > 0)
                return KeyItem.CheckResult.WRONG_PASS;
            // If every certificate fails, the result from the last one tried is returned, so the
            // caller sees that key's failure reason.
            KeyItem.CheckResult cres = KeyItem.CheckResult.ERROR_OVER;
            foreach (KeyItem key in UserCerts) {
                // The password goes to KeyItem.Check as UTF-8 bytes, the same encoding later used
                // with Cert.Pass for signing.
                cres = key.Check(Encoding.UTF8.GetBytes(pwd));
                if (cres == KeyItem.CheckResult.OK) {
                    Cert = key;
                    Cert.Pass = pwd;
                    break;
                }
            }

            return cres;
        }

        /// <summary>
        /// Проверяем конкретный ключ на указанный пароль.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="pwd"></param>
        /// <returns></returns>
        public static KeyItem.CheckResult KeyCheck(KeyItem item, string pwd) {
            // Stays ERROR_DATA when no key file has the name in item.KeyFileName.
            KeyItem.CheckResult cres = KeyItem.CheckResult.ERROR_DATA;

            byte[] bPwd = Encoding.UTF8.GetBytes(pwd);

            foreach (var keyName in UserKeys) {
                byte[] buf = keyName.Value;
                if (buf == null)
                    continue;

                // Only the file this certificate came with is tried; every other entry is skipped.
                if (keyName.Key != item.KeyFileName)
                    continue;

                // The container type decides the path. ASN and JKS are unpacked into inner key
                // files, while BZ and QLB are attached whole with SetCont.
                pkContainerType containerType = Provider.GetContainerType(buf, item.KeyFileName);
                if (containerType == pkContainerType.pkASN || containerType == pkContainerType.pkJKS) {
                    // A JKS store is opened with the password and re-exported as ASN, so the PFX
                    // code below handles both. A failure here is reported as a wrong password.
                    if (containerType == pkContainerType.pkJKS)
                        try {
                            buf = CSPLibNET.CSP.LoadPBKey(buf, bPwd).Export();
                            containerType = pkContainerType.pkASN;
                        } catch (Exception ex) {
                            Logger.LogException("pkJKS", ex);
                            return KeyItem.CheckResult.WRONG_PASS;
                        }

                    try {
                        // Selector 2 is passed to both PFX calls as it stands. Inner files are
                        // tried in order: a file whose key pair matches item.CertBuf is attached
                        // and checked, and a failed check moves on to the next file.
                        int fileCount = CSPLibNET.CSP.PfxGetFileCount(buf, bPwd, 2);
                        // With zero inner files the loop does nothing, and the next UserKeys entry
                        // is examined.
                        for (int i = 0; i < fileCount; i++) {
                            byte[] file = CSPLibNET.CSP.PfxGetFile(buf, bPwd, 2, i);

                            // The first inner file that does not match the certificate ends the
                            // whole search with WRONG_PASS, without trying later files or other
                            // key files.
                            if (CSPLibNET.CSP.CheckKeyPair(item.CertBuf, file, bPwd)) {
                                item.SetContBuf(file, keyName.Key);

                                cres = item.Check(bPwd);
                                if (cres != KeyItem.CheckResult.OK)
                                    continue;

                                Cert = item;
                                Cert.Pass = pwd;
                                // For a JKS store, ContainerType is recorded as ASN, because
                                // containerType was switched after conversion. ASNBuffer keeps a
                                // copy of the unpacked container.
                                Cert.ContainerType = containerType;
                                Cert.ASNBuffer = Util.GetClone(buf);

                                return cres;
                            }
                            else {
                                return KeyItem.CheckResult.WRONG_PASS;
                            }
                        }
                    } catch (Exception ex) {
                        Logger.LogException("PfxGetFileCount", ex);
                        try {
                            // When the buffer cannot be read as PFX, it is converted as an IIT
                            // container instead. A null or empty result moves on to the next key
                            // file.
                            byte[][] cpkeys = CSPLibNET.CSP.ConvertIITContainerToQL(buf, bPwd);
                            if (cpkeys == null || cpkeys.Length == 0)
                                continue;

                            // Only even positions are treated as keys, stepping by two. The same
                            // match, attach and check sequence as on the PFX path follows.
                            for (int i = 0; i < cpkeys.Length; i += 2) {
                                byte[] file = cpkeys[i];
                                if (CSPLibNET.CSP.CheckKeyPair(item.CertBuf, file, bPwd)) {
                                    item.SetContBuf(file, keyName.Key);

                                    cres = item.Check(bPwd);
                                    if (cres != KeyItem.CheckResult.OK)
                                        continue;

                                    Cert = item;
                                    Cert.Pass = pwd;
                                    Cert.ContainerType = containerType;
                                    Cert.ASNBuffer = Util.GetClone(buf);
                                    return cres;
                                }
                                else {
                                    return KeyItem.CheckResult.WRONG_PASS;
                                }
                            }
                        } catch (Exception ex2) {
                            // Failing both readings is reported as a wrong password, not as bad
                            // data.
                            Logger.LogException("PfxGetFileCount", ex2);
                            return KeyItem.CheckResult.WRONG_PASS;
                        }
                    }
                }
                else if (containerType == pkContainerType.pkBZ) {
                    // For BZ and QLB files the active Cert is cleared before each try, so a failed
                    // try leaves no key active.
                    Cert = null;
                    // SetCont returning false means this buffer does not belong to the
                    // certificate, so the next file is tried. On success the password decides the
                    // result and the loop stops.
                    if (!item.SetCont(buf, keyName.Key))
                        continue;
                    else {
                        cres = item.Check(bPwd);
                        if (cres != KeyItem.CheckResult.OK)
                            continue;

                        Cert = item;
                        Cert.Pass = pwd;
                        Cert.ContainerType = containerType;

                        break;
                    }
                }
                else if (containerType == pkContainerType.pkQLB) {
                    Cert = null;
                    if (!item.SetCont(buf, keyName.Key))
                        continue;
                    else {
                        cres = item.Check(bPwd);
                        if (cres != KeyItem.CheckResult.OK)
                            continue;

                        Cert = item;
                        Cert.Pass = pwd;
                        Cert.ContainerType = containerType;

                        break;
                    }
                }
            }
            // Reached after a BZ or QLB success via break, or with the last failure, or with
            // ERROR_DATA when nothing was tried.
            return cres;
        }

        public static List<SecretKey> FindAllMatchedKeys(string pass) {
            // Every non-null key file is wrapped in a SecretKey and kept only if the password
            // opens it.
            List<SecretKey> keys = new List<SecretKey>();
            foreach (var keyName in UserKeys) {
                if (keyName.Value != null) {
                    SecretKey key = new SecretKey(keyName.Value, keyName.Key);
                    if (key.CheckPassword(pass) == KeyItem.CheckResult.OK) {
                        keys.Add(key);
                    }
                }
            }

            // The shared list is replaced, so after a wrong password SecretKeys is empty.
            SecretKeys = new List<SecretKey>();

            if (keys.Count != 0) {
                SecretKeys.AddRange(keys);
            }

            // Each opened key is then linked to certificates. A certificate that already has a
            // container is linked when its SubjectKeyId equals the key's PublicKeyId, for BZ or
            // ASN keys only. For ASN keys, a certificate without a container receives the inner
            // key whose identifier matches it. For other types, SetCont decides.
            foreach (SecretKey key in SecretKeys) {
                foreach (KeyItem item in UserCerts) {
                    if (item.HasCont()) {
                        if ((key.ContainerType == pkContainerType.pkBZ || key.ContainerType == pkContainerType.pkASN) &&
                            string.Equals(item.SubjectKeyId, key.PublicKeyId)) {
                            key.SetCertificate(item.CertBuf);
                            key.Certificates.Add(item);
                        }
                    }
                    else if (key.ContainerType == pkContainerType.pkASN) {
                        // Keys and SubjectKeyIdentifiers are parallel lists: the entry at an index
                        // in one belongs to the entry at the same index in the other.
                        for (int index = 0; index < key.Keys.Count; index++) {
                            byte[] k = key.Keys[index];
                            string s = key.SubjectKeyIdentifiers[index];
                            if (item.SubjectKeyId.Equals(s)) {
                                item.SetContBuf(k, key.FileName);
                                key.SetCertificate(item.CertBuf);
                                // Contains prevents adding the same certificate twice when several
                                // inner keys match it.
                                if (!key.Certificates.Contains(item)) {
                                    key.Certificates.Add(item);
                                }
                            }
                        }
                    }
                    else if (item.SetCont(key.Key, key.FileName)) {
                        key.SetCertificate(item.CertBuf);
                        if (!key.Certificates.Contains(item)) {
                            key.Certificates.Add(item);
                        }
                    }
                }
            }

            // Returns the same keys now held in SecretKeys, in UserKeys order.
            return keys;
        }

        /// <summary>
        /// Шифруем информацию  [IN:data - данные для шифрации] -> [OUT: string - зашифрованные данные]
        /// </summary>
        public static string Encrypt(string data) {
            // Blank input or a missing certificate gives an empty string instead of an exception.
            if (string.IsNullOrWhiteSpace(data) || ServerCert == null || Cert == null)
                return string.Empty;

            return Encrypt(data, Cert, ServerCert, Cert.Pass);
        }

        private static string Encrypt(string data, KeyItem keyuser, KeyItem keyserv, string pass) {
            byte[] bsrc = Encoding.UTF8.GetBytes(data);
            byte[] bPass = Encoding.UTF8.GetBytes(pass);

            // keyuser is passed by ref, but it is a local parameter, so any replacement made by
            // Provider does not reach Crypto.Cert. The server certificate contributes only its raw
            // bytes.
            byte[] bres = Provider.EncryptData(bsrc, ref keyuser, bPass, keyserv.CertBuf);
            // An empty library result becomes an empty string, the same value a failed guard
            // returns.
            if (bres == null || bres.Length == 0)
                return string.Empty;

            return Convert.ToBase64String(bres);
        }

        public static string EncryptP7E(string data, byte[] servcert) {
            // No guard here: Cert must already be set, and the server certificate is given as raw
            // bytes rather than as a KeyItem.
            return EncryptP7E(data, Cert, servcert, Cert.Pass);
        }

        private static string EncryptP7E(string data, KeyItem keyuser, byte[] keyserv, string pass) {
            byte[] bsrc = Encoding.UTF8.GetBytes(data);
            byte[] bPass = Encoding.UTF8.GetBytes(pass);

            byte[] bres = Provider.EncryptDataP7E(bsrc, ref keyuser, bPass, keyserv);
            if (bres == null || bres.Length == 0)
                return string.Empty;

            return Convert.ToBase64String(bres);
        }

        /// <summary>
        /// Расшифровываем информацию  [IN:data - данные для расшифровки] -> [OUT: string - расшифрованные данные]
        /// </summary>
        public static string Decrypt(string data) {
            if (string.IsNullOrWhiteSpace(data) || ServerCert == null || Cert == null)
                return string.Empty;

            return Decrypt(data, Cert, Cert.Pass);
        }

        private static string Decrypt(string data, KeyItem key, string pass) {
            // The input must be Base64, or FromBase64String throws FormatException. The plain text
            // comes back decoded as UTF-8.
            byte[] bsrc = Convert.FromBase64String(data);
            byte[] bPass = Encoding.UTF8.GetBytes(pass);

            byte[] bres = Provider.GetOriginal(bsrc, ref key, bPass);
            if (bres == null || bres.Length == 0)
                return string.Empty;

            return Encoding.UTF8.GetString(bres, 0, bres.Length);
        }

        /// <summary>
        /// Подписываем информацию [IN: data - данные которые нужно подписать]-> [OUT: string -зашифрованные данные]
        /// </summary>
        public static string Sign(string data) {
            // Unlike Encrypt, signing needs only an active Cert, not the server certificate.
            if (string.IsNullOrWhiteSpace(data) || Cert == null)
                return string.Empty;

            return Sign(data, Cert, Cert.Pass);
        }

        private static string Sign(string data, KeyItem key, string pass) {
            byte[] bPass = Encoding.UTF8.GetBytes(pass);

            byte[] bres = Provider.SignData(Encoding.UTF8.GetBytes(data), ref key, bPass);

            if (bres == null || bres.Length == 0)
                return string.Empty;

            return Convert.ToBase64String(bres);
        }

        public static string SignUA1(string data) {
            if (string.IsNullOrWhiteSpace(data) || Cert == null)
                return string.Empty;

            // Takes the first key that accepts the active password and can sign, which may differ
            // from Cert. If none is found, nothing is signed.
            KeyItem key = GetSignKey(Cert.Pass);
            if (key == null)
                return string.Empty;

            // Copies the active password onto the chosen key so that later calls with this key,
            // such as SignUA1(key, data), can use key.Pass.
            key.Pass = Cert.Pass;
            return SignUA1(data, key, key.Pass);
        }

        /// <summary>
        /// Подписываем информацию [IN: data - данные которые нужно подписать]-> [OUT: string -зашифрованные данные]
        /// </summary>
        public static string SignUA1(KeyItem key, string data) {
            // Uses the key's own Pass, which must already be set, for example by KeyCheck or by
            // the overload above.
            if (string.IsNullOrWhiteSpace(data) || key == null)
                return string.Empty;

            return SignUA1(data, key, key.Pass);
        }

        private static string SignUA1(string data, KeyItem key, string pass) {
            byte[] bPass = Encoding.UTF8.GetBytes(pass);

            byte[] bres = Provider.SignDataUA1(Encoding.UTF8.GetBytes(data), ref key, bPass);

            if (bres == null || bres.Length == 0)
                return string.Empty;

            return Convert.ToBase64String(bres);
        }

        public static string SignP7S(string data) {
            if (string.IsNullOrWhiteSpace(data) || Cert == null)
                return string.Empty;

            return SignP7S(data, Cert, Cert.Pass);
        }

        public static string SignP7S_1251(string data, bool setTimestamp) {
            if (string.IsNullOrWhiteSpace(data) || Cert == null)
                return string.Empty;

            return SignP7S_1251(data, Cert, Cert.Pass, setTimestamp);
        }

        public static string SignP7S(byte[] data) {
            // Only null or empty data is rejected here; Cert must already be set before this call.
            if (data == null || (data != null && data.Length == 0))
                return string.Empty;
            byte[] bPass = Encoding.UTF8.GetBytes(Cert.Pass);
            // Cert itself is passed by ref here, so Provider can replace the active key. The other
            // overloads pass a local copy of the reference instead.
            byte[] bres = Provider.SignP7S(data, ref Cert, bPass);

            if (bres == null || bres.Length == 0)
                return string.Empty;

            return Convert.ToBase64String(bres);
        }

        public static string SignP7S(KeyItem key, string data) {
            if (string.IsNullOrWhiteSpace(data) || key == null)
                return string.Empty;

            return SignP7S(data, key, key.Pass);
        }

        private static string SignP7S(string data, KeyItem key, string pass) {
            byte[] bPass = Encoding.UTF8.GetBytes(pass);
            byte[] bres = Provider.SignP7S(Encoding.UTF8.GetBytes(data), ref key, bPass);

            if (bres == null || bres.Length == 0)
                return string.Empty;

            return Convert.ToBase64String(bres);
        }

        private static string SignP7S_1251(string data, KeyItem key, string pass, bool setTimestamp) {
            // Both the data and the password are encoded as windows-1251 here instead of UTF-8. A
            // password with non-ASCII characters therefore yields different bytes than in the
            // other signing calls.
            Encoding windows1251 = Encoding.GetEncoding("windows-1251");
            byte[] bPass = windows1251.GetBytes(pass);
            byte[] bres = Provider.SignP7S(windows1251.GetBytes(data), ref key, bPass);

            if (bres == null || bres.Length == 0)
                return string.Empty;

            // Without a timestamp, the signature is returned as produced.
            if (!setTimestamp) {
                return Convert.ToBase64String(bres);
            }

            try {
                CSPLibNET.CADES cades = new CSPLibNET.CADES(bres);
                // Builds the timestamp request for signer index 0 from the signer's certificate;
                // the server's reply is added back to the same signer.
                byte[] tsreq = cades.createSignatureTSRequest(0, key.CertBuf);

                // The key's timestamp address is lower-cased. A missing address, or one that
                // contains the default, falls back to the default so that server is not asked
                // twice.
                string url = key.AccessTimeStamping?.ToLower();
                if (string.IsNullOrWhiteSpace(url) || url.Contains(TspUrlDefault)) {
                    url = TspUrlDefault;
                }

                // Set timestamp using server from key, then default server
                using TspWebClient webClient = new TspWebClient();
                webClient.Headers.Add("Content-Type", ContentType);

                // At most two attempts: the key's server, then the default. If the first attempt
                // already used the default, the second is skipped. A successful reply replaces
                // bres with the timestamped encoding and stops the loop.
                for (int i = 0; i < 2; i++) {
                    if (i == 1) // Repeat request if failed once
                    {
                        if (url == TspUrlDefault) {
                            break;
                        }

                        url = TspUrlDefault;
                    }

                    try {
                        byte[] tsres = webClient.UploadData(url, tsreq);
                        cades.addSignatureTS(0, tsres);
                        bres = cades.getEncoded();
                        break;
                    } catch { }
                }
            } catch { }

            // Any failure while building the request or contacting either server is swallowed, and
            // the signature without a timestamp is returned instead.
            return Convert.ToBase64String(bres);
        }

        public static void ParseP7S(byte[] signed, out List<byte[]> certs, out byte[] data) {
            certs = new List<byte[]>();

            // Certificates are read by increasing index until the library returns null, so certs
            // keeps their order in the signed data. The content is read separately.
            int index = 0;
            byte[] cert = CSPLibNET.CSP.GetSignedDataCertificate(signed, index);
            while (cert != null) {
                certs.Add(cert);
                index++;

                cert = CSPLibNET.CSP.GetSignedDataCertificate(signed, index);
            }

            data = CSPLibNET.CSP.GetSignedDataContent(signed);
        }

        public static byte[] ConvertIITKey(byte[] key, byte[] cert, string pass) {
            byte[] convertedKey = null;
            byte[][] cpkeys = null;
            try {
                // Only the first converted buffer is returned, as a copy. Any failure, including
                // an empty result array, gives null.
                cpkeys = CSPLibNET.CSP.ConvertIITContainerToUC(key, Encoding.UTF8.GetBytes(pass), cert);
                convertedKey = new byte[cpkeys[0].Length];
                Array.Copy(cpkeys[0], convertedKey, cpkeys[0].Length);
            } catch { }

            return convertedKey;
        }

        public static string SignExternal(string data, KeyItem key, string pass) {
            // A null key yields an empty string; data and pass are used as given.
            if (key == null)
                return string.Empty;

            byte[] bPass = Encoding.UTF8.GetBytes(pass);

            byte[] bres = Provider.SignExternalData(Encoding.UTF8.GetBytes(data), ref key, bPass);

            // A zero-length result also ends up as an empty string, because Base64 of no bytes is
            // empty.
            return bres != null ? Convert.ToBase64String(bres) : string.Empty;
        }

        public static string SymmetricEncrypt(string data) {
            // Without a session key the text is returned unencrypted, exactly as passed in.
            if (string.IsNullOrWhiteSpace(CurentUser.sessionKey))
                return data;

            return SymmetricEncrypt(data, CurentUser.sessionKey);
        }

        public static string SymmetricEncrypt(string data, string key) {
            byte[] bsrc = Encoding.UTF8.GetBytes(data);
            // The session key is stored as Base64 and decoded to raw bytes; true selects the
            // encrypting direction of Provider.Symmetric, and false selects decryption.
            byte[] bKey = Convert.FromBase64String(key);

            byte[] bres = Provider.Symmetric(bsrc, true, bKey);

            if (bres == null || bres.Length == 0)
                return string.Empty;

            return Convert.ToBase64String(bres);
        }

        public static string SymmetricDecrypt(string data) {
            // Mirrors SymmetricEncrypt: with no session key the input is returned untouched, so
            // both directions pass text through unchanged.
            if (string.IsNullOrWhiteSpace(CurentUser.sessionKey))
                return data;

            return SymmetricDecrypt(data, CurentUser.sessionKey);
        }

        public static string SymmetricDecrypt(string data, string key) {
            byte[] bKey = Convert.FromBase64String(key);
            // Both the key and the data are Base64; the decrypted bytes are read as UTF-8.
            byte[] bsrc = Convert.FromBase64String(data);

            byte[] bres = Provider.Symmetric(bsrc, false, bKey);

            if (bres == null || bres.Length == 0)
                return string.Empty;

            return Encoding.UTF8.GetString(bres, 0, bres.Length);
        }

        public static bool ChangePass(string oldpwd, string newpwd) {
            // Needs loaded certificates and an active Cert.
            if (!isHasKey || Cert == null)
                return false;

            // The active password follows the container, so signing goes on with the new one.
            if (!Cert.ChangePass(Encoding.UTF8.GetBytes(oldpwd), Encoding.UTF8.GetBytes(newpwd)))
                return false;
            Cert.Pass = newpwd;
            return true;
        }

        /// <summary>
        /// создание хэша данных
        /// </summary>
        public static string Hash(string data) {
            byte[] bsrc = Encoding.UTF8.GetBytes(data);
            // The digest comes from CryptoIO.MD5Core over the UTF-8 bytes and is returned as
            // Base64.
            byte[] bres = CryptoIO.MD5Core.GetHash(bsrc);

            return Convert.ToBase64String(bres);
        }
        /// <summary>
        /// Объект для облегчения доступа к свойствам сертификата
        /// </summary>
        /// <param name="cert"></param>
        /// <returns></returns>

        public static TUACertificateInfo GetCertInfo(byte[] cert) {
            // Copies each field of the library's certificate info into the app's own type. Several
            // fields are renamed: validAfter and validBefore become dtBeg and dtEnd, locality
            // becomes Rayon, province becomes Obl, and commonName becomes Name.
            TUACertificateInfo result = new TUACertificateInfo();
            CSPLibNET.UACertificateInfo sCert = CSPLibNET.CSP.GetCertificateInfo(cert);

            result.accessCaIssuers = sCert.accessCaIssuers;
            result.accessCaRepository = sCert.accessCaRepository;
            result.accessOCSP = sCert.accessOCSP;
            result.accessTimeStamping = sCert.accessTimeStamping;
            result.amount = sCert.amount;
            result.authorityKeyIdentifier = sCert.authorityKeyIdentifier;
            result.BasicConstraints = sCert.basicConstraints;
            result.CRLDistributionPoints = sCert.crlDistributionPoints;
            result.currencyCode = sCert.currencyCode;
            result.dtBeg = sCert.validAfter;
            result.dtEnd = sCert.validBefore;
            result.exponent = sCert.exponent;
            result.ExtKeyUsage = sCert.extKeyUsage;
            result.hasLimitValue = sCert.limitValue;
            result.isQualified = sCert.qualified;
            result.issuer = sCert.issuer;
            result.issuerID = sCert.issuerID;
            result.KeyUsage = sCert.keyUsage;
            result.serialNumber = sCert.serialNumber;
            result.subject = new TUASubjectInfo();
            result.subject.Adres = sCert.subject.address;
            result.subject.DRFO = sCert.subject.DRFO;
            result.subject.EDRPOU = sCert.subject.EDRPOU;
            result.subject.Email = sCert.subject.email;
            result.subject.GivenName = sCert.subject.givenName;
            result.subject.Name = sCert.subject.commonName;
            result.subject.Obl = sCert.subject.province;
            result.subject.OrganizationalUnitName = sCert.subject.organizationalUnitName;
            result.subject.OrganizationName = sCert.subject.organizationName;
            result.subject.PostalCode = sCert.subject.postalCode;
            result.subject.Qualifier = sCert.subject.qualifier;
            result.subject.Rayon = sCert.subject.locality;
            result.subject.SerialNumber = sCert.subject.serialNumber;
            result.subject.Surname = sCert.subject.surname;
            result.subject.Tel = sCert.subject.tel;
            result.subject.Title = sCert.subject.title;
            result.subjectKeyIdentifier = sCert.subjectKeyIdentifier;
            return result;
        }

        /// <summary>
        /// Создание защищенного периода.
        /// </summary>
        /// <param name="lname">Фамилия</param>
        /// <param name="fname">Имя</param>
        /// <param name="mname">Отчество</param>
        /// <param name="drfo">РНОКПП</param>
        /// <param name="region">Область</param>
        /// <param name="city">Город</param>
        /// <param name="index">Индекс</param>
        /// <param name="address">Адрес проживания</param>
        /// <param name="phone">Телефон</param>
        /// <param name="mail">E-mail</param>
        /// <param name="bpass">Пароль</param>
        /// <param name="spass">Пароль докс</param>
        /// <param name="files">Список файлов в которые сохранили ключи</param>
        /// <param name="requests">Запрос для подписи</param>
        /// <param name="requestc">Запрос на шифрование</param>
        /// <param name="fsIdentifier">Идентификатор запроса на подпись</param>
        /// <param name="fcIdentifier">Индификатор запроса на шифрование</param>
        /// <returns></returns>
        public static bool CreateSecretKey(string lname, string fname, string mname, string drfo, string region, string city, string index, string address, string phone, string mail, string bpass, string spass,
out List<string> files, out byte[] requests, out byte[] requestc, out string fsIdentifier, out string fcIdentifier) {
            // result is never changed, so the method returns true whenever it completes.
            bool result = true;
            // t is the GetHashCode of the hash of the current time text, and it tags both file
            // names and serial numbers. With drfo 1234567890 and t 12345, the signing container
            // goes to CertFolder/1234567890FS_12345.ZS2 and the encryption one to
            // CertFolder/1234567890FC_12345.ZS2.
            int t = new CSPLibNET.Gost34311Hasher().EvalHash(Encoding.UTF8.GetBytes(DateTime.Now.ToString())).GetHashCode();

            string fs_name = Config.PlatformInfo.CertFolder + "/" + drfo + "FS_" + t + ".ZS2";
            string fc_name = Config.PlatformInfo.CertFolder + "/" + drfo + "FC_" + t + ".ZS2";

            string pfs_name = Config.PlatformInfo.CertFolder + "/" + drfo + "FS_" + t + ".PCK";
            string pfc_name = Config.PlatformInfo.CertFolder + "/" + drfo + "FC_" + t + ".PCK";
            // files lists the names in this order: signing container, signing PCK, encryption
            // container, encryption PCK. This method writes only the two .ZS2 files.
            files = new List<string> { fs_name, pfs_name, fc_name, pfc_name };

            // Both containers are protected with spass, encoded as UTF-8.
            byte[] bPass = Encoding.UTF8.GetBytes(spass);

            CSPLibNET.UARequestInfo reqInf = new CSPLibNET.UARequestInfo();
            // The request values set here are passed to the library as they stand and are shared
            // by both requests.
            reqInf.exponent = 6;
            reqInf.amount = 1;
            reqInf.currencyCode = "UAH";
            reqInf.qualified = true;
            reqInf.keyUsage = 192;
            reqInf.extKeyUsage = 2097152;
            reqInf.limitValue = true;

            int useRSA = 9;

            reqInf.subject.title = "";
            // commonName is the surname and first name, plus the middle name only when one is
            // given, e.g. Surname First Middle.
            reqInf.subject.commonName = lname + " " + fname + (mname.Length > 0 ? " " + mname : "");
            reqInf.subject.givenName = fname + " " + mname;
            reqInf.subject.province = region;
            reqInf.subject.locality = city;
            reqInf.subject.postalCode = index;
            reqInf.subject.surname = lname;
            reqInf.subject.DRFO = drfo;
            reqInf.subject.address = address;
            // The signing request carries the serial drfo_(t+1) and the encryption request drfo_t;
            // with t 12345 these are 1234567890_12346 and 1234567890_12345.
            reqInf.subject.serialNumber = drfo + "_" + (t + 1).ToString();

            CSPLibNET.ContRequestBlock sreqESign = CSPLibNET.CSP.CreateSimpleCertRequest(reqInf, useRSA, bPass);

            // The same reqInf is reused: only keyUsage and the serial number change, and every
            // other field keeps the value set above.
            reqInf.keyUsage = 8; //Ключ шифрования
            reqInf.subject.serialNumber = drfo + "_" + (t).ToString();

            CSPLibNET.ContRequestBlock sreqEEncrypt = CSPLibNET.CSP.CreateSimpleCertRequest(reqInf, useRSA, bPass);

            // In demo mode no container file is written, but the requests and identifiers are
            // still produced and returned.
            if (CurentUser.authType != AuthType.Demo)
                Config.PlatformInfo.FileWriteAllBytes(fs_name, GetSkBuffer(sreqESign));
            if (CurentUser.authType != AuthType.Demo)
                Config.PlatformInfo.FileWriteAllBytes(fc_name, GetSkBuffer(sreqEEncrypt));

            CSPLibNET.UARequestInfo signReqInfo = CSPLibNET.CSP.GetUARequestInfo(sreqESign.request);
            CSPLibNET.UARequestInfo encryptReqInfo = CSPLibNET.CSP.GetUARequestInfo(sreqEEncrypt.request);

            // The subject key identifiers are read back from the generated requests, not taken
            // from reqInf.
            fsIdentifier = signReqInfo.subjectKeyIdentifier;
            fcIdentifier = encryptReqInfo.subjectKeyIdentifier;

            requests = sreqESign.request;
            requestc = sreqEEncrypt.request;

            return result;
        }

        private static byte[] GetSkBuffer(CSPLibNET.ContRequestBlock block)
 {
            // The initial capacity is the header length plus the container length plus 1024 spare
            // bytes; MemoryStream grows if that is too small.
            MemoryStream sk = new MemoryStream(Envelope.QLB_PRIVATE_KEY.Length + block.cont.Length + 1024);

            CSPLibNET.UARequestInfo reqInf = CSPLibNET.CSP.GetUARequestInfo(block.request);

            EnvelopeOutputStream envOutStream = new EnvelopeOutputStream(sk);
            // Layout: the fixed QLB_PRIVATE_KEY header bytes, then the container, the identifier
            // and the alias, written through WriteBufIntSize and WriteStrIntSize.
            envOutStream.Write(Envelope.QLB_PRIVATE_KEY);

            // 1. Container
            envOutStream.WriteBufIntSize(block.cont);

            // 2. Unique
            envOutStream.WriteStrIntSize(reqInf.subjectKeyIdentifier);

            // 3. Alias
            try {
                // The alias is a semicolon-separated list of subject fields, each passed through
                // Util.GetStr. If building it throws CryptoLibException, the alias is left out and
                // the buffer holds only the header, container and identifier.
                string subj = new StringBuilder(1024)
                    .Append("CN=" + Util.GetStr(reqInf.subject.surname) + " " + Util.GetStr(reqInf.subject.givenName) + ";")

                    .Append("T=" + Util.GetStr(reqInf.subject.title) + ";")
                    .Append("C=UA;")

                    .Append("O=" + Util.GetStr(reqInf.subject.organizationName) + ";")
                    .Append("OU=" + Util.GetStr(reqInf.subject.EDRPOU) + ";")
                    .Append("Qualifier=" + Util.GetStr(reqInf.subject.qualifier) + ";")
                    .Append("SN=" + Util.GetStr(reqInf.subject.surname) + ";")
                    .Append("GN=" + Util.GetStr(reqInf.subject.givenName) + ";")
                    .Append("Postal code=" + Util.GetStr(reqInf.subject.postalCode) + ";")
                    .Append("L=" + Util.GetStr(reqInf.subject.locality) + ";")
                    .Append("P=" + Util.GetStr(reqInf.subject.province) + ";")
                    .Append("Postal address=" + Util.GetStr(reqInf.subject.address) + ";")
                    .Append("Serial number=" + Util.GetStr(reqInf.subject.serialNumber) + ";")
                    .ToString();
                envOutStream.WriteStrIntSize(subj);
            } catch (CSPLibNET.CryptoLibException) { }

            // The bytes are copied out before both streams are disposed.
            byte[] res = sk.ToArray();

            sk.Dispose();
            envOutStream.Dispose();

            return res;
        }

        /// <summary>
        /// Поиск ключа для подписывания
        /// </summary>
        public static KeyItem GetSignKey(string pass) {
            // Returns the first certificate in UserCerts that accepts the password and can sign,
            // or null. A certificate that cannot sign is skipped even when the password fits.
            KeyItem key = null;

            byte[] bPass = Encoding.UTF8.GetBytes(pass);

            foreach (KeyItem item in UserCerts) {
                if (item.Check(bPass) != KeyItem.CheckResult.OK)
                    continue;

                if (item.CanSign) {
                    key = item;
                    break;
                }
            }

            return key;
        }

        /// <summary>
        /// поиск ключа для шифрования
        /// </summary>
        public static KeyItem GetCryptKey(string pass) {
            // Same search as GetSignKey, but the first match must be able to encrypt.
            KeyItem key = null;

            byte[] bPass = Encoding.UTF8.GetBytes(pass);

            foreach (KeyItem item in UserCerts) {
                if (item.Check(bPass) != KeyItem.CheckResult.OK)
                    continue;

                if (item.CanCrypt) {
                    key = item;
                    break;
                }
            }

            return key;
        }

        #endregion
    }
}
