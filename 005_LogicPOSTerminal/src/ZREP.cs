/*
 * Models a fiscal register Z report made of head, sales, returns and service sections, and writes
 * it out as XML by hand rather than through a serializer. WriteXml emits elements in a fixed order
 * into a windows-1251 XmlWriter, leaving out the sales or returns section when it is null or its
 * sum is not positive, and dropping payment-form rows whose sum is not positive. WriteByteArray
 * runs WriteXml over a MemoryStream and returns the bytes. Item wraps the report as a StoreItem of
 * type POSZRepHead keyed by idData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Core;
using Core.Common;
using Core.XML;
using Core.DataIO;
using System.IO;
using CSPLibNET;

namespace Logic.POSTerminal
{
    /// <summary>
    /// Даний елемент представляє собою даний елемент є XML-документом звіту фіскального регістратора
    /// </summary>
    public class ZREP : IStoreable
    {
	    /// <summary>
	    /// Шапка документу
	    /// </summary>
	    [System.Xml.Serialization.XmlElement(Order = 1)]
	    public ZREPHEAD ZREPHEAD { set; get; }

	    /// <summary>
	    /// Реалізація
	    /// </summary>
	    [System.Xml.Serialization.XmlElement(Order = 2)]
	    public ZPay ZREPREALIZ { set; get; }

	    /// <summary>
	    /// Повернення
	    /// </summary>
	    [System.Xml.Serialization.XmlElement(Order = 3)]
	    public ZPay ZREPRETURN { set; get; }

	    /// <summary>
	    /// Службове поле документа
	    /// </summary>
	    [System.Xml.Serialization.XmlElement(Order = 4)]
	    public ZREPBODY ZREPBODY { set; get; }

	    /// <summary>
	    /// Ідентифікатор для IStoreable
	    /// </summary>
	    [System.Xml.Serialization.XmlIgnore]
	    public long idData;

        /// <summary>
        /// Ідентифікатор у таблиці фіскальних документів або NULL якщо документ формується в OFFLINE
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public long? OFLSID { set; get; }

	    /// <summary>
	    /// Raw document bytes, excluded from XML serialization; neither WriteXml nor WriteByteArray
	    /// assigns it.
	    /// </summary>
	    [System.Xml.Serialization.XmlIgnore]
	    public byte[] XML { set; get; }

        /// <summary>
        /// Builds a new StoreItem on every access, whose data is this same instance, with ID from
        /// idData and RDT fixed at DateTime.MinValue.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        [JSON.Ignore]
        public StoreItem Item { get { return new StoreItem { data = this, ID = this.idData, RDT = DateTime.MinValue, RTYPE = StoreType.POSZRepHead }; } }

        /// <summary>
        /// ZREPHEAD and ZREPBODY are dereferenced unconditionally, so both must be set before
        /// calling; ZREPREALIZ and ZREPRETURN may be null. The writer is created without
        /// CloseOutput, so the caller's stream stays open afterwards.
        /// </summary>
        public void WriteXml(System.IO.Stream stream)
        {
            // The chosen encoding also becomes the encoding named in the XML declaration that
            // WriteStartDocument emits.
            System.Xml.XmlWriterSettings xws = new System.Xml.XmlWriterSettings { Encoding = System.Text.Encoding.GetEncoding(1251) };
            // Запись данных в поток - ТОЛЬКО В КОДИРОВКЕ 1251 !!!!!!!!!!!
            using (System.Xml.XmlWriter xw = System.Xml.XmlWriter.Create(stream, xws))
            {
                xw.WriteStartDocument();
                xw.WriteStartElement("ZREP");
                // Declares the xsi prefix so the next attribute can point at zrep01.xsd without a
                // target namespace.
                xw.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
                xw.WriteAttributeString("xsi", "noNamespaceSchemaLocation", null, "zrep01.xsd");

                #region ZREPHEAD
                xw.WriteStartElement("ZREPHEAD");
                xw.WriteElement("UID", ZREPHEAD.UID);
                xw.WriteElement("TIN", ZREPHEAD.TIN);
                xw.WriteElementNN("IPN", ZREPHEAD.IPN);
                xw.WriteElement("ORGNM", ZREPHEAD.ORGNM);
                xw.WriteElement("POINTNM", ZREPHEAD.POINTNM);
                xw.WriteElement("POINTADDR", ZREPHEAD.POINTADDR);
                xw.WriteElement("ORDERDATE", ZREPHEAD.ORDERDATE);
                xw.WriteElement("ORDERTIME", ZREPHEAD.ORDERTIME);
                xw.WriteElement("ORDERNUM", ZREPHEAD.ORDERNUM);
                xw.WriteElement("CASHDESKNUM", ZREPHEAD.CASHDESKNUM);
                xw.WriteElementNN("CASHREGISTERNUM", ZREPHEAD.CASHREGISTERNUM);
                xw.WriteElement("CASHIER", ZREPHEAD.CASHIER);
                xw.WriteElement("VER", ZREPHEAD.VER);

                // ORDERTAXNUM is written only when it holds non-whitespace text; otherwise the
                // element is omitted entirely.
                if (!String.IsNullOrWhiteSpace(ZREPHEAD.ORDERTAXNUM)) 
                    xw.WriteElement("ORDERTAXNUM", ZREPHEAD.ORDERTAXNUM);

                // OFFLINE and PREVDOCHASH appear only on offline reports; when OFFLINE is false,
                // PREVDOCHASH is ignored even if set.
                if (ZREPHEAD.OFFLINE)
                {
				    xw.WriteElement("OFFLINE", "true");
				    xw.WriteElement("PREVDOCHASH", ZREPHEAD.PREVDOCHASH);
                }
				xw.WriteEndElement();//ZREPHEAD
                #endregion

                #region Реалізація
                // A null section or a sum of zero or less skips the whole ZREPREALIZ element,
                // including its payment and tax rows.
                if (ZREPREALIZ != null && ZREPREALIZ._SUM > decimal.Zero)
                {
                    xw.WriteStartElement("ZREPREALIZ");
                    // The SUM getter formats with two decimals in invariant culture, so a _SUM of
                    // 1234.5 is written as "1234.50".
                    xw.WriteElementNN("SUM", ZREPREALIZ.SUM);
                    xw.WriteElement("ORDERSCNT", ZREPREALIZ.ORDERSCNT);

                    #region PAYFORMS
                    if (ZREPREALIZ.PAYFORMS != null && ZREPREALIZ.PAYFORMS.Length > 0)
                    {
                        // Rows with a sum of zero or less are removed before numbering, and ROWNUM
                        // restarts from 1 over the kept rows. Sums 100, 0, 50 give ROW 1 with 100
                        // and ROW 2 with 50; each item's own ROWNUM property is not used.
                        List<ZREPPAY> listpf = ZREPREALIZ.PAYFORMS.Where(x => x._SUM > Decimal.Zero).ToList();
                        // If every row was filtered out, no empty PAYFORMS element is written.
                        if (listpf.Count > 0)
                        {
                            xw.WriteStartElement("PAYFORMS");
                            for (int i = 0; i < listpf.Count; i++)
                            {
                                ZREPPAY fr = listpf[i];
                                xw.WriteStartElement("ROW");
                                xw.WriteAttributeString("ROWNUM", (i + 1).ToString());
                                xw.WriteElementNN("PAYFORMCD", fr.PAYFORMCD);
                                xw.WriteElement("PAYFORMNM", fr.PAYFORMNM);
                                xw.WriteElementNN("SUM", fr.SUM);
                                xw.WriteEndElement();//ROW
                            }
                            xw.WriteEndElement();//PAYFORMS
                        }
                    }
                    #endregion

                    #region TAXES
                    // Tax rows are not filtered: every entry is written, numbered by array
                    // position plus one, and the SIGN property is never output.
                    if (ZREPREALIZ.TAXES != null && ZREPREALIZ.TAXES.Length > 0)
                    {
                        xw.WriteStartElement("TAXES");
                        for (int i = 0; i < ZREPREALIZ.TAXES.Length; i++)
                        {
                            ZREPTAX tax = ZREPREALIZ.TAXES[i];
                            xw.WriteStartElement("ROW");
                            xw.WriteAttributeString("ROWNUM", (i + 1).ToString());
                            xw.WriteElementNN("TYPE", tax.TYPE);
                            xw.WriteElement("NAME", tax.NAME);
                            xw.WriteElement("LETTER", tax.LETTER);
                            // PRC is formatted with two decimals, so a rate of 20 is written as
                            // "20.00".
                            xw.WriteElementNN("PRC", tax.PRC);
                            xw.WriteElementNN("TURNOVER", tax.TURNOVER);
                            // SOURCESUM is written only when _SourceSum holds a value above zero;
                            // null, zero or negative values leave the element out.
                            if (tax._SourceSum != null && tax._SourceSum > 0M)
                                xw.WriteElementNN("SOURCESUM", tax.SOURCESUM);
                            xw.WriteElementNN("SUM", tax.SUM);
                            xw.WriteEndElement();//ROW
                        }
                        xw.WriteEndElement();//TAXES
                    }
                    #endregion

                    xw.WriteEndElement();//ZREPREALIZ
                }
                #endregion

                #region Повернення
                // The returns section follows the same rules as the sales section: it is skipped
                // when null or its sum is not positive, and its payment rows are filtered and
                // renumbered the same way.
                if (ZREPRETURN != null && ZREPRETURN._SUM > decimal.Zero)
                {
                    xw.WriteStartElement("ZREPRETURN");
                    xw.WriteElementNN("SUM", ZREPRETURN.SUM);
                    xw.WriteElement("ORDERSCNT", ZREPRETURN.ORDERSCNT);

                    #region PAYFORMS
                    if (ZREPRETURN.PAYFORMS != null && ZREPRETURN.PAYFORMS.Length > 0)
                    {
                        List<ZREPPAY> listpf = ZREPRETURN.PAYFORMS.Where(x => x._SUM > Decimal.Zero).ToList();
                        if (listpf.Count > 0)
                        {
                            xw.WriteStartElement("PAYFORMS");
                            for (int i = 0; i < listpf.Count; i++)
                            {
                                ZREPPAY fr = listpf[i];
                                xw.WriteStartElement("ROW");
                                xw.WriteAttributeString("ROWNUM", (i + 1).ToString());
                                xw.WriteElementNN("PAYFORMCD", fr.PAYFORMCD);
                                xw.WriteElement("PAYFORMNM", fr.PAYFORMNM);
                                xw.WriteElementNN("SUM", fr.SUM);
                                xw.WriteEndElement();//ROW
                            }
                            xw.WriteEndElement();//PAYFORMS
                        }
                    }
                    #endregion

                    #region TAXES
                    if (ZREPRETURN.TAXES != null && ZREPRETURN.TAXES.Length > 0)
                    {
                        xw.WriteStartElement("TAXES");
                        for (int i = 0; i < ZREPRETURN.TAXES.Length; i++)
                        {
                            ZREPTAX tax = ZREPRETURN.TAXES[i];
                            xw.WriteStartElement("ROW");
                            xw.WriteAttributeString("ROWNUM", (i + 1).ToString());
                            xw.WriteElementNN("TYPE", tax.TYPE);
                            xw.WriteElement("NAME", tax.NAME);
                            xw.WriteElement("LETTER", tax.LETTER);
                            xw.WriteElementNN("PRC", tax.PRC);
                            xw.WriteElementNN("TURNOVER", tax.TURNOVER);
                            // As in the sales taxes, SOURCESUM appears only for a positive value.
                            if (tax._SourceSum != null && tax._SourceSum > 0M)
                                xw.WriteElementNN("SOURCESUM", tax.SOURCESUM);
                            xw.WriteElementNN("SUM", tax.SUM);
                            xw.WriteEndElement();//ROW
                        }
                        xw.WriteEndElement();//TAXES
                    }
                    #endregion

                    xw.WriteEndElement();//ZREPRETURN
                }
                #endregion

                #region ZREPBODY
                // ZREPBODY is always written; its two service amounts come from string getters
                // with two decimals in invariant culture.
                xw.WriteStartElement("ZREPBODY");
                xw.WriteElement("SERVICEINPUT", ZREPBODY.SERVICEINPUT);
                xw.WriteElement("SERVICEOUTPUT", ZREPBODY.SERVICEOUTPUT);
                xw.WriteEndElement();//ZREPBODY
                #endregion

                xw.WriteEndElement();//ZREP
                // Disposing the writer at the end of the using block flushes all buffered output
                // into the stream.
                xw.WriteEndDocument();
            }
        }

        /// <summary>
        /// Produces the same windows-1251 encoded document as WriteXml, but as a byte array.
        /// </summary>
        public byte[] WriteByteArray()
        {
            // Кодировка 1251 !!!!!!!
            using (MemoryStream mstrm = new MemoryStream())
            {
                WriteXml(mstrm);
                // ToArray runs after WriteXml has disposed and flushed its writer, so the buffer
                // holds the complete document.
                return mstrm.ToArray();
            }
        }
    }
}
