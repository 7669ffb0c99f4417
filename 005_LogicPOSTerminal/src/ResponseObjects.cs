using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Logic.POSTerminal
{
	/// <summary>
	/// Root of the tax-object reply; the array stays null when the JSON has no "taxobjects" key.
	/// </summary>
	public class ResponseObjects
	{

		[JsonProperty("taxobjects")]
		public TaxObjectItem[] TaxObjects { get; set; }

	}

	/// <summary>
	/// One tax object (point of sale) with the registrars registered under it.
	/// </summary>
	public class TaxObjectItem
	{

		[JsonProperty("address")]
		public string Address { get; set; }
		/// <summary>
		/// Entity is a 64-bit number, unlike Tin and Ipn, which are kept as strings.
		/// </summary>
		[JsonProperty("entity")]
		public long Entity { get; set; }
		[JsonProperty("name")]
		public string Name { get; set; }
		[JsonProperty("orgname")]
		public string OrgName { get; set; }
		[JsonProperty("tin")]
		public string Tin { get; set; }
		[JsonProperty("ipn")]
		public string Ipn { get; set; }

		/// <summary>
		/// Null when the reply omits the key, so callers must check before iterating.
		/// </summary>
		[JsonProperty("transactionsregistrars")]
		public TransactionsRegistrarItem[] TransactionsRegistrars { get; set; }

	}

	/// <summary>
	/// One registrar of a tax object; NumFiscal is the number the other calls address it by.
	/// </summary>
	public class TransactionsRegistrarItem
	{
		/// <summary>
		/// Фіскальний номер реєстратора у мережі
		/// </summary>
		[JsonProperty("numfiscal")]
		public long NumFiscal { get; set; }
		/// <summary>
		/// номер реєстратора (заводський номер)
		/// </summary>
		[JsonProperty("numlocal")]
		public long NumLocal { get; set; }
		/// <summary>
		/// назва (модель)
		/// </summary>
		[JsonProperty("name")]
		public string Name { get; set; }
		/// <summary>
		/// чи заблоковано
		/// </summary>
		[JsonProperty("closed")]
		public bool Closed { get; set; }

	}

	/// <summary>
	/// Registrar status reply. SubjectKeyId, OfflineSupported and ChiefCashier have no
	/// JsonProperty, so Newtonsoft matches them by property name, case-insensitively.
	/// </summary>
	public class RequestStatusRRO
    {

        /// <summary>
        /// статус зміни
        /// </summary>
        [JsonProperty("shiftstate")]
		public CashRegisterState ShiftState { get; set; }
		/// <summary>
		/// ідентифікатор відкритої зміни.
		/// </summary>
		[JsonProperty("shiftid")]
		public long ShiftId { get; set; }
		/// <summary>
		/// строка fiscalnum документу відкриття поточної(останньої відкритої) зміни.
		/// </summary>
		[JsonProperty("openshiftfiscalnum")]
		public string OpenShiftFiscalNum { get; set; }
		/// <summary>
		/// ознака наявності документа «z-звіт» останньої зміни.
		/// </summary>
		[JsonProperty("zreppresent")]
		public bool ZRepPresent { get; set; }
		/// <summary>
		/// мoделі реєстратора розрахункових операцій
		/// </summary>
		[JsonProperty("name")]
		public string Name { get; set; }
		/// <summary>
		/// ідентифікатор загальнодержавного реєстра, у якому реєструються реєстратори розрахункових операцій
		/// </summary>
		[JsonProperty("issuerid")]
		public string IssuerId { get; set; }
		/// <summary>
		/// серійний номер реєстратора розрахункових операцій
		/// </summary>
		[JsonProperty("serial")]
		public string Serial { get; set; }
		/// <summary>
		/// SubjectKeyIdentifier сертифікату
		/// </summary>
		public string SubjectKeyId { get; set; }
		/// <summary>
		/// номер документа,що буде формуватись наступним(локальний)
		/// </summary>
		[JsonProperty("nextlocalnum")]
		public long NextLocalNum { get; set; }
		/// <summary>
		/// Has no JsonProperty and no summary; it is bound by its own name if the reply carries
		/// such a key, otherwise it stays 0.
		/// </summary>
		public long NextLocalNumForSend { get; set; }
		/// <summary>
		/// Ідентифікатор (фіскальний номер) останнього документа, сформованого та зареєстрованого реєстратором.
		/// </summary>
		[JsonProperty("lastfiscalnum")]
		public string LastFiscalNum { get; set; }
		/// <summary>
		/// локальний ідентифікатор(номер) сеансу,необхідний при формуванні документ(DOCTYPE=104) та автономному режимі, в іншому випадку відсутній
		/// </summary>
		[JsonProperty("offlinesessionid")]
		public long? OfflineSessionId { get; set; }
		/// <summary>
		/// локальна порядкова мітка сеансу,номер що передається для формування чеку в автономному режимі (DOCTYPE=104).
		/// </summary>
		[JsonProperty("offlineseed")]
		public long? OfflineSeed { get; set; }
		/// <summary>
		/// ознака підтримки реєстратором автономного режиму
		/// </summary>
		public bool OfflineSupported { get; set; }
		/// <summary>
		/// призначений головним касиром
		/// </summary>
		public bool ChiefCashier { get; set; }
		/// <summary>
		/// номер наступного документа в автономному сеансі
		/// </summary>
		[JsonProperty("offlinenextlocalnum")]
		public long? OfflineNextLocalNum { get; set; }
		/// <summary>
		/// тривалість поточного сеансу автономного режиму(годин)
		/// </summary>
		[JsonProperty("offlinesessionduration")]
		public int? OfflineSessionDuration { get; set; }
		/// <summary>
		/// тривалість роботи реєстратора в автономному режимі протягом поточного місяця (годин)
		/// </summary>
		[JsonProperty("offlinesessionsmonthlyduration")]
		public int? OfflineSessionsMonthlyDuration { get; set; }

	}

	/// <summary>
	/// Totals reply for the last shift; Totals may be null when the JSON has no "totals" key.
	/// </summary>
	public class RequestLastShiftTotals
    {

		/// <summary>
		/// статус зміни
		/// </summary>
		[JsonProperty("shiftstate")]
		public CashRegisterState ShiftState { get; set; }
		/// <summary>
		/// ознака наявності документа «z-звіт» останньої зміни
		/// </summary>
		[JsonProperty("zreppresent")]
		public bool ZRepPresent { get; set; }
		[JsonProperty("totals")]
		public ShiftTotals Totals { get; set; }

    }

	/// <summary>
	/// Real holds sales and Ret holds returns, each with its own sum, count, pay-form split and tax
	/// split.
	/// </summary>
	public class ShiftTotals
    {

		[JsonProperty("real")]
		public ShiftTotalsOrderType Real { get; set; }
		[JsonProperty("ret")]
		public ShiftTotalsOrderType Ret { get; set; }
		/// <summary>
		/// Service input and output are plain amounts with no per-pay-form split.
		/// </summary>
		[JsonProperty("serviceinput")]
		public decimal ServiceInput { get; set; }
		[JsonProperty("serviceoutput")]
		public decimal ServiceOutput { get; set; }

	}

	/// <summary>
	/// PayForm and Tax are null, not empty, when the server omits them.
	/// </summary>
	public class ShiftTotalsOrderType
    {

		[JsonProperty("sum")]
		public decimal Sum { get; set; }
		[JsonProperty("orderscount")]
		public int OrdersCount { get; set; }
		[JsonProperty("payform")]
		public List<ShiftTotalsPayForm> PayForm { get; set; }
		[JsonProperty("tax")]
		public List<ShiftTotalsTax> Tax { get; set; }

	}

	public class ShiftTotalsPayForm
    {
		/// <summary>
		/// Код форми оплати
		/// </summary>
		[JsonProperty("payformcode")]
		public string PayFormCd { get; set; }
		/// <summary>
		/// Форма оплати
		/// </summary>
		[JsonProperty("payformname")]
		public string PayFormNm { get; set; }
		/// <summary>
		/// Сумма
		/// </summary>
		[JsonProperty("sum")]
		public decimal Sum { get; set; }
    }

	/// <summary>
	/// One tax-group line of the totals; SourceSum is nullable because the server may leave it out.
	/// </summary>
	public class ShiftTotalsTax
    {

		/// <summary>
		/// групу оподаткування (Загальна, по Акцизному податку, по ПДВ)
		/// </summary>
		[JsonProperty("type")]
		public int Type { get; set; }
		/// <summary>
		/// назва групи оподаткування (необов’язкове)
		/// </summary>
		[JsonProperty("name")]
		public string Name { get; set; }
		/// <summary>
		/// літера групи оподаткування
		/// </summary>
		[JsonProperty("letter")]
		public string Letter { get; set; }
		/// <summary>
		/// відсотка оподаткування
		/// </summary>
		[JsonProperty("prc")]
		public decimal Prc { get; set; }
		/// <summary>
		/// рознак «база оподаткування», ознака зменшення загального підсумку
		/// </summary>
		[JsonProperty("sign")]
		public bool Sign { get; set; }
		/// <summary>
		/// обіг
		/// </summary>
		[JsonProperty("turnover")]
		public decimal Turnover { get; set; }
		/// <summary>
		/// рознак «база оподаткування», ознака зменшення загального підсумку
		/// </summary>
		[JsonProperty("sourcesum")]
		public decimal? SourceSum { get; set; }
		/// <summary>
		/// сума групи оподаткування
		/// </summary>
		[JsonProperty("sum")]
		public decimal Sum { get; set; }

    }


}
