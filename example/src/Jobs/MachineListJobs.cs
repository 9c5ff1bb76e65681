/*
 * Registers the machine-list jobs. They fill the logged-in admin's machChecks selection and read
 * it back, and run delete, insert, update or insert-or-update operators against the credential
 * table for the selected machines. Other jobs report group filters and check whether the admin may
 * reach an agent. Each credential operator is a small subclass that names the credential table
 * and, except for delete, sets userName from the request. Operate runs an operator and returns the
 * whole credential table, and Rows turns any query's rows into reply text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Browser;
using Pridavex.SB.VSAInterop.DB;
using Pridavex.SB.VSAInterop.MachineList;
using Pridavex.SB.VSAInterop.Security;

namespace Example
{
    /// <summary>
    /// Machine-list jobs: the selection into machChecks, the bulk operators on the credential rows of the
    /// selected machines (selectAll, exceptions and userName from the request), the group filters and
    /// whether the administrator may reach an agent (which keeps its answer in the ASP.NET session).
    /// </summary>
    public partial class JobsHandler : IRequiresSessionState
    {
        /// <summary>
        /// The four operator subclasses differ only in the base they extend; all target the
        /// credential table, and selectAll and exceptions pass straight to the base constructor.
        /// </summary>
        private class DeleteCredentials : DeleteMachinesOperator
        {
            public DeleteCredentials(bool shouldSelectAll, string exceptionList) : base(shouldSelectAll, exceptionList) { }
            protected override string TableToDeleteFrom { get { return "credential"; } }
        }

        private class InsertCredentials : InsertMachinesOperator
        {
            public InsertCredentials(bool shouldSelectAll, string exceptionList) : base(shouldSelectAll, exceptionList) { }
            protected override string TableToChange { get { return "credential"; } }
            /// <summary>
            /// The property takes no request, so the column values are read from the current HTTP
            /// context.
            /// </summary>
            protected override Dictionary<string, object> ColumnsToSet { get { return UserName(); } }
        }

        private class UpdateCredentials : UpdateMachinesOperator
        {
            public UpdateCredentials(bool shouldSelectAll, string exceptionList) : base(shouldSelectAll, exceptionList) { }
            protected override string TableToChange { get { return "credential"; } }
            protected override Dictionary<string, object> ColumnsToSet { get { return UserName(); } }
        }

        private class InsertOrUpdateCredentials : InsertOrUpdateMachinesOperator
        {
            public InsertOrUpdateCredentials(bool shouldSelectAll, string exceptionList) : base(shouldSelectAll, exceptionList) { }
            protected override string TableToChange { get { return "credential"; } }
            protected override Dictionary<string, object> ColumnsToSet { get { return UserName(); } }
        }

        private static Dictionary<string, object> UserName()
        {
            // A missing userName is stored as an empty string, not as null.
            return new Dictionary<string, object> { { "userName", HttpContext.Current.Request["userName"] ?? "" } };
        }

        private static bool SelectAll(HttpContext context)
        {
            // An absent selectAll means false, and any text other than true or false, in any case,
            // throws FormatException.
            return Boolean.Parse(context.Request["selectAll"] ?? "false");
        }

        private static string Rows(SqlCommand cmd)
        {
            List<string> rows = new List<string>();
            foreach (DataRow row in GenericClient.ExecuteDataTable(cmd).Rows)
            {
                // Each row's columns are joined with colons and the rows with commas, so two rows
                // give g1:alice,g2:bob; a database null prints as empty.
                rows.Add(String.Join(":", Array.ConvertAll(row.ItemArray, Convert.ToString)));
            }
            return String.Join(",", rows);
        }

        private static string MachChecks()
        {
            // Reads only the logged-in admin's rows, ordered by agentGuid so that replies keep a
            // stable order.
            SqlCommand cmd = new SqlCommand("SELECT agentGuid FROM machChecks WHERE sessionAdminId = @adminId ORDER BY agentGuid");
            cmd.Parameters.Add(new SqlParameter("adminId", AdminInfo.GetLoggedInAdminInfo().ID));
            return "machChecks=" + Rows(cmd);
        }

        private static string Operate(MachineListOperator machineListOperator)
        {
            machineListOperator.Operate();
            // The reply lists every credential row, not just the selected machines, so the
            // operator's effect shows against untouched rows.
            return "credential=" + Rows(new SqlCommand("SELECT agentGuid, userName FROM credential ORDER BY agentGuid"));
        }

        static partial void AddMachineListJobs(Dictionary<string, Func<HttpContext, string>> jobs)
        {
            jobs["machChecks"] = context =>
            {
                // Without selectAll the parameterless setup is used, and exceptions is ignored.
                if (context.Request["selectAll"] == null)
                    FilteredTableGenerator.SetupMachChecksTable();
                else
                    FilteredTableGenerator.SetupMachChecksTable(SelectAll(context), context.Request["exceptions"] ?? "");
                return MachChecks();
            };
            jobs["machChecksAsp"] = context =>
            {
                // Works like machChecks, but through the classic ASP page named by asp.
                ASPInterop.SetupMachChecksTable(SelectAll(context), context.Request["exceptions"] ?? "", context.Request["asp"]);
                return MachChecks();
            };
            jobs["deleteCredentials"] = context => Operate(new DeleteCredentials(SelectAll(context), context.Request["exceptions"] ?? ""));
            jobs["insertCredentials"] = context => Operate(new InsertCredentials(SelectAll(context), context.Request["exceptions"] ?? ""));
            jobs["updateCredentials"] = context => Operate(new UpdateCredentials(SelectAll(context), context.Request["exceptions"] ?? ""));
            jobs["insertOrUpdateCredentials"] = context => Operate(new InsertOrUpdateCredentials(SelectAll(context), context.Request["exceptions"] ?? ""));
            // The older list reads the sessionId cookie's Value, so this job needs that cookie.
            jobs["groups"] = context => "selected=" + GroupFilter.GetSelectedGroupIdFilter()
                + " valid=" + String.Join(",", GroupFilter.GetValidGroupIdFilterListForAdmin().Cast<string>())
                + " older=" + String.Join(",", Pridavex.SB.ServerInclude.DatabaseUtilities.GetValidGroupIdFilterListForAdmin(context.Request.Cookies["sessionId"].Value).Cast<string>());
            jobs["agentAccess"] = context => "access=" + AgentGuidAccess.UserCanAccess(context.Request["agentGuid"]);
            jobs["agentAccessOrEnd"] = context =>
            {
                // allowEmpty holds only for the exact lowercase text true.
                AgentGuidAccess.EndCurrentResponseIfUserCannotAccess(context.Request["agentGuid"], context.Request["allowEmpty"] == "true");
                return "allowed";
            };
        }
    }
}
