/*
 * Represents one fiscal check document and turns it into windows-1251 XML bytes. The header,
 * total, payment, tax and body rows live in CHECKHEAD, CHECKTOTAL and the CHECKPAY, CHECKTAX and
 * CHECKBODY arrays. WriteByteArray wraps WriteXml, and WriteXml uses the header's DOCTYPE and
 * DOCSUBTYPE to choose which header elements and which sections to emit. Item packs the object as
 * a StoreItem keyed by idData. When OfflineTaxNum is filled in, the offline fields replace the
 * header's tax number and creation time in the Document properties.
 */
using Core;
using Core.Common;
using static Core.Common.JSON;
using Core.DataIO;
using Core.XML;
using CSPLibNET;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Logic.POSTerminal
{
    public class CHECK : IStoreable
    {

        [XmlIgnore]
        public List<UACertificateInfo> CertList = null;

		/// <summary>
		/// Used as the ID of the StoreItem built by Item.
		/// </summary>
		[XmlIgnore]
        public long idData;
		[XmlIgnore]
		public bool IsMyCheck;
        [XmlIgnore]
        public bool NotLoaded;
        [XmlIgnore]
        public DateTime OfflineDtCreate;
        [XmlIgnore]
        public long OfflineRegistrarTaxNum;
        /// <summary>
        /// A non-blank value switches both DocumentTaxNum and DocumentDtCreate to the offline
        /// values. Setting OfflineDtCreate alone changes neither of them.
        /// </summary>
        [XmlIgnore]
        public string OfflineTaxNum;
        
        // DOCUMENT
        [XmlIgnore]
        public string DocumentTaxNum 
        { 
            // Returns the offline tax number if it is set, otherwise the header's ORDERTAXNUM, or
            // null when CHECKHEAD is null.
            get
            {
                if (!string.IsNullOrWhiteSpace(OfflineTaxNum))
                {
                    return OfflineTaxNum;
                }
                else
                {
                    return CHECKHEAD?.ORDERTAXNUM;
                }
            }
        }
        [XmlIgnore]
        public DateTime DocumentDtCreate
        {
            get
            {
                // The test is on OfflineTaxNum, not OfflineDtCreate, so the offline time is
                // returned only together with an offline tax number. With no header the result is
                // DateTime.MinValue.
                if (!string.IsNullOrWhiteSpace(OfflineTaxNum))
                {
                    return OfflineDtCreate;
                }
                else
                {
                    return CHECKHEAD?.DtCreate ?? DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// The Order values give XmlSerializer the same element sequence that WriteXml writes by
        /// hand: head, total, pay, tax, body.
        /// </summary>
        [XmlElement("CHECKHEAD", Order = 1)]
        public CHECKHEAD CHECKHEAD { get; set; }
        [XmlElement("CHECKTOTAL", Order = 2)]
        public CHECKTOTAL CHECKTOTAL { get; set; }
        [XmlArray("CHECKPAY", Order = 3), XmlArrayItem(ElementName = "ROW")]
        public CHECKPAY[] CHECKPAY { get; set; }
        [XmlArray("CHECKTAX", Order = 4), XmlArrayItem(ElementName = "ROW")]
        public CHECKTAX[] CHECKTAX { get; set; }
        [XmlArray("CHECKBODY", Order = 5), XmlArrayItem(ElementName = "ROW")]
        public CHECKBODY[] CHECKBODY { get; set; }
        
        [XmlIgnore]
        public bool RevokeLastOnlineDoc { get; set; }

        [XmlIgnore]
        public long? OFLSID { get; set; }
        [XmlIgnore]
        public byte[] XML { get; set; }

        [XmlIgnore,Ignore]
        public StoreItem Item
        {
            get
            {
                // A new StoreItem is built on every get. It holds a reference to this object, and
                // RDT is left at its default.
                return new StoreItem()
                {
                    data = this,
                    ID = idData,
                    RDT = default,
                    RTYPE = StoreType.POSTerminalMessagePostXMLBody
                };
            }
        }

        /// <summary>
        /// XmlWriter.Create leaves the stream open by default, and WriteXml disposes its writer,
        /// which flushes it. So the MemoryStream is complete and still usable when ToArray copies
        /// it out.
        /// </summary>
        public byte[] WriteByteArray()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                WriteXml(stream);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Writes the elements in the schema's fixed order. The DOCTYPE and DOCSUBTYPE casts throw
        /// NullReferenceException when CHECKHEAD is null.
        /// </summary>
        public void WriteXml(Stream stream)
        {
            XmlWriterSettings settings = new XmlWriterSettings()
            {
                Encoding = System.Text.Encoding.GetEncoding("windows-1251"),
            };
            using (XmlWriter writer = XmlWriter.Create(stream, settings))
            {
                // DOCSUBTYPE is cast for every document type, but it is only consulted when the
                // type is SaleGoods.
                POSCheckDocumentType DoctypeEnum = (POSCheckDocumentType)CHECKHEAD.DOCTYPE;
                POSCheckDocumentSubType DocSubtypeEnum = (POSCheckDocumentSubType)CHECKHEAD.DOCSUBTYPE;

                writer.WriteStartDocument();
                writer.WriteStartElement("CHECK");
                writer.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
                writer.WriteAttributeString("xsi", "noNamespaceSchemaLocation", null, "check01.xsd");

                writer.WriteStartElement("CHECKHEAD");

                // A DOCTYPE outside these five cases writes no DOCTYPE element at all. Only
                // SaleGoods also writes DOCSUBTYPE, as the raw integer.
                switch (DoctypeEnum)
                {
                    case POSCheckDocumentType.OpenShift:
                        writer.WriteElement("DOCTYPE", (int)POSCheckDocumentType.OpenShift);
                        break;
                    case POSCheckDocumentType.CloseShift:
                        writer.WriteElement("DOCTYPE", (int)POSCheckDocumentType.CloseShift);
                        break;
                    case POSCheckDocumentType.SaleGoods:
                        writer.WriteElement("DOCTYPE", (int)POSCheckDocumentType.SaleGoods);
                        writer.WriteElement("DOCSUBTYPE", CHECKHEAD.DOCSUBTYPE);
                        break;
                    case POSCheckDocumentType.OfflineBegin:
                        writer.WriteElement("DOCTYPE", (int)POSCheckDocumentType.OfflineBegin);
                        break;
                    case POSCheckDocumentType.OfflineEnd:
                        writer.WriteElement("DOCTYPE", (int)POSCheckDocumentType.OfflineEnd);
                        break;

                }

                writer.WriteElement("UID", CHECKHEAD.UID);
                writer.WriteElement("TIN", CHECKHEAD.TIN);
                writer.WriteElementNN("IPN", CHECKHEAD.IPN);
                writer.WriteElement("ORGNM", CHECKHEAD.ORGNM);
                writer.WriteElement("POINTNM", CHECKHEAD.POINTNM);
                writer.WriteElement("POINTADDR", CHECKHEAD.POINTADDR);
                writer.WriteElement("ORDERDATE", CHECKHEAD.ORDERDATE);
                writer.WriteElement("ORDERTIME", CHECKHEAD.ORDERTIME);
                writer.WriteElement("ORDERNUM", CHECKHEAD.ORDERNUM);
                writer.WriteElement("CASHDESKNUM", CHECKHEAD.CASHDESKNUM);
                writer.WriteElementNN("CASHREGISTERNUM", CHECKHEAD.CASHREGISTERNUM);
                // Example: a SaleGoods check with subtype CheckReturn gets ORDERRETNUM right after
                // CASHREGISTERNUM, and a CheckStorno gets ORDERSTORNUM instead.
                if (DoctypeEnum == POSCheckDocumentType.SaleGoods && DocSubtypeEnum == POSCheckDocumentSubType.CheckReturn)
                {
                    writer.WriteElement("ORDERRETNUM", CHECKHEAD.ORDERRETNUM);
                }
                if (DoctypeEnum == POSCheckDocumentType.SaleGoods && DocSubtypeEnum == POSCheckDocumentSubType.CheckStorno)
                {
                    writer.WriteElement("ORDERSTORNUM", CHECKHEAD.ORDERSTORNUM);
                }
                if (DoctypeEnum == POSCheckDocumentType.OfflineBegin)
                {
                    // Written as the literal lowercase text true or false.
                    writer.WriteElement("REVOKELASTONLINEDOC", (RevokeLastOnlineDoc) ? "true" : "false");
                }
                writer.WriteElement("CASHIER", CHECKHEAD.CASHIER);
                writer.WriteElement("LOGOURL", CHECKHEAD.LOGOURL);
                writer.WriteElement("VER", CHECKHEAD.VER);
                // A blank tax number is left out entirely rather than written as an empty element.
                if (!string.IsNullOrWhiteSpace(CHECKHEAD.ORDERTAXNUM))
                {
                    writer.WriteElement("ORDERTAXNUM", CHECKHEAD.ORDERTAXNUM);
                }
                // PREVDOCHASH is written only for offline documents, right after the OFFLINE flag.
                if (CHECKHEAD.OFFLINE)
                {
                    writer.WriteElement("OFFLINE", "true");
                    writer.WriteElementNN("PREVDOCHASH", CHECKHEAD.PREVDOCHASH);
                }

                writer.WriteEndElement();

                // Shift open and close, offline begin and end, and storno documents consist of the
                // header alone. The early return still closes the CHECK root and the document, so
                // the XML stays well-formed.
                if (DoctypeEnum == POSCheckDocumentType.OfflineBegin ||
                    DoctypeEnum == POSCheckDocumentType.OfflineEnd ||
                    DoctypeEnum == POSCheckDocumentType.OpenShift ||
                    DoctypeEnum == POSCheckDocumentType.CloseShift ||
                    (DoctypeEnum == POSCheckDocumentType.SaleGoods && DocSubtypeEnum == POSCheckDocumentSubType.CheckStorno))
                {
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                    return;
                }
                
                // Every other document, including one whose DOCTYPE is outside the switch,
                // continues here and needs a non-null CHECKTOTAL.
                writer.WriteStartElement("CHECKTOTAL");
                writer.WriteElement("SUM", CHECKTOTAL.SUM);
                writer.WriteEndElement();

                if (CHECKPAY != null && CHECKPAY.Length > 0)
                {
                    // Rows with a zero or negative sum are dropped, and ROWNUM is renumbered over
                    // the rows that remain, ignoring the stored ROWNUM. For example, sums 100.00,
                    // 0.00 and 50.00 give rows 1 and 2. If no row remains, no CHECKPAY element is
                    // written.
                    var PayList = CHECKPAY.Where(x => x._SUM > 0).ToList();
                    if (PayList.Count > 0)
                    {
                        writer.WriteStartElement("CHECKPAY");
                        for (int i = 0; i < PayList.Count; i++)
                        {
                            var cp = PayList[i];
                            writer.WriteStartElement("ROW");
                            writer.WriteAttributeString("ROWNUM", (i + 1).ToString());
                            writer.WriteElementNN("PAYFORMCD", cp.PAYFORMCD);
                            writer.WriteElementNN("PAYFORMNM", cp.PAYFORMNM);
                            writer.WriteElementNN("SUM", cp.SUM);
                            writer.WriteElementNN("PROVIDED", cp.PROVIDED);
                            writer.WriteElementNN("REMAINS", cp.REMAINS);
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();
                    }
                }

                if (CHECKTAX != null && CHECKTAX.Length > 0)
                {
                    writer.WriteStartElement("CHECKTAX");

                    // Every tax row is written with no filter, numbered by its array position from
                    // 1.
                    for (int i = 0; i < CHECKTAX.Length; i++)
                    {
                        var tax = CHECKTAX[i];
                        writer.WriteStartElement("ROW");
                        writer.WriteAttributeString("ROWNUM", (i + 1).ToString());
                        writer.WriteElementNN("TYPE", tax.TYPE);
                        writer.WriteElementNN("NAME", tax.NAME);
                        writer.WriteElementNN("LETTER", tax.LETTER);
                        writer.WriteElementNN("PRC", tax.PRC);
                        writer.WriteElementNN("TURNOVER", tax.TURNOVER);
                        writer.WriteElementNN("SUM", tax.SUM);
                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();

                }

                if (CHECKBODY != null && CHECKBODY.Length > 0)
                {
                    writer.WriteStartElement("CHECKBODY");

                    // Goods rows are numbered by array position from 1, like the tax rows.
                    for (int i = 0; i < CHECKBODY.Length; i++)
                    {
                        var cb = CHECKBODY[i];
                        writer.WriteStartElement("ROW");
                        writer.WriteAttributeString("ROWNUM", (i + 1).ToString());
                        writer.WriteElementNN("CODE", cb.CODE);
                        writer.WriteElementNN("BARCODE", cb.BARCODE);
                        writer.WriteElementNN("UKTZED", cb.UKTZED);
                        writer.WriteElementNN("DKPP", cb.DKPP);
                        writer.WriteElementNN("NAME", cb.NAME);
                        writer.WriteElementNN("UNITCD", cb.UNITCD);
                        writer.WriteElementNN("UNITNM", cb.UNITNM);
                        writer.WriteElementNN("AMOUNT", cb.AMOUNT);
                        // A positive _PRICECHECK replaces PRICE. For example, with a PRICE of
                        // 10.00 and a PRICECHECK of 9.50, 9.50 is written, while a _PRICECHECK of
                        // 0 keeps 10.00.
                        writer.WriteElementNN("PRICE", (cb._PRICECHECK > 0) ? cb.PRICECHECK : cb.PRICE);
                        writer.WriteElement("LETTERS", cb.LETTERS);
                        writer.WriteElementNN("COST", cb.COST);
                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();

                }

                // Closes the CHECK root for documents that carry totals and rows.
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }

	}
}
