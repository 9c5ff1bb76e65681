/*
 * Holds machine-list filter and paging settings and loads them for the current session from the
 * appSession table. The field defaults match the ISNULL defaults in the query, so a missing row
 * and null columns give the same values.
 */
using System;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.DB;
using Pridavex.Utility.Globalization;

namespace Pridavex.SB.VSAInterop.MachineList
{
    public class PagerOptions
    {
        public string MachineFilter = "";
        public string GroupFilter = "";
        public int RowsPerPage = 10;
        public int StartRow;
        public int ActiveViewId;
        public string AdminScope = "0";

        public static PagerOptions DefaultPagerOptions
        {
            get
            {
                // Each read of this property runs the query again and returns a new instance.
                string query = @"SELECT TOP 1
									ISNULL(a.machineIdFil, '') AS machineFilter,
									ISNULL(a.groupIdFil, '') AS groupFilter,
									ISNULL(a.rowPerPage, 10) AS rowsPerPage,
									ISNULL(a.startRow, 0) AS startRow,
									ISNULL(a.activeViewId, 0) AS activeViewId,
									ISNULL(a.adminScopeStr, '0') AS adminScopeStr
								FROM
									appSession a
								WHERE a.appSessionId = @sessionId";

                var dt = GenericClient.ExecuteDataTable(new System.Data.SqlClient.SqlCommand(query)
                {
                    Parameters = { new System.Data.SqlClient.SqlParameter("sessionId", VSASession.GetSessionId()) }
                });

                PagerOptions options = new PagerOptions();

                // Without a session row the defaults are kept, with StartRow and ActiveViewId at
                // 0.
                if (dt.Rows.Count > 0)
                {
                    System.Data.DataRow row = dt.Rows[0];
                    options.MachineFilter = Convert.ToString(row["machineFilter"]);
                    options.GroupFilter = Convert.ToString(row["groupFilter"]);
                    options.RowsPerPage = Convert.ToInt32(row["rowsPerPage"]);
                    options.StartRow = Convert.ToInt32(row["startRow"]);
                    options.ActiveViewId = Convert.ToInt32(row["activeViewId"]);
                    options.AdminScope = Convert.ToString(row["adminScopeStr"]);
                }

                return options;
            }
        }
    }
}
