using System;
using System.Data.SqlClient;
using System.Web;
using Pridavex.SB.VSAInterop;
using Pridavex.SB.VSAInterop.DB;

namespace Pridavex.Utility.Session
{
    /// <summary>
    /// Checks and extends the server session (the appSession row) of the current request.
    /// </summary>
    public class SessionValidator
    {
        /// <summary>
        /// A session started through the API is named by the last 8 characters of its logon guid, as
        /// VSASession.GetSessionId reads it; it becomes the request's sessionId cookie.
        /// </summary>
        public static void ActivateSessionFromAPI(string apiLogonGuid)
        {
            if (apiLogonGuid.Length > 8)
            {
                HttpContext.Current.Response.Cookies.Add(new HttpCookie("sessionId", apiLogonGuid.Substring(apiLogonGuid.Length - 8)));
            }
        }

        /// <summary>
        /// Turns the request away (403) unless its session exists and has not expired.
        /// </summary>
        public static void ValidateHttpRequest()
        {
            if (VSASession.GetMilliSecondUntilSessionExpires() <= 0)
            {
                HttpResponse response = HttpContext.Current.Response;
                response.StatusCode = 403;
                response.Write("Invalid or expired session");
                response.End();
            }
        }

        /// <summary>
        /// The session expires the server's session period after this request.
        /// </summary>
        public static void UpdateSessionExpiration()
        {
            SqlCommand cmd = new SqlCommand("UPDATE appSession SET sessionexpiration = @expiration WHERE appSessionId = @sessionId");
            cmd.Parameters.Add(new SqlParameter("expiration", DateTime.Now.AddSeconds(VSASession.GetSessionExpirationTimeInSeconds())));
            cmd.Parameters.Add(new SqlParameter("sessionId", VSASession.GetSessionId()));
            GenericClient.ExecuteNonQuery(cmd);
        }
    }
}
