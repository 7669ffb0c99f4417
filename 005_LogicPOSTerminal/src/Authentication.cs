/*
 * Logs the terminal user in, either with a signing key and its password or with an e-mail and
 * password, and keeps the outcome in the static CurentUser state and the AuthCompleted flag. Every
 * login path starts with GenKey, which clears AuthCompleted and draws a fresh random session key
 * and guid. The certificate paths then check the key and either decide locally, send an auth
 * command to the server, or go straight to the settings step. Successful certificate logins pass
 * through FilloutUser or AfterAuth; AfterAuth saves the login date and loads per-user settings
 * before the caller's delegate gets code 0. Rejected keys or passwords reach the same delegate
 * with -10 or -9 and a localized message, and Exit stops keep-alive and clears the user.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Core;
using Core.Common;
using Core.DataIO;
using Core.ServerIO;
using Language;
using CryptoIO;

namespace Logic.POSTerminal
{
	public static class Authentication
	{
		/// <summary>
		/// Cleared by GenKey at the start of every login and by Exit; it is set only once a login
		/// has finished, just before the success delegate gets 0.
		/// </summary>
		public static bool AuthCompleted { get; set; } = false;

        /// <summary>
        /// Builds the request fields for a login: two sets of 32 random bytes, each Base64-encoded
        /// to 44 characters, become the new session key and guid, and the current session guid is
        /// sent as old_guid. It also sets CurentUser.authType to user or cert, which the name check
        /// in the certificate paths later reads. Certificate fields are added only when Crypto.Cert
        /// is loaded, and an empty or whitespace EDRPOU is sent as an empty string.
        /// </summary>
        private static Dictionary<string,object> GenKey(bool authlogin)
		{
			AuthCompleted = false;
			var session_guid = Convert.ToBase64String(RandomGenerator.Instance.NextBytes(32));
			var session_key = Convert.ToBase64String(RandomGenerator.Instance.NextBytes(32));
			var dat = new Dictionary<string, object>
			{
				{"session_key", session_key},
				{"session_guid", session_guid},
				{"old_guid", CurentUser.sessionGuid }
			};
			if (authlogin)
			{
				CurentUser.authType = AuthType.user;
				dat.Add("auth_by_login", CurentUser.authTypeServ);
			}
			else
			{
				CurentUser.authType = AuthType.cert;
				dat.Add("auth_by_login", CurentUser.authTypeServ);
				if (Crypto.Cert != null)
				{
					dat.Add("edrpou", String.IsNullOrWhiteSpace(Crypto.Cert.EDRPOU) ? string.Empty : Crypto.Cert.EDRPOU);
					dat.Add("cert_type", Crypto.Cert.CertType.ToString(CultureInfo.InvariantCulture));
				}
			}
			dat.Add("device", "MOBILE");
			return dat;
		}

		/// <summary>
		/// Checks the loaded certificate against pass, then decides the login from the local store
		/// when no server is configured, or else through an asymmetrically encrypted auth command.
		/// The new session key and guid reach CurentUser only when the server accepts, while userid
		/// and pwd are replaced before the request is sent.
		/// </summary>
		public static void AuthCert(string pass, RegistrationResponseDelegate success)
		{
			var dat = GenKey(false);
			var newKey = dat.GetString("session_key");
			var newGuid = dat.GetString("session_guid");

            // Both the invalid-password and the incorrect-certificate results are reported as a
            // wrong certificate; only the incorrect-pass result is reported as a wrong key
            // password.
            var checkResult = Crypto.KeyCheck(pass);
            switch (checkResult)
            {
                case KeyItem.CheckResult.ERR_TUACERTIFICATECHECK_INVALIDPASSWORD:
                case KeyItem.CheckResult.ERR_TUACERTIFICATECHECK_INCORRECTCERT:
                    success(-10, Language.Desktop.Authentication.WrongCert);
                    return;
                case KeyItem.CheckResult.ERR_TUACERTIFICATECHECK_INCORRECTPASS:
                    success(-10, Language.Desktop.Authentication.WrongKeyPass);
                    return;
                default:
                    // Any other nonzero result is reported to the caller as a wrong certificate.
                    if (checkResult != KeyItem.CheckResult.OK)
                    {
                        success(-10, Language.Desktop.Authentication.WrongCert);
                        return;
                    }
                    break;
            }

			// The EDRPOU code becomes the user id when present; otherwise the DRFO code is used.
			CurentUser.userid = String.IsNullOrWhiteSpace(Crypto.Cert.EDRPOU) ? Crypto.Cert.DRFO : Crypto.Cert.EDRPOU;
			CurentUser.pwd = pass;
			// The fields from GenKey are rewritten before sending: user_id and edrpou both carry
			// the DRFO code, cert_type carries the raw value rather than its string, and device
			// carries the number 1 in place of the text GenKey set.
			dat.Add("user_id", CurentUser.userid);
			dat["user_id"] = Crypto.Cert.DRFO;
			dat["session_guid"] = newGuid;
			dat["auth_by_login"] = CurentUser.authTypeServ;
			dat["edrpou"] = Crypto.Cert.DRFO;
			dat["cert_type"] = Crypto.Cert.CertType;
			dat["device"] = 1;
			// Without a server the outcome depends only on LocalStore.CanLogin, and no session
			// values or roles are stored.
			if (!Config.isHasServer)
			{
				if (LocalStore.CanLogin)
				{
					CurentUser.isSet = true;
					AuthCompleted = true;
					success(0, null);
				}
				else
				{
					success(-10, Language.Desktop.Authentication.WrongPass);
				}

				return;
			}
			// The callback runs when the server answers. Roles are read from the response's roles
			// field, and a conversion failure is logged without stopping the login.
			ServerExchange.DoCmd(ServerCmd.auth, EncryptRequestType.asymetric,
				(res) =>
				{
					if (!res.isError)
					{
						// выполнение первого запроса прошло успешно, можно сохранять настройки
						CurentUser.isSet = true;
						CurentUser.userid = Crypto.Cert.DRFO;
						CurentUser.sessionGuid = newGuid;
						CurentUser.sessionKey = newKey;
						try
						{
							CurentUser.roles = (List<RoleItem>)res.Field("roles", typeof(List<RoleItem>));					
						}
						catch (Exception e)
						{
							Logger.LogException("AuthCert", e);
							if(Config.isDebugMode)Events.ShowErrorMsg(Language.Errors.ConvertResponseErr);
						}
						// A certificate login with no user name yet goes through FilloutUser,
						// which also ends in AfterAuth.
						if (string.IsNullOrWhiteSpace(CurentUser.name) &&
						CurentUser.authType == AuthType.cert)
						{
							FilloutUser(success);
							return;
						}

						AfterAuth(success);
						return;
					}
					else
					{
						// Server errors are passed on with the server's own code converted to int.
						success(Convert.ToInt32(res.errorCode), res.errorMsg);
					}
				}, dat);
		}

		/// <summary>
		/// Checks the given key item instead of the loaded certificate, passing the password as
		/// UTF-8 bytes, and commits the user and new session values locally without any server
		/// call. The user id is still read from Crypto.Cert, so a certificate must be loaded before
		/// this call.
		/// </summary>
		public static void AuthCert(KeyItem key, string pass, RegistrationResponseDelegate success)
		{
			var dat = GenKey(false);
            // регистрация идет по uuid установленного приложения
            CurentUser.DeviceUUID = Config.PlatformInfo.DeviceUUID;

			var newKey = dat.GetString("session_key");
			var newGuid = dat.GetString("session_guid");

            var checkResult = key.Check(System.Text.Encoding.UTF8.GetBytes(pass));
            switch (checkResult)
            {
                case KeyItem.CheckResult.ERR_TUACERTIFICATECHECK_INVALIDPASSWORD:
                case KeyItem.CheckResult.ERR_TUACERTIFICATECHECK_INCORRECTCERT:
                    success(-10, Language.Desktop.Authentication.WrongCert);
                    return;
                case KeyItem.CheckResult.ERR_TUACERTIFICATECHECK_INCORRECTPASS:
                    success(-10, Language.Desktop.Authentication.WrongKeyPass);
                    return;
                default:
                    // Unknown nonzero results are reported as a wrong certificate, as in the other
                    // overload.
                    if (checkResult != KeyItem.CheckResult.OK)
                    {
                        success(-10, Language.Desktop.Authentication.WrongCert);
                        return;
                    }
                    break;
            }

			CurentUser.userid = String.IsNullOrWhiteSpace(Crypto.Cert.EDRPOU) ? Crypto.Cert.DRFO : Crypto.Cert.EDRPOU;
			CurentUser.pwd = pass;
			CurentUser.isSet = true;
			CurentUser.sessionGuid = newGuid;
			CurentUser.sessionKey = newKey;
			// Exceptions that surface while filling out the user or loading settings are logged
			// here, and success is then not called.
			try
			{
				if (string.IsNullOrWhiteSpace(CurentUser.name) &&
					CurentUser.authType == AuthType.cert)
				{
					FilloutUser(success);
				}
				else
				{
					AfterAuth(success);
				}
			}
			catch (Exception e)
			{
				Logger.LogException("AuthCert", e);
				if(Config.isDebugMode)Events.ShowErrorMsg(Language.Errors.ConvertResponseErr);
			}
		}

		/// <summary>
		/// Reads the certificate subject and splits its names on spaces. The first word of Name
		/// becomes the last name, and the first two words of GivenName become the first and middle
		/// names; for example, Name "A" and GivenName "B C" give nm "A B C". Missing parts become
		/// empty strings, and AfterAuth runs whether or not the certificate info was read.
		/// </summary>
		private static void FilloutUser(RegistrationResponseDelegate success)
		{
			var cinf = Crypto.GetCertInfo(Crypto.Cert.CertBuf);
			Dictionary<string, object> inf = null;
			if (cinf != null)
			{
				inf = new Dictionary<string, object>();
				inf.Add("drfo",cinf.subject.DRFO);
				
				var names = cinf.subject.Name.Split(new []{" "}, StringSplitOptions.RemoveEmptyEntries);
				var gn = cinf.subject.GivenName.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);
				var ln = names.Length > 0 ? names[0] : "";
				var fn = gn.Length > 0 ? gn[0] : "";
				var mn = gn.Length > 1 ? gn[1] : "";

				inf.Add("nm", ln + " " + fn + " " + mn);
				inf.Add("fn", fn);
				inf.Add("ln", ln);
				inf.Add("mn", mn);
				if (!string.IsNullOrWhiteSpace(cinf.subject.Email)) inf.Add("email", cinf.subject.Email);
				if (!string.IsNullOrWhiteSpace(cinf.subject.Tel)) inf.Add("tel", cinf.subject.Tel);
			}
			AfterAuth(success);
		}

		/// <summary>
		/// Stores the synced current time as LastLoginDate and saves the config before settings
		/// load. The caller gets code 0 with the store data once LoadUserSettings answers.
		/// </summary>
		private static void AfterAuth(RegistrationResponseDelegate success)
		{
			Config.Values["LastLoginDate"] = SyncDate.SyncNow();
			Config.Save();
			LoadUserSettings((isError, data) =>
				{	
					AuthCompleted = true;
					success(0, data);
				});
		}

		/// <summary>
		/// Merges the UserSettings lists of all stored settings records and takes the first entry
		/// whose user_id matches CurentUser.userid. If none matches, a default entry with ShowTips
		/// and ShowSetup on is appended and the whole list is stored again as one record. With no
		/// stored data at all, a one-entry default list replaces the store. The callback always
		/// gets false and the raw store data.
		/// </summary>
		public static void LoadUserSettings(Core.Events.ModifyObjDelegate _callback)
		{
			LocalStore.Get(StoreType.settings, (isError, data) =>
				{
					if (data != null && !data.isEmpty)
					{
						var allSett = new List<UserSettings>();
						// загрузка настроек
						foreach (var item in data)
						{
							if (item.RTYPE == StoreType.settings)
							{
								allSett.AddRange((List<UserSettings>)JSON.Deserialize(item.data, typeof(List<UserSettings>)));
							}
						}
						// поиск в массиве настроек текущего пользователя
						var sett = allSett.Count > 0 ? allSett.Where(o => o.user_id == CurentUser.userid).ToList() : null;
						UserSettings curr = null;
						if (sett != null && sett.Count > 0)
						{
							curr = sett[0];
						}

						// обновление данных
						if (curr == null)
						{
							// настройки не найдены
							curr = new UserSettings{ user_id = CurentUser.userid, ShowTips = true, ShowSetup = true};
							allSett.Add(curr);
							// Deleting every settings record before the insert leaves a single
							// record that holds all users' entries.
							LocalStore.Delete(StoreType.settings);
							LocalStore.Insert(new StoreItem
							{
								ID = -64000,
								RTYPE = StoreType.settings,
								data = allSett
							});
							CurentUser.ShowTips = true;
							CurentUser.ShowSetup = true;
						}
						else
						{
							CurentUser.ShowTips = curr.ShowTips;
							CurentUser.ShowSetup = curr.ShowSetup;
						}
						_callback(false,data);
						return;
					}
					var cfg = new UserSettings{ user_id = CurentUser.userid, ShowTips = true, ShowSetup = true};
					var list = new List<UserSettings>();
					list.Add(cfg);
					LocalStore.Delete(StoreType.settings);
					LocalStore.Insert(new StoreItem
					{
						ID = -64000,
						RTYPE = StoreType.settings,
						data = list
					});
					CurentUser.ShowTips = true;
					CurentUser.ShowSetup = true;
					_callback(false, data);
				});
		}

		/// <summary>
		/// Stores the current user's entry in place of its earlier one; other users' saved settings
		/// are kept, as LoadUserSettings keeps them.
		/// </summary>
		public static void SaveUserSettings()
		{
			var sett = new List<UserSettings>();
			// Every stored settings record contributes its entries except those of the current
			// user, so each user appears once after the insert.
			foreach (var item in LocalStore.Get(StoreType.settings))
				sett.AddRange(((List<UserSettings>)JSON.Deserialize(item.data, typeof(List<UserSettings>))).Where(o => o.user_id != CurentUser.userid));
			var u = new UserSettings{ user_id = CurentUser.userid, ShowTips = CurentUser.ShowTips, ShowSetup = CurentUser.ShowSetup};
			sett.Add(u);
			LocalStore.Delete(StoreType.settings);
			LocalStore.Insert(new StoreItem
			{
				ID = LocalStore.NewId(),
				RTYPE = StoreType.settings,
				data = sett
			});
		}


		/// <summary>
		/// Logs in by e-mail and password against the local store only: the lower-cased e-mail
		/// becomes the user id, and the login passes when LocalStore.CanLogin allows it. On
		/// rejection the previous user id and password are restored and the delegate gets -9. Any
		/// exception is shown as a message and the delegate is not called.
		/// </summary>
		public static void AuthLogin(string email, string pass, RegistrationResponseDelegate success)
		{
			try
			{
				var dat = GenKey(true);
				Crypto.SetDemoCert();
				var olduserid = CurentUser.userid;
				CurentUser.userid = email.ToLower();
				var oldpass = CurentUser.pwd;
				CurentUser.pwd = pass;
                CurentUser.DeviceUUID = Config.PlatformInfo.DeviceUUID;
				dat.Add("user_id", email.ToLower());
				dat.Add("user_pas", pass);
				// A missing DefaultUser value compares as an empty string, so only a configured,
				// exactly matching user id switches the auth type to common.
				if(CurentUser.userid == Config.Values["DefaultUser"]?.ToString() + string.Empty)CurentUser.authType = AuthType.common;
				if(LocalStore.CanLogin)
				{
					CurentUser.isSet = true;
					AuthCompleted = true;
					success(0, null);
				}
				else
				{
					CurentUser.userid = olduserid;
					CurentUser.pwd = oldpass;
					success(-9,Language.Desktop.Authentication.WrongPass);
				}
			}
			catch (Exception e)
			{
				Events.ShowErrorMsg(e.Message);
			}
		}

		/// <summary>
		/// Clears the login flags and credentials but keeps the session key and guid, so the next
		/// GenKey sends the last guid as old_guid.
		/// </summary>
		public static void Exit()
		{
			KeepAlive.Stop();

			AuthCompleted = false;
			CurentUser.isSet = false;
			CurentUser.userid = string.Empty;
			CurentUser.pwd = string.Empty;
			CurentUser.DbKey = string.Empty;
		}
	}
	/// <summary>
	/// Carries a POSServerErrorCode with the message; the protected serialization constructor
	/// leaves Code at its default value.
	/// </summary>
	[Serializable]
    public class ServerDataError : Exception
    {
        public POSServerErrorCode Code { get; }

        public ServerDataError(POSServerErrorCode code, string message) : base(message)
        {
            Code = code;
        }

        public ServerDataError(POSServerErrorCode code, string message, Exception innerException) : base(message, innerException)
        {
            Code = code;
        }

        protected ServerDataError(System.Runtime.Serialization.SerializationInfo serializationInfo,
            System.Runtime.Serialization.StreamingContext streamingContext) :
            base(serializationInfo, streamingContext)
        {
        }
    }

    /// <summary>
    /// Has the same shape as ServerDataError but carries a client error code and has no
    /// Serializable attribute.
    /// </summary>
    public class ClientDataError : Exception
    {
        public POSClientErrorCode Code { get; }

        public ClientDataError(POSClientErrorCode code, string message) : base(message)
        {
            Code = code;
        }

        public ClientDataError(POSClientErrorCode code, string message, Exception innerException) : base(message, innerException)
        {
            Code = code;
        }

        protected ClientDataError(System.Runtime.Serialization.SerializationInfo serializationInfo,
            System.Runtime.Serialization.StreamingContext streamingContext) :
            base(serializationInfo, streamingContext)
        {
        }
    }
}
