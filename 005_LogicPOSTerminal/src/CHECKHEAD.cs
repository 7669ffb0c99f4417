/*
 * Holds the header of a check: type codes, seller and point details, order number, order date and
 * time as strings, cashier and offline flags. CHECK.WriteXml reads these fields to build the
 * CHECKHEAD element. DtCreate turns the date and time strings into a DateTime for
 * CHECK.DocumentDtCreate.
 */
using System;
using System.Xml.Serialization;

namespace Logic.POSTerminal
{
    public class CHECKHEAD
    {

        /// <summary>
        /// Kept as a plain int. CHECK casts it to POSCheckDocumentType and casts DOCSUBTYPE to
        /// POSCheckDocumentSubType.
        /// </summary>
        public int DOCTYPE { get; set; }
        public int DOCSUBTYPE { get; set; }
        public Guid UID { get; set; }
        public string TIN { get; set; }
        public string IPN { get; set; }
        public string ORGNM { get; set; }
        public string POINTNM { get; set; }
        public string POINTADDR { get; set; }
        public string ORDERDATE { get; set; }
        public string ORDERTIME { get; set; }
        public long ORDERNUM { get; set; }
        public string CASHDESKNUM { get; set; }
        public string CASHREGISTERNUM { get; set; }
        public string ORDERRETNUM { get; set; }
        public string ORDERSTORNUM { get; set; }
        public string CASHIER { get; set; }
        public string LOGOURL { get; set; }
        public int VER { get; set; }
        public string ORDERTAXNUM { get; set; }
        public bool OFFLINE { get; set; }
        public string PREVDOCHASH { get; set; }
        public bool STORNO { get; set; }

        [XmlIgnore]
        public DateTime DtCreate
        {
            get
            {
                DateTime dt = DateTime.MinValue;
                // ORDERDATE gives the day from characters 0-1, the month from 2-3 and the year
                // from 4-7, and ORDERTIME gives hour, minute and second as pairs. A blank
                // ORDERDATE yields DateTime.MinValue. Otherwise ORDERTIME must be at least six
                // digits, and short, non-numeric or out-of-range parts throw.
                if (!string.IsNullOrWhiteSpace(ORDERDATE))
                {
                    dt = new DateTime(
                        Convert.ToInt32(ORDERDATE.Substring(4, 4)),
                        Convert.ToInt32(ORDERDATE.Substring(2, 2)),
                        Convert.ToInt32(ORDERDATE.Substring(0, 2)),
                        Convert.ToInt32(ORDERTIME.Substring(0, 2)),
                        Convert.ToInt32(ORDERTIME.Substring(2, 2)),
                        Convert.ToInt32(ORDERTIME.Substring(4, 2)));
                }
                return dt;
            }
        }
    }
}
