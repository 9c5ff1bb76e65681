// Stand-in for the hosting server's classic ASP "userListWhere" page (under tmpscu), which ASPInterop posts
// the session to (cookieSession=<sessionId>) and which answers a WHERE fragment on machNameTab: the machines
// of the session administrator's scope (its groupIdMap rows, as the database stand-in's fn_ScopedOrgMachines
// reads them), all machines for a '*' (master) scope, none without an open session. A handler rather than a
// page, since the classic ASP page stands outside the application's .aspx session check.
using System;
using System.Collections.Generic;
using System.Data;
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
                "SELECT g.groupId FROM appSession s JOIN adminIdTab ai ON ai.adminId = s.adminId JOIN groupIdMap g ON g.adminName = ai.adminName"
                + " WHERE CAST(s.appSessionId AS nvarchar(20)) = @sessionId AND s.sessionexpiration > CURRENT_TIMESTAMP");
            cmd.Parameters.Add(new SqlParameter("sessionId", context.Request.Form["cookieSession"] ?? ""));
            List<string> groups = new List<string>();
            foreach (DataRow row in GenericClient.ExecuteDataTable(cmd).Rows)
            {
                string group = Convert.ToString(row[0]).Replace("'", "''");
                groups.Add(group == "*" ? "1=1" : "groupName = '" + group + "' OR groupName LIKE '" + group + ".%'");
            }

            context.Response.ContentType = "text/plain";
            context.Response.Write(groups.Count == 0 ? "1=0" : groups.Contains("1=1") ? "1=1" : "(" + String.Join(" OR ", groups) + ")");
        }

        public bool IsReusable
        {
            get { return true; }
        }
    }
}
