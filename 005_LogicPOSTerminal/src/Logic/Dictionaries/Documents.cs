/*
 * Helps with documents: it shows a stored document through the platform, fetches a template by
 * document type, and sends mail with an optional attachment. Each server call goes through
 * ServerExchange.DoCmd and answers through the caller's delegate.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Language;
using Core;
using Core.DataIO;
using Core.ServerIO;
using Logic.Dictionaries.Structs;

namespace Logic.Dictionaries
{
	public static class Documents
	{
		public delegate void GetTemplateDelegate(bool error, byte[] doc);
		/// <summary>
		/// A PDF with no loaded content cannot be shown offline, so the wait indicator is stopped
		/// and a connection error is shown instead; success is not called in that case.
		/// </summary>
		public static void ShowDocument(StoreDocument doc, Events.DialogResultDelegate success = null)
		{
			if (doc.type == StoreDocumentType.pdf && doc.doc==null && Core.Config.isOffline)
			{
				Events.RaiseOnStopWait();
                Events.ShowErrorMsg(Errors.ServerNoConnection);
				return;
			}
			Config.PlatformInfo.ShowDocument(doc, success);
		}

		public static void GetTemplate(StoreDocumentType doctype, GetTemplateDelegate success)
		{
			ServerExchange.DoCmd(ServerCmd.get_template, (result) =>
				{
					if (!result.isError)
					{
						byte[] doc;
						try
						{
							// The response data is turned into the UTF-8 bytes of its string form;
							// server errors and conversion failures both give (true, null).
							doc = UTF8Encoding.UTF8.GetBytes(result.data.ToString());
						}
						catch (Exception e)
						{
							Logger.LogException("Dictionaries.GetTemplate", e);
							if(Config.isDebugMode)Events.ShowErrorMsg(Errors.ConvertResponseErr);
							success(true,null);
							return;
						}
						success(false,doc);
					}
					else
					{
						success(true,null);
					}
				}
				, new Dictionary<string, object> { { "doctype", doctype.ToString() } });
		}

		public static void SendMail(string mailAddr, string message, byte[] attach, string attachFileName, ServerExchange.CmdResult success)
		{
			Dictionary<string, object> dat = new Dictionary<string, object>();
			dat.Add("to", mailAddr);
			if (!String.IsNullOrWhiteSpace(message))dat.Add("message", message);
			// The attachment is sent Base64-encoded as body, and an empty message or file name is
			// left out.
			if(attach!=null)dat.Add("body", Convert.ToBase64String(attach));
			if (!String.IsNullOrWhiteSpace(attachFileName))dat.Add("fname", attachFileName);
			ServerExchange.DoCmd(ServerCmd.email,
				(result) =>
				{
					success(result);
				}, dat);
		}

	}
}
