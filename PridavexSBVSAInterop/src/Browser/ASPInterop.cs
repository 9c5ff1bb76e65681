/*
 * Fetches pages from the local web server by POSTing the session id as a form field, and reads the
 * result as bytes or ASCII text. Any exception is handed back through a ref parameter instead of
 * being thrown. SetupMachChecksTable uses a where clause fetched this way to rebuild the
 * machChecks rows for the logged-in admin.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Data;
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop.DB;
using Pridavex.SB.VSAInterop.Admin;
using System.Web;

namespace Pridavex.SB.VSAInterop.Browser
{
    public class ASPInterop
    {
        /// <summary>
        /// When set, this overrides the sessionId request cookie, so the class works without an
        /// HTTP request.
        /// </summary>
        string sessionId;

        [Obsolete("ASP is Obsolete")]
        public static byte[] GetData(string rootRelativePath, ref Exception caughtException)
        {
            // A fresh instance has no sessionId set, so the static helpers always read the request
            // cookie.
            return new ASPInterop().FetchData(rootRelativePath, ref caughtException);
        }

        [Obsolete("ASP is Obsolete")]
        public static string GetString(string rootRelativePath, ref Exception caughtException)
        {
            // GET is not as predictable in security mode; must use POST (fetchContent)
            return new ASPInterop().FetchString(rootRelativePath, ref caughtException);
        }

        [Obsolete("ASP is Obsolete")]
        public static string ServerRoot
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                if (HttpContext.Current.Request.Url.AbsoluteUri.ToLowerInvariant().StartsWith("https"))
                    sb.Append("https://");
                else
                    sb.Append("http://");
                sb.Append("localhost");
                if (!HttpContext.Current.Request.Url.IsDefaultPort)
                {
                    sb.Append(":");
                    sb.Append(HttpContext.Current.Request.Url.Port);
                }
                return sb.ToString();
            }
        }

        [Obsolete("Derive a class from VSAInterop.MachineList.MachineListOperator or VSAInterop.MachineList.MachineListing instead")]
        public static string GetUserListWhereFromASP(string rootRelativePathToUserListWhereASP)
        {
            // This overload turns the ref-reported exception back into a thrown one.
            Exception x = null;
            string whereClause = GetString(rootRelativePathToUserListWhereASP, ref x);
            if (x != null)
                throw x;
            return whereClause;
        }

        [Obsolete("Derive a class from VSAInterop.MachineList.MachineListOperator or VSAInterop.MachineList.MachineListing instead")]
        public static string GetUserListWhereFromASP(string rootRelativePathToUserListWhereASP, ref Exception caughtException)
        {
            return GetString(rootRelativePathToUserListWhereASP, ref caughtException);
        }

        /// <param name="exceptionList">comma delimited list of agentguids</param>
        /// <param name="rootRelativePathToUserListWhereASP">rooted file path.  Must be installed under tmpscu</param>
        [Obsolete("Use VSAInterop.MachineList.FilterTableGenerator.SetupMachChecksTable instead")]
        public static void SetupMachChecksTable(bool selectAll, string exceptionList, string rootRelativePathToUserListWhereASP)
        {
            // Accepts only digits, whitespace and commas. An empty string matches and simply
            // excludes or includes nothing.
            Regex agentidTest = new Regex("^[\\s\\d,]*$");
            if (!agentidTest.IsMatch(exceptionList))
                throw new ArgumentException("Invalid list of guids");

            // The where clause is fetched before any delete, so a fetch failure throws while the
            // old rows are still in place.
            string w = GetUserListWhereFromASP(rootRelativePathToUserListWhereASP);
            string[] agents = exceptionList.Split(',');

            AdminInfo admin = AdminInfo.GetLoggedInAdminInfo();

            // clear out old
            string sql
                = "DELETE FROM machChecks WHERE sessionAdminId = @sessionAdminId";
            // Existing rows for this admin are cleared first, so each call replaces the previous
            // selection.
            SqlCommand cmd = new SqlCommand(sql);
            cmd.Parameters.Add(new SqlParameter("sessionAdminId", admin.ID));
            GenericClient.ExecuteNonQuery(cmd);

            // check = 1 for all, and unchecked are removed
            if (selectAll)
            {
                // select all
                sql
                    = "INSERT machChecks (sessionAdminId, agentGuid)\r\n"
                    + "\t\t\t\t\t\t(SELECT @sessionAdminId,\r\n"
                    + "\t\t\t\t\t\t\t\tagentGuid\r\n"
                    + "\t\t\t\t\t\t FROM\r\n"
                    + "\t\t\t\t\t\t\t\tmachNameTab WHERE " + w + ");";

                // In select-all mode every agent matching the where clause is inserted, and the
                // list then acts as exclusions removed one by one below.
                cmd = new SqlCommand(sql);
                cmd.Parameters.Add(new SqlParameter("sessionAdminId", admin.ID));
                GenericClient.ExecuteNonQuery(cmd);

                for (int ix = 0; ix < agents.Length; ++ix)
                {
                    // Trimmed entries that are empty, as from "12,,34" or a trailing comma, are
                    // skipped.
                    string agentguid = agents[ix].Trim();
                    if (agentguid.Length > 0)
                    {
                        sql
                            = "	DELETE FROM machChecks\r\n"
                            + "\t\t\t\t\t\t\t\t\tWHERE\r\n"
                            + "\t\t\t\t\t\t\t\t\t\tsessionAdminId = @sessionAdminId\r\n"
                            + "\t\t\t\t\t\t\t\t\t\t\tAND\r\n"
                            + "\t\t\t\t\t\t\t\t\t\tagentGuid = @agentGuid";

                        cmd = new SqlCommand(sql);
                        cmd.Parameters.Add(new SqlParameter("sessionAdminId", admin.ID));
                        cmd.Parameters.Add(new SqlParameter("agentGuid", agentguid));
                        GenericClient.ExecuteNonQuery(cmd);
                    }
                }
            }
            else
            {
                // Otherwise the list acts as inclusions. Each guid is inserted only if machNameTab
                // has it and it also matches the where clause.
                for (int ix = 0; ix < agents.Length; ++ix)
                {
                    string agentguid = agents[ix].Trim();
                    if (agentguid.Length > 0)
                    {
                        /*
						 * If no results are returned here (e.g. if we're updating
						 * before the agentGuid table updated, or if the guid is invalid),
						 * we don't want results stored in machChecks.  So we include this
						 * clause (making it very painful to insert that agentGuid into
						 * the machChecks table).
						 */
                        sql
                            = "	INSERT machChecks (sessionAdminId, agentGuid) \r\n"
                            + "\t\t\t\t\t\t\t\t\t(SELECT\r\n"
                            + "\t\t\t\t\t\t\t\t\t\t@sessionAdminId,\r\n"
                            + "\t\t\t\t\t\t\t\t\t\tagentGuid\r\n"
                            + "\t\t\t\t\t\t\t\t\tFROM machNameTab\r\n"
                            + "\t\t\t\t\t\t\t\t\tWHERE\r\n"
                            + "\t\t\t\t\t\t\t\t\t\tagentGuid = @agentGuid\r\n"
                            + "\t\t\t\t\t\t\t\t\t\t\tAND\r\n"
                            + "\t\t\t\t\t\t\t\t\t\tagentGuid IN (SELECT agentGuid FROM machNameTab WHERE " + w + "))";

                        cmd = new SqlCommand(sql);
                        cmd.Parameters.Add(new SqlParameter("sessionAdminId", admin.ID));
                        cmd.Parameters.Add(new SqlParameter("agentGuid", agentguid));
                        GenericClient.ExecuteNonQuery(cmd);
                    }
                }
            }
        }

        [Obsolete("Use VSAInterop.Admin.VSASession.SessionId instead")]
        public string SessionId
        {
            get
            {
                if (sessionId != null)
                    return sessionId;
                // Used when no explicit session id has been assigned.
                return System.Web.HttpContext.Current.Request.Cookies["sessionId"].Value;
            }
            set
            {
                sessionId = value; // for windows service operation
            }
        }

        [Obsolete("ASP is Obsolete")]
        public byte[] FetchData(string rootRelativePath, ref Exception caughtException)
        {
            // The callback returns true only when the reported SSL errors are exactly
            // RemoteCertificateNameMismatch, which is the expected result for a localhost URL.
            RemoteCertificateValidationCallback cert = new RemoteCertificateValidationCallback(
                    delegate(
                        object sender,
                        X509Certificate certificate,
                        X509Chain chain,
                        SslPolicyErrors sslPolicyErrors
                    )
                    {
                        /*
                        * Ignore the fact that the name mismatches;
                        * this will always happen for https://localhost/xyz connections.
                        * Also recall that this code will never execute unless the client code is using SSL
                        */
                        return sslPolicyErrors == SslPolicyErrors.RemoteCertificateNameMismatch;
                    }
                );

            // Every exception, including those from building the URL or request, is stored in
            // caughtException and null is returned.
            try
            {
                string url = ServerRoot + rootRelativePath;

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.ServerCertificateValidationCallback = cert;
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // The session id travels as the form field cookieSession. ContentLength must be
                // set from the encoded byte count before the request stream is opened.
                string data = "cookieSession=" + SessionId;
                byte[] body = Encoding.ASCII.GetBytes(data);
                request.ContentLength = body.Length;
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(body, 0, body.Length);
                }
                using (WebResponse response = request.GetResponse())
                using (Stream responseStream = response.GetResponseStream())
                using (MemoryStream buffer = new MemoryStream())
                {
                    // The whole response is buffered in memory before it is returned.
                    responseStream.CopyTo(buffer);
                    return buffer.ToArray();
                }
            }
            catch (Exception x)
            {
                caughtException = x;
                return null;
            }
        }

        [Obsolete("ASP is Obsolete")]
        public string FetchString(string rootRelativePath, ref Exception caughtException)
        {
            // The test is on caughtException, which FetchData never clears, so callers must pass
            // it in as null or a successful fetch still returns null here.
            byte[] data = FetchData(rootRelativePath, ref caughtException); 
            if (caughtException != null)
                return null;
            // The bytes are decoded as ASCII, so non-ASCII bytes become '?'.
            return Encoding.ASCII.GetString(data);
        }
    }
}
