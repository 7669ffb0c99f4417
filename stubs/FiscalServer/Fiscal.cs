// Stand-in of the tax service's fiscal server: registration of signed documents and offline packages by the
// server's rules, the commands the app calls, signed TICKET answers and time stamps.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using CSPLibNET;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;

namespace FiscalServer
{
    /// <summary>Відмова сервера: код POSServerErrorCode і текст для касира.</summary>
    public class FiscalError : Exception
    {
        public readonly int Code;
        public FiscalError(int code, string text) : base(text) { Code = code; }
    }

    public class Fiscal
    {
        // коди POSServerErrorCode
        const int RegistrarAbsent = 1, NotGranted = 2, InvalidTin = 3, ShiftAlreadyOpened = 4, ShiftNotOpened = 5,
            LastMustBeZRep = 6, LocalNumberInvalid = 7, ZRepAlreadyRegistered = 8, DocumentInvalid = 9,
            PackageInvalid = 10, InvalidQuery = 11, CryptographyError = 12;
        static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        readonly string file, caFolder;
        FiscalData data;
        readonly AsymmetricKeyParameter tsaKey;
        readonly X509Certificate tsaCert;

        public Fiscal(string file)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            this.file = file;
            caFolder = Path.ChangeExtension(Path.GetFullPath(file), ".ca");
            data = FiscalData.Load(file);
            if (data.ServerCert == null)
            {
                data.ServerPass = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
                CertificationCentre.IssueServer(caFolder, data.ServerPass, out data.ServerKey, out data.ServerCert);
                data.Save(file);
            }
            tsaKey = CSP.DecryptKey(data.ServerKey, Encoding.UTF8.GetBytes(data.ServerPass));
            tsaCert = new X509CertificateParser().ReadCertificate(data.ServerCert);
        }

        /// <summary>Ключ і сертифікат касира платника з файлу даних (у центрі сертифікації); повертає шлях до .cer.</summary>
        public string IssueCashier(string certFolder, string password, int port) =>
            CertificationCentre.IssueCashier(caFolder, certFolder, password, port, data.Tin.Length == 10 ? "" : data.Tin, data.Name, data.Cashier,
                data.Tin.Length == 10 ? data.Tin : data.CashierDrfo);

        /// <summary>/doc: один підписаний документ → підписана квитанція.</summary>
        public byte[] Document(byte[] body) => Locked(() => Ticket(Register(body, false)));

