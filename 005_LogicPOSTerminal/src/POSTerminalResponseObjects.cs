/*
 * Bundles the HTTP status, message, untyped response and request objects and a certificate list
 * for a call's result. The constructor sets nothing.
 */
using System.Collections.Generic;
using System.Net;
using CSPLibNET;

namespace Logic.POSTerminal
{
	public class POSTerminalResponseObjects
	{

		public string Message { get; set; }
		public HttpStatusCode StatusCode { get; set; }
		public object Response { get; set; }
		public object RequestDocument { get; set; }

		public List<UACertificateInfo> CertList { get; set; }

		public POSTerminalResponseObjects()
		{

		}

	}
}
