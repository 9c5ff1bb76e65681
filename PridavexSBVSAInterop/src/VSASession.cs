using System;
using System.Data.SqlClient;
using System.Web;

namespace Pridavex.SB.VSAInterop
{
	public class VSASession
	{
		/// <summary>
		/// Lookup order: the last 8 characters of apiLogonGuid, then the sessionId cookie, then the
		/// sessionId request value. Returns 0 when none is found.
		/// </summary>
		public static int GetSessionId()
		{
			string sessionIdStr = null;
			if (HttpContext.Current != null && HttpContext.Current.Request != null)
			{ //apiLogonGuide is not durring all posts ("getPatchScanData" is a example)
				string guid = HttpContext.Current.Request["apiLogonGuid"];
				// Length > 8, so a value of exactly 8 characters is ignored rather than used
				// whole.
				if (guid != null && guid.Length > 8)
				{
					sessionIdStr = guid.Substring(guid.Length - 8);
				}
			}
			if (sessionIdStr == null)
			{
				//chceck cookie
				sessionIdStr = Browser.CookieManager.GetCookieValue("sessionId");
			}
			//check querystring
			if (sessionIdStr == null && HttpContext.Current != null && HttpContext.Current.Request != null)
			{
				sessionIdStr = HttpContext.Current.Request["sessionId"];
			}
			if (sessionIdStr == null)
			{ //can't convert null to int
				return 0;
			}
			int sessionId;
			if (Int32.TryParse(sessionIdStr, out sessionId))
			{
				return sessionId;
			}
			else
			{
				//this was originally in vsasession.asp AND had original funciton commet "Shows a useful error when hacker users modify the session cokkie or session in URL"
				HttpContext.Current.Response.Write("{ \"success\": false, \"msg\": \"Invalid SessionId\" }");
				// Response.End aborts the request by throwing ThreadAbortException, so the return
				// below is normally never reached.
				HttpContext.Current.Response.End();
				return 0;
			}
		}

		public static int GetMilliSecondUntilSessionExpires()
		{
			// Returns -1 when there is no matching session or no expiration, so a caller can tell
			// "none" apart from a time that is already past (negative).
			const string sql = @"
                DECLARE @milliSecondUntilSessionExpires int

                SELECT @milliSecondUntilSessionExpires = DATEDIFF(MS, CURRENT_TIMESTAMP, sessionexpiration)
                FROM appsession
                WHERE appSessionId = @adminId

                IF (@milliSecondUntilSessionExpires IS NULL)
                    SELECT @milliSecondUntilSessionExpires = -1

                SELECT @milliSecondUntilSessionExpires";

			SqlCommand cmd = new SqlCommand(sql);
			cmd.Parameters.AddWithValue("adminId", VSASession.GetSessionId());

			return Convert.ToInt32(DB.GenericClient.ExecuteScalar(cmd));
		}

        /// <summary>
        /// Returns the value of the sessionPeriod field in siteParams.DB.
        /// If the field is null, defaults to 30 minutes.
        /// This quantity is a measure of inactivity timeout on the VSA. If there is no
        /// communication between the web browser and the VSA's web server for 30 minutes
        /// the VSA boots the user from the session.
        /// sessionPeriod column is annoted as smallint so should not go negative
        /// only 1800 presented in all testing of versions so do not know true range (was told it is seconds)
        /// </summary>
        /// <returns>Session timeout period in seconds</returns>
		public static uint GetSessionExpirationTimeInSeconds()
		{
			const string sql = @"	SELECT
										ISNULL(sessionPeriod, 1800)
									FROM
										siteParams";

			SqlCommand cmd = new SqlCommand(sql);

			// Convert.ToUInt32 throws if the value is negative or no siteParams row exists; when
			// several rows exist the first one returned is used.
			return Convert.ToUInt32(DB.GenericClient.ExecuteScalar(cmd));
		}
	}
}