        /// <summary>/pck: пакет [Int32 LE довжина][підписаний документ]... → квитанція з сеансом офлайн-режиму.</summary>
        public byte[] Package(byte[] body)
        {
            var docs = new List<byte[]>();
            for (int i = 0; i < body.Length; )
            {
                int len = i + 4 <= body.Length ? BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(i)) : -1;
                if (len <= 0 || i + 4 + len > body.Length)
                    throw new FiscalError(PackageInvalid, "Пакет пошкоджено: довжина документа не відповідає даним");
                docs.Add(body[(i + 4)..(i + 4 + len)]);
                i += 4 + len;
            }
            if (docs.Count == 0)
                throw new FiscalError(PackageInvalid, "Пакет не містить документів");
            return Locked(() =>
            {
                DocRec last = null;
                foreach (var d in docs)
                    last = Register(d, true);
                return Ticket(last);
            });
        }

        /// <summary>/cmd: підписана JSON-команда → JSON.</summary>
        public byte[] Command(byte[] body)
        {
            UACertificateInfo signer = null;
            // Пошук документа за QR-кодом публічний: команда Check приймається й без підпису.
            var json = body.Length > 0 && body[0] == '{' ? body : Open(body, out signer);
            Call call;
            try { call = JsonSerializer.Deserialize<Call>(json, Json); }
            catch (Exception e) { throw new FiscalError(InvalidQuery, "Команду не розібрано: " + e.Message); }
            if (signer == null && call.Command != "Check")
                throw new FiscalError(CryptographyError, "Команду не підписано");
            lock (this)
            {
                object r = call.Command switch
                {
                    "Objects" => Objects(signer),
                    "TransactionsRegistrarState" => State(Granted(signer, call.NumFiscal)),
                    "LastShiftTotals" => LastShiftTotals(Granted(signer, call.NumFiscal)),
                    "Check" => CheckDocument(call),
                    _ => throw new FiscalError(InvalidQuery, "Невідома команда " + call.Command)
                };
                return JsonSerializer.SerializeToUtf8Bytes(r, Json);
            }
        }

        public class Call
        {
            public string Command, NumFiscal;
            public long RegistrarNumFiscal;
        }

        T Locked<T>(Func<T> f)
        {
            lock (this)
            {
                try
                {
                    var r = f();
                    data.Save(file);
                    return r;
                }
                catch
                {
                    // документ або пакет відхилено цілком: стан повертається до збереженого
                    data = FiscalData.Load(file);
                    throw;
                }
            }
        }

        /// <summary>Реєструє документ за правилами сервера.</summary>
        DocRec Register(byte[] signed, bool inPackage)
        {
            var root = Xml(Open(signed, out var signer));
            bool z = root.Name == "ZREP";
            if (!z && root.Name != "CHECK")
                throw new FiscalError(DocumentInvalid, "Невідомий вид документа " + root.Name);
            var head = root.Element(z ? "ZREPHEAD" : "CHECKHEAD");
            var reg = Granted(signer, V(head, "CASHREGISTERNUM"));
            if (V(head, "TIN") != data.Tin)
                throw new FiscalError(InvalidTin, $"Код платника {V(head, "TIN")} не відповідає даним реєстратора");
            int type = z ? -1 : int.TryParse(V(head, "DOCTYPE"), out var t) ? t : -2;
            int sub = (int)M(head, "DOCSUBTYPE");
            bool offline = V(head, "OFFLINE") == "true";
            if (offline != inPackage)
                throw new FiscalError(inPackage ? PackageInvalid : DocumentInvalid,
                    offline ? "Офлайн-документи надсилаються пакетом" : "Документ пакета не позначено як офлайн");
            long.TryParse(V(head, "ORDERNUM"), out var num);
            // документ початку офлайн-сеансу може відкликати останній онлайн-документ, долю якого каса не знала
            bool revoke = type == 102 && V(head, "REVOKELASTONLINEDOC") == "true";
            if (num != reg.NextLocalNum && !(revoke && num == reg.NextLocalNum + 1))
                throw new FiscalError(LocalNumberInvalid, $"Локальний номер документа {num} не відповідає очікуваному {reg.NextLocalNum}");
            var shift = data.Shifts.LastOrDefault(s => s.Registrar == reg.NumFiscal && s.Closed == null);
            switch (type)
            {
                case 100:
                    if (shift != null)
                        throw new FiscalError(ShiftAlreadyOpened, "Зміну вже відкрито");
                    shift = new ShiftRec { Id = ++data.LastShiftId, Registrar = reg.NumFiscal };
                    data.Shifts.Add(shift);
                    break;
                case 101:
                    if (shift == null)
                        throw new FiscalError(ShiftNotOpened, "Зміну не відкрито");
                    if (!shift.ZRep)
                        throw new FiscalError(LastMustBeZRep, "Перед закриттям зміни має бути зареєстровано Z-звіт");
                    shift.Closed = DateTime.Now;
                    break;
                case 0:
                case -1:
                    if (shift == null)
                        throw new FiscalError(ShiftNotOpened, "Зміну не відкрито");
                    if (shift.ZRep)
                        throw new FiscalError(ZRepAlreadyRegistered, "Z-звіт цієї зміни вже зареєстровано");
                    if (z)
                        CheckZRep(root, shift);
                    else
                        CheckSums(root, sub);
                    shift.ZRep = z;
                    break;
                case 102:
                case 103:
                    if (!inPackage)
                        throw new FiscalError(DocumentInvalid, "Документи офлайн-сеансу надсилаються пакетом");
                    break;
                default:
                    throw new FiscalError(DocumentInvalid, "Тип документа не підтримується");
            }
            if (offline)
                CheckChain(reg, head, type, num, signed);
            if (revoke && num == reg.NextLocalNum)
            {
                var last = data.Docs.LastOrDefault(d => d.Registrar == reg.NumFiscal);
                if (last != null && !last.Offline && last.LocalNum == num - 1)
                    last.Revoked = true;
            }
            var doc = new DocRec
            {
                Registrar = reg.NumFiscal, ShiftId = shift?.Id ?? 0, LocalNum = num, Uid = V(head, "UID"),
                NumFiscal = offline ? V(head, "ORDERTAXNUM") : (++data.LastFiscalNum).ToString(),
                Class = z ? "ZRep" : "Check", DocType = type, DocSubType = sub, Offline = offline, Signed = signed
            };
            if (type == 100)
                shift.OpenFiscalNum = doc.NumFiscal;
            data.Docs.Add(doc);
            reg.NextLocalNum = num + 1;
            if (type == 103)
                data.NewSession(reg);
            return doc;
        }

        /// <summary>Ланцюжок офлайн-сеансу: 102 ... 103, PREVDOCHASH попереднього документа, офлайн-номери.</summary>
        void CheckChain(Registrar reg, XElement head, int type, long num, byte[] signed)
        {
            if ((type == 102) == reg.InOffline)
                throw new FiscalError(PackageInvalid, type == 102 ? "Офлайн-сеанс уже розпочато" : $"Документ {num} поза офлайн-сеансом: немає документа його початку");
            if (type != 102 && reg.LastHash != null && V(head, "PREVDOCHASH") != reg.LastHash)
                throw new FiscalError(PackageInvalid, $"PREVDOCHASH документа {num} не відповідає попередньому документу");
            var expected = OfflineNum(reg, head);
            if (V(head, "ORDERTAXNUM") != expected)
                throw new FiscalError(PackageInvalid, $"Офлайн-номер документа {num} {V(head, "ORDERTAXNUM")} неправильний, очікується {expected}");
            reg.InOffline = type != 103;
            // документ початку каса допідписує при поверненні в онлайн (REVOKELASTONLINEDOC), тож ланцюжок
            // перевіряється з документа, що йде за ним
            reg.LastHash = type == 102 ? null : Hash(signed);
            reg.OfflineNextLocalNum++;
        }

        /// <summary>
        /// Офлайн-номер "сеанс.номер у сеансі.контрольне число"; контрольне число - перші 4 байти SHA-256 від
        /// "seed,ORDERDATE,ORDERTIME,ORDERNUM,CASHREGISTERNUM,PREVDOCHASH" (UTF-8) як uint, mod 9999, + 1.
        /// </summary>
        static string OfflineNum(Registrar reg, XElement head)
        {
            var v = string.Join(",", reg.Seed, V(head, "ORDERDATE"), V(head, "ORDERTIME"), V(head, "ORDERNUM"), V(head, "CASHREGISTERNUM"), V(head, "PREVDOCHASH"));
            return $"{reg.SessionId}.{reg.OfflineNextLocalNum}.{BinaryPrimitives.ReadUInt32LittleEndian(SHA256.HashData(Encoding.UTF8.GetBytes(v))) % 9999 + 1}";
        }

        /// <summary>PREVDOCHASH: SHA-256 підписаного документа, hex.</summary>
        static string Hash(byte[] signed) => Convert.ToHexString(SHA256.HashData(signed)).ToLowerInvariant();

        static void CheckSums(XElement root, int sub)
        {
            var total = M(root.Element("CHECKTOTAL"), "SUM");
            var body = Rows(root, "CHECKBODY").ToList();
            var pays = Rows(root, "CHECKPAY").ToList();
            if (sub <= 1 && body.Count > 0 && body.Sum(r => M(r, "COST")) != total)
                throw new FiscalError(DocumentInvalid, $"Сума чека {total:F2} не дорівнює сумі рядків {body.Sum(r => M(r, "COST")):F2}");
            if (pays.Count > 0 && pays.Sum(r => M(r, "SUM")) != total)
                throw new FiscalError(DocumentInvalid, $"Сума оплат {pays.Sum(r => M(r, "SUM")):F2} не дорівнює сумі чека {total:F2}");
        }

        void CheckZRep(XElement root, ShiftRec shift)
        {
            var t = Totals(shift);
            var body = root.Element("ZREPBODY");
            if (M(root.Element("ZREPREALIZ"), "SUM") != t.real.sum || M(root.Element("ZREPRETURN"), "SUM") != t.ret.sum ||
                M(body, "SERVICEINPUT") != t.serviceinput || M(body, "SERVICEOUTPUT") != t.serviceoutput)
                throw new FiscalError(DocumentInvalid, $"Підсумки Z-звіту не відповідають документам зміни (продаж {t.real.sum:F2}, повернення {t.ret.sum:F2}, " +
                    $"внесення {t.serviceinput:F2}, видача {t.serviceoutput:F2})");
        }

        public class OrderTotals
        {
            public decimal sum;
            public int orderscount;
            public List<PayTotal> payform = new List<PayTotal>();
            public List<TaxTotal> tax = new List<TaxTotal>();
        }
        public class PayTotal { public string payformcode, payformname; public decimal sum; }
        public class TaxTotal { public int type; public string name, letter; public decimal prc; public bool sign; public decimal turnover, sum; }
        public class ShiftTotals { public OrderTotals real = new OrderTotals(), ret = new OrderTotals(); public decimal serviceinput, serviceoutput; }

        /// <summary>Підсумки зміни з її зареєстрованих чеків: продаж і повернення за формами оплати й податками, внесення, видача.</summary>
        ShiftTotals Totals(ShiftRec shift)
        {
            var t = new ShiftTotals();
            foreach (var d in data.Docs.Where(d => d.ShiftId == shift.Id && d.Class == "Check" && d.DocType == 0 && !d.Revoked))
            {
                var root = Xml(CSP.GetSignedDataContent(d.Signed));
                var sum = M(root.Element("CHECKTOTAL"), "SUM");
                if (d.DocSubType == 2 || d.DocSubType == 3)
                    t.serviceinput += sum;
                else if (d.DocSubType == 4)
                    t.serviceoutput += sum;
                if (d.DocSubType > 1)
                    continue;
                var o = d.DocSubType == 0 ? t.real : t.ret;
                o.sum += sum;
                o.orderscount++;
                foreach (var r in Rows(root, "CHECKPAY"))
                {
                    var p = o.payform.Find(x => x.payformcode == V(r, "PAYFORMCD"));
                    if (p == null)
                        o.payform.Add(p = new PayTotal { payformcode = V(r, "PAYFORMCD"), payformname = V(r, "PAYFORMNM") });
                    p.sum += M(r, "SUM");
                }
                foreach (var r in Rows(root, "CHECKTAX"))
                {
                    var x = o.tax.Find(x => x.type == (int)M(r, "TYPE") && x.letter == V(r, "LETTER") && x.prc == M(r, "PRC"));
                    if (x == null)
                        o.tax.Add(x = new TaxTotal { type = (int)M(r, "TYPE"), name = V(r, "NAME"), letter = V(r, "LETTER"), prc = M(r, "PRC") });
                    x.turnover += M(r, "TURNOVER");
                    x.sum += M(r, "SUM");
                }
            }
            return t;
        }

        object Objects(UACertificateInfo signer) => new
        {
            taxobjects = data.Points.Where(p => Granted(signer)).Select(p => new
            {
                address = p.Address, entity = p.Entity, name = p.Name, orgname = data.Name, tin = data.Tin, ipn = data.Ipn,
                transactionsregistrars = p.Registrars.Select(r => new { numfiscal = r.NumFiscal, numlocal = r.NumLocal, name = r.Name, closed = r.Closed })
            })
        };

        object State(Registrar r)
        {
            var shift = data.Shifts.LastOrDefault(s => s.Registrar == r.NumFiscal);
            bool open = shift != null && shift.Closed == null;
            return new
            {
                shiftstate = open ? 1 : 0, shiftid = open ? shift.Id : 0, openshiftfiscalnum = open ? shift.OpenFiscalNum : null,
                zreppresent = shift?.ZRep ?? false, name = r.Name, nextlocalnum = r.NextLocalNum,
                lastfiscalnum = data.Docs.LastOrDefault(d => d.Registrar == r.NumFiscal)?.NumFiscal,
                offlinesessionid = r.SessionId, offlineseed = r.Seed, offlinenextlocalnum = r.OfflineNextLocalNum
            };
        }

        object LastShiftTotals(Registrar r)
        {
            var shift = data.Shifts.LastOrDefault(s => s.Registrar == r.NumFiscal);
            return new { shiftstate = shift != null && shift.Closed == null ? 1 : 0, zreppresent = shift?.ZRep ?? false, totals = shift == null ? null : Totals(shift) };
        }

        /// <summary>Документ за фіскальним номером реєстратора і документа (ResponseCheckExt).</summary>
        object CheckDocument(Call call)
        {
            var reg = Registrar(call.RegistrarNumFiscal.ToString());
            if (reg == null)
                return new { ResultCode = 4, ResultText = $"Реєстратор {call.RegistrarNumFiscal} не зареєстровано" };
            var d = data.Docs.Find(x => x.Registrar == reg.NumFiscal && x.NumFiscal == call.NumFiscal && !x.Revoked);
            if (d != null)
                return new { ResultCode = 0, ResultText = "", Data = Convert.ToBase64String(d.Signed) };
            var parts = call.NumFiscal?.Split('.');
            if (parts?.Length == 3)
                return parts[0] == reg.SessionId.ToString()
                    ? new { ResultCode = 2, ResultText = "Документ ще не надійшов на сервер: офлайн-номер зарезервовано, очікується реєстрація" }
                    : new { ResultCode = 3, ResultText = "Офлайн-номер не зарезервовано за реєстратором" };
            return new { ResultCode = 1, ResultText = $"Документ {call.NumFiscal} не зареєстровано" };
        }

        Registrar Registrar(string numFiscal) => data.Points.SelectMany(p => p.Registrars).FirstOrDefault(r => r.NumFiscal.ToString() == numFiscal);

        /// <summary>Реєстратор, з яким може працювати підписувач.</summary>
        Registrar Granted(UACertificateInfo signer, string numFiscal)
        {
            var reg = Registrar(numFiscal);
            if (reg == null || reg.Closed)
                throw new FiscalError(RegistrarAbsent, $"Реєстратор {numFiscal} не зареєстровано");
            if (!Granted(signer))
                throw new FiscalError(NotGranted, $"Власник ключа не має доступу до реєстратора {numFiscal}");
            return reg;
        }

        bool Granted(UACertificateInfo signer)
        {
            var id = string.IsNullOrWhiteSpace(signer.subject.EDRPOU) ? signer.subject.DRFO : signer.subject.EDRPOU;
            return id?.TrimStart('0') == data.Tin;
        }

        /// <summary>Розгортає підписаний документ; бібліотека перевіряє підпис сертифікатом, що в ньому.</summary>
        static byte[] Open(byte[] signed, out UACertificateInfo signer)
        {
            byte[] content;
            try
            {
                content = CSP.GetSignedDataContent(signed);
                signer = CSP.GetCertificateInfo(CSP.GetSignedDataCertificate(signed, 0));
            }
            catch (Exception e)
            {
                throw new FiscalError(CryptographyError, "Підпис недійсний: " + e.Message);
            }
            if (DateTime.Now < signer.validAfterLocal || DateTime.Now > signer.validBeforeLocal)
                throw new FiscalError(CryptographyError, "Сертифікат підписувача не чинний");
            return content;
        }

        static XElement Xml(byte[] content)
        {
            try { return XDocument.Load(new MemoryStream(content)).Root; }
            catch (Exception e) { throw new FiscalError(DocumentInvalid, "Документ не розібрано: " + e.Message); }
        }

        static string V(XElement e, string name) => e?.Element(name)?.Value;
        static decimal M(XElement e, string name) =>
            decimal.TryParse(V(e, name), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0m;
        static IEnumerable<XElement> Rows(XElement e, string name) => e.Element(name)?.Elements("ROW") ?? Enumerable.Empty<XElement>();

        /// <summary>Квитанція TICKET у windows-1251, підписана ключем сервера.</summary>
        byte[] Ticket(DocRec d)
        {
            var r = Registrar(d.Registrar.ToString());
            var now = DateTime.Now;
            var x = new XDocument(new XElement("TICKET",
                new XElement("UID", d.Uid), new XElement("ORDERDATE", now.ToString("ddMMyyyy")), new XElement("ORDERTIME", now.ToString("HHmmss")),
                new XElement("ORDERNUM", d.LocalNum), new XElement("ORDERTAXNUM", d.NumFiscal),
                new XElement("OFFLINESESSIONID", r.SessionId), new XElement("OFFLINESEED", r.Seed), new XElement("VER", 1)));
            var ms = new MemoryStream();
            using (var w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = Encoding.GetEncoding(1251) }))
                x.Save(w);
            return Sign(ms.ToArray());
        }

        byte[] Sign(byte[] content) => CSP.SignData(content, data.ServerKey, Encoding.UTF8.GetBytes(data.ServerPass), data.ServerCert);

        /// <summary>/tsp: мітка часу RFC 3161, підписана ключем сервера.</summary>
        public byte[] TimeStamp(byte[] body)
        {
            TimeStampRequest req;
            try { req = new TimeStampRequest(body); }
            catch (Exception e) { throw new FiscalError(InvalidQuery, "Запит мітки часу не розібрано: " + e.Message); }
            var gen = new TimeStampTokenGenerator(tsaKey, tsaCert, TspAlgorithms.Sha256, "2.5.29.32.0");
            return new TimeStampResponseGenerator(gen, TspAlgorithms.Allowed).Generate(req, BigInteger.ValueOf(DateTime.UtcNow.Ticks), DateTime.UtcNow).GetEncoded();
        }
    }
}
