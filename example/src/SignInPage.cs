// Stand-in for the hosting server's sign-in (not rebuilt): for the administrator named in the request it
// opens a session the way the library reads it back (an appSession row with the administrator's group,
// adminIdTab.sessionId and the sessionId cookie).
using System;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI;
using Pridavex.SB.VSAInterop;
using Pridavex.SB.VSAInterop.DB;

namespace Example
{
    public class SignInPage : Page
    {
        protected string Message = "";

        protected void Page_Load(object sender, EventArgs e)
        {
            string adminName = Request["admin"];
            SqlCommand cmd = new SqlCommand(
                "SELECT ai.adminId FROM adminIdTab ai INNER JOIN administrators a ON a.adminName = ai.adminName WHERE a.adminName = @adminName");
            cmd.Parameters.Add(new SqlParameter("adminName", adminName ?? ""));
            object adminId = GenericClient.ExecuteScalar(cmd);
            if (adminId == null)
            {
                Response.StatusCode = 403;
                Message = "Refused: no administrator named " + HttpUtility.HtmlEncode(adminName);
                return;
            }

            int sessionId = new Random().Next(10000000, 99999999);
            cmd = new SqlCommand(
                "INSERT INTO appSession (appSessionId, adminId, adminGroupId, partitionStr, sessionexpiration) " +
                "SELECT @sessionId, @adminId, (SELECT MIN(adminGroupId) FROM adminGroupAcl WHERE adminId = @adminId), '1', @expires; " +
                "UPDATE adminIdTab SET sessionId = @sessionId WHERE adminId = @adminId");
            cmd.Parameters.Add(new SqlParameter("sessionId", sessionId));
            cmd.Parameters.Add(new SqlParameter("adminId", adminId));
            cmd.Parameters.Add(new SqlParameter("expires", DateTime.Now.AddSeconds(VSASession.GetSessionExpirationTimeInSeconds())));
            GenericClient.ExecuteNonQuery(cmd);

            Response.Cookies.Add(new HttpCookie("sessionId", sessionId.ToString()));
            Message = "sessionId=" + sessionId;
        }
    }
}
