// Stand-in for the hosting server's classic ASP "userListWhere" page (under tmpscu), which ASPInterop posts
// the session to (cookieSession=<sessionId>) and which answers a WHERE fragment on machNameTab: all machines
// for an open session, none otherwise.
using System;
using System.Data.SqlClient;
using System.Web.UI;
using Pridavex.SB.VSAInterop.DB;

namespace Example
{
    public class UserListWherePage : Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            SqlCommand cmd = new SqlCommand(
                "SELECT COUNT(*) FROM appSession WHERE CAST(appSessionId AS nvarchar(20)) = @sessionId AND sessionexpiration > CURRENT_TIMESTAMP");
            cmd.Parameters.Add(new SqlParameter("sessionId", Request.Form["cookieSession"] ?? ""));
            bool open = Convert.ToInt32(GenericClient.ExecuteScalar(cmd)) > 0;

            Response.ContentType = "text/plain";
            Response.Write(open ? "1=1" : "1=0");
            Response.End();
        }
    }
}
