// Stand-in for the hosting server's classic ASP "userListWhere" page (under tmpscu), which ASPInterop posts
// the session to (cookieSession=<sessionId>) and which answers a WHERE fragment on machNameTab: all machines
// for an open session, none otherwise. A handler rather than a page, since the classic ASP page stands outside
// the application's .aspx session check.
using System;
using System.Data.SqlClient;
using System.Web;
using Pridavex.SB.VSAInterop.DB;

namespace Example
{
    public class UserListWhereHandler : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            SqlCommand cmd = new SqlCommand(
                "SELECT COUNT(*) FROM appSession WHERE CAST(appSessionId AS nvarchar(20)) = @sessionId AND sessionexpiration > CURRENT_TIMESTAMP");
            cmd.Parameters.Add(new SqlParameter("sessionId", context.Request.Form["cookieSession"] ?? ""));
            bool open = Convert.ToInt32(GenericClient.ExecuteScalar(cmd)) > 0;

            context.Response.ContentType = "text/plain";
            context.Response.Write(open ? "1=1" : "1=0");
        }

        public bool IsReusable
        {
            get { return true; }
        }
    }
}
