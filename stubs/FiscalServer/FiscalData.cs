// Stand-in of the tax service's fiscal server: the data file it keeps its state in (taxpayer, point of sale,
// registrars, shifts and every registered document with its signed bytes).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace FiscalServer
{
    public class FiscalData
    {
        public string Tin, Name, Ipn;
        /// <summary>Касир, якому центр сертифікації видає ключ (команда issue).</summary>
        public string Cashier, CashierDrfo;
        public List<PointOfSale> Points = new List<PointOfSale>();
        public List<ShiftRec> Shifts = new List<ShiftRec>();
        public List<DocRec> Docs = new List<DocRec>();
        public long LastFiscalNum, LastShiftId, LastSessionId;
        /// <summary>Ключ і сертифікат самого сервера (підпис квитанцій і міток часу).</summary>
        public byte[] ServerKey, ServerCert;
        public string ServerPass;

        static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static FiscalData Load(string file)
        {
            if (File.Exists(file))
                return JsonSerializer.Deserialize<FiscalData>(File.ReadAllText(file), Options);
            var d = new FiscalData { Tin = "34554362", Name = "ТОВ \"Світанок\"", Ipn = "345543626541", Cashier = "Петренко Олена Іванівна", CashierDrfo = "3012345678" };
            var p = new PointOfSale { Entity = 1, Name = "Магазин \"Світанок\"", Address = "м. Київ, вул. Хрещатик, 1" };
            for (int i = 1; i <= 2; i++)
                p.Registrars.Add(d.NewSession(new Registrar { NumFiscal = 4000000000 + i, NumLocal = i, Name = "ПРРО Чек" }));
            d.Points.Add(p);
            d.Save(file);
            return d;
        }

        public void Save(string file) => File.WriteAllText(file, JsonSerializer.Serialize(this, Options));

        /// <summary>Новий сеанс офлайн-режиму реєстратора: ідентифікатор, seed, нумерація з 1.</summary>
        public Registrar NewSession(Registrar r)
        {
            r.SessionId = ++LastSessionId;
            r.Seed = Random.Shared.NextInt64(1, 1L << 40);
            r.OfflineNextLocalNum = 1;
            r.InOffline = false;
            return r;
        }
    }

    public class PointOfSale
    {
        public long Entity;
        public string Name, Address;
        public List<Registrar> Registrars = new List<Registrar>();
    }

    public class Registrar
    {
        public long NumFiscal, NumLocal, NextLocalNum = 1, SessionId, Seed, OfflineNextLocalNum = 1;
        public string Name, LastHash;
        public bool Closed, InOffline;
    }

    public class ShiftRec
    {
        public long Id, Registrar;
        public DateTime? Closed;
        public string OpenFiscalNum;
        public bool ZRep;
    }

    public class DocRec
    {
        public long Registrar, ShiftId, LocalNum;
        public string NumFiscal, Class, Uid;
        public int DocType, DocSubType;
        public bool Offline, Revoked;
        public byte[] Signed;
    }
}
