/*
 * Describes one request to the terminal service, plus shapes for shift lists and for the documents
 * of a shift. Each POSTerminalCall constructor fills a different set of fields: a command alone,
 * with a fiscal number, with a registrar number, with offline session id and seed, or with a time
 * range. Fields a constructor does not set keep their defaults. ShiftId is set only through its
 * property.
 */
using Newtonsoft.Json;
using System;
using System.Linq;

namespace Logic.POSTerminal
{
	public class POSTerminalCall
	{

		public POSTerminalCall(string command)
		{
			Command = command;
		}
		public POSTerminalCall(string command, string fiscalNum)
		{
			Command = command;
			NumFiscal = fiscalNum;
		}
		/// <summary>
		/// The only constructor that sets Type, which it sets to OriginalXml. The other
		/// constructors leave Type at the enum's default.
		/// </summary>
		public POSTerminalCall(string command, long registrarFiscalNum, string fiscalNum)
		{
			Command = command;
			RegistrarNumFiscal = registrarFiscalNum;
			NumFiscal = fiscalNum;
			Type = DocumentRequestType.OriginalXml;
		}
        /// <summary>
        /// The session id and seed are nullable and stored exactly as given, null included.
        /// </summary>
        public POSTerminalCall(string command, string fiscalNum, long? offlineSessionId, long? offlineSeed)
        {
            Command = command;
            NumFiscal = fiscalNum;
            OfflineSessionId = offlineSessionId;
            OfflineSeed = offlineSeed;
        }
		/// <summary>
		/// Дозволяє отримати транзакцію реєстратора або групу транзакцій з реєстратора по заданому діапазону часу
		/// </summary>
		public POSTerminalCall(string command, string fiscalNum, DateTime from, DateTime to)
		{
			Command = command;
			NumFiscal = fiscalNum;
			From = from;
			To = to;
		}
        public string Command { get; set; }
        public long RegistrarNumFiscal { get; set; }
        public string NumFiscal { get; set; }
		public DocumentRequestType Type { get; set; }
		public long? OfflineSessionId { get; set; }
		public long? OfflineSeed { get; set; }
		public DateTime From { get; set; }
		public DateTime To { get; set; }
		public long ShiftId { get; set; }

	}

	public class ShiftsResponse
    {

		public Shift[] Shifts { get; set; }

    }

	public class Shift
    {

		public long ShiftId { get; set; }

		/// <summary>
		/// Opened and Closed are nullable, so either time can be absent.
		/// </summary>
		public DateTime? Opened { get; set; }
		public string OpenName { get; set; }
		public string OpenIssuerId { get; set; }
		public string OpenSerial { get; set; }

		public DateTime? Closed{ get; set; }
		public string CloseName { get; set; }
		public string CloseIssuerId { get; set; }
		public string CloseSerial { get; set; }

	}

	public class DocumentsShiftResponse
	{
		public DocumentShift[] Documents { get; set; }
	}

	public class DocumentShift
    {

		public long ShiftId { get; set; }
		public string NumFiscal { get; set; }
		public string DocClass { get; set; }
		public string CheckDocType { get; set; }

	}

}
