/*
 * Represents one payment row of a check: a payment form name with its paid, provided and remaining
 * amounts. Each amount is held as a decimal in an underscore property and exposed through a string
 * property that formats it with two decimals and parses it back. CHECK.WriteXml writes only the
 * rows whose _SUM is above zero.
 */
using System;
using System.Xml.Serialization;

namespace Logic.POSTerminal
{
	public class CHECKPAY
	{

		[XmlAttribute("ROWNUM")]
		public int ROWNUM { get; set; }
		/// <summary>
		/// The code is 0 when the upper-cased PAYFORMNM equals the literal, otherwise 1. PAYFORMNM
		/// must be non-null, and ToUpper uses the current culture.
		/// </summary>
		public int PAYFORMCD
		{
			get
			{
				return PAYFORMNM.ToUpper() == "ГОТІВКА" ? 0 : 1;
			}
		}
		public string PAYFORMNM { get; set; }
		[XmlIgnore]
		public decimal _SUM { get; set; }
		[XmlIgnore]
		public decimal _SUMPROVIDED { get; set; }
		[XmlIgnore]
		public decimal _REMAINDER { get; set; }
		public string SUM
		{
			get
			{
				// F2 with the invariant culture always gives a dot and two decimals, so 12.5
				// becomes 12.50.
				return _SUM.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
			}
			set
			{
				// uk-UA is tried first, so a comma decimal such as 12,50 parses to 12.50. A dot
				// form such as 12.50 fails there and is taken by en-US. If both fail, parsed stays
				// 0.
				if (!decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("uk-UA"), out var parsed))
				{
					decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out parsed);
				}
				_SUM = parsed;
			}
		}
		public string PROVIDED
		{
			get
			{
				return _SUMPROVIDED.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
			}
			set
			{
				// Parses the same way as SUM, so text that neither culture accepts stores 0.
				if (!decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("uk-UA"), out var parsed))
				{
					decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out parsed);
				}
				_SUMPROVIDED = parsed;
			}
		}
		public string REMAINS
		{
			get
			{
				return _REMAINDER.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
			}
			set
			{
				// Parses the same way as SUM. The value is formatted back with two decimals.
				if (!decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("uk-UA"), out var parsed))
				{
					decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out parsed);
				}
				_REMAINDER = parsed;
			}
		}
	}
}
