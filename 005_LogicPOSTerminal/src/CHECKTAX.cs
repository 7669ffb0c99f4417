/*
 * Represents one tax-group row of a check: type, name, letter, rate, a SIGN flag, turnover and tax
 * sum. Rate, turnover and sum are kept as decimals and exposed as two-decimal invariant strings,
 * which are parsed back with uk-UA first and then en-US. CHECK.WriteXml writes each row's TYPE,
 * NAME, LETTER, PRC, TURNOVER and SUM, numbering the rows by position.
 */
using System.Xml.Serialization;

namespace Logic.POSTerminal
{
	public class CHECKTAX
	{

		/// <summary>
		/// Read back as an attribute, but WriteXml writes its own position-based row number instead
		/// of this value.
		/// </summary>
		[XmlAttribute("ROWNUM")]
		public int ROWNUM { get; set; }
		public int TYPE{ get; set; }
		public string NAME{ get; set; }
		public string LETTER{ get; set; }
		[XmlIgnore]
		public decimal _PRC{ get; set; }
		public string PRC
		{
			get
			{
				// A rate of 20 is formatted as 20.00.
				return _PRC.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
			}
			set
			{
				// The value is parsed as uk-UA first and then as en-US. If both fail, parsed is 0, so
				// bad input is stored as 0 without any error.
				if (!decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("uk-UA"), out var parsed))
				{
					decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out parsed);
				}
				_PRC = parsed;
			}
		}
		public bool SIGN{ get; set; }

		[XmlIgnore]
		public decimal _TURNOVER { get; set; }
		public string TURNOVER
		{
			get
			{
				return _TURNOVER.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
			}
			set
			{
				// Uses the same two-culture parse as PRC, so unparsable text is stored as 0.
				if (!decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("uk-UA"), out var parsed))
				{
					decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out parsed);
				}
				_TURNOVER = parsed;
			}
		}
		[XmlIgnore]
		public decimal _SUM { get; set; }
		public string SUM
		{
			get
			{
				return _SUM.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
			}
			set
			{
				// Uses the same two-culture parse, and the stored decimal comes back out with two
				// decimals.
				if (!decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("uk-UA"), out var parsed))
				{
					decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out parsed);
				}
				_SUM = parsed;
			}
		}
	}
}
