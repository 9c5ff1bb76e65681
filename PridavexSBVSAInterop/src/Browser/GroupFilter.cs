/*
 * Reads the logged-in admin's saved group filter and lists the group ids that admin may choose.
 * The listing query depends on the VSA version: older versions map groups by admin name, newer
 * ones by session scope and partition. Rows are read through GenericClient callbacks, one of which
 * attaches the connection to a prebuilt command.
 */
using System;
using System.Text;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.DB;
using System.Data.SqlClient;
using System.Collections.Specialized;
using Pridavex.SB.VSAInterop.KServer;

namespace Pridavex.SB.VSAInterop.Browser
{
    public class GroupFilter
    {
        /// <summary>
        /// Returns a group filter for the current session
        /// </summary>
        public static string GetSelectedGroupIdFilter()
        {
            AdminInfo admin = AdminInfo.GetLoggedInAdminInfo();

            string sql = "SELECT groupIdFil FROM adminMachFil WHERE adminId = @adminId";
            // Convert.ToString turns a missing row or a NULL column into an empty string.
            return Convert.ToString(
                GenericClient.ExecuteScalar(new SqlCommand(sql)
                {
                    Parameters =
                    {  
                        new SqlParameter("adminId",admin.ID)
                    }
                }));
        }

        public static StringCollection GetValidGroupIdFilterListForAdmin()
        {
            int version = VSAVersion.GetVSAVersionAsInt();
            // Versions below 5090000 take the admin-name lookup, and all others take the
            // session-scope lookup.
            if (version < 5090000)
                return GetValidGroupsWithoutRoles();
            return GetValidGroupsWithRoles();
        }

        private static StringCollection GetValidGroupsWithoutRoles()
        {
            SqlCommand cmd;

            AdminInfo admin = AdminInfo.GetLoggedInAdminInfo();

            bool userIsMaster = false;
            if (admin.IsMaster)
                userIsMaster = true;
            else
            {
                string s = "SELECT TOP 1 groupId FROM groupIdMap WHERE adminName = @adminName";
                cmd = new SqlCommand(s);
                cmd.Parameters.Add(new SqlParameter("adminName", admin.Name));
                // A non-master admin still counts as master when the first groupIdMap row returned
                // for their name has groupId "*".
                userIsMaster = "*" == Convert.ToString(GenericClient.ExecuteScalar(cmd));
            }


            StringBuilder sql
                = new StringBuilder("SELECT DISTINCT g.groupId FROM groupIdMap g WHERE (g.groupId != '*') AND (g.adminName = ");
            // For a master, comparing g.adminName with itself matches every row with a non-null
            // name, so all groups except "*" are listed.
            if (!userIsMaster)
                sql.Append("@adminName");
            else
                sql.Append("g.adminName");
            sql.Append(") ORDER BY g.groupId; ");

            cmd = new SqlCommand(sql.ToString());
            if (!userIsMaster)
                cmd.Parameters.Add(new SqlParameter("adminName", admin.Name));

            StringCollection groupList = new StringCollection();
            // The first delegate attaches the supplied connection to the prebuilt command, and the
            // second collects column 0 of each row.
            GenericClient.ExecuteSql(delegate(SqlConnection conn)
            {
                cmd.Connection = conn;
                return cmd;
            }, delegate(SqlDataReader reader)
            {
                while (reader.Read())
                {
                    string groupId = (string)reader[0];
                    groupList.Add(groupId);
                }
            });

            return groupList;
        }

        private static StringCollection GetValidGroupsWithRoles()
        {
            AdminInfo admin = AdminInfo.GetLoggedInAdminInfo();

            string s = "SELECT TOP 1 groupId FROM groupIdMap WHERE adminScopeFK = @sessionScope";
            SqlCommand cmd = new SqlCommand(s);
            // A null SessionScope is sent as DBNull.Value, and adminScopeFK = NULL matches no row
            // in SQL, so the session is then not master.
            cmd.Parameters.Add(new SqlParameter("sessionScope", (object)admin.SessionScope ?? DBNull.Value));
            bool sessionIsMaster = "*" == Convert.ToString(GenericClient.ExecuteScalar(cmd));

            if (sessionIsMaster)
            {
                // A master session lists every machGroup name in the admin's partition, aliased to
                // groupId so the reader below works unchanged.
                s = "SELECT g.groupName as groupId FROM machGroup g WHERE g.partitionId = @partitionId ORDER BY g.groupName;";
                cmd = new SqlCommand(s);
                cmd.Parameters.Add(new SqlParameter("partitionId", admin.PartitionId));
            }
            else
            {
                // Any other session lists only the groups mapped to its own scope.
                s = "SELECT g.groupId FROM groupIdMap g WHERE g.adminScopeFK = @sessionScope ORDER BY g.groupId; ";
                cmd = new SqlCommand(s);
                cmd.Parameters.Add(new SqlParameter("sessionScope", (object)admin.SessionScope ?? DBNull.Value));
            }

            StringCollection groupList = new StringCollection();
            GenericClient.ExecuteSql(delegate(SqlConnection conn)
            {
                cmd.Connection = conn;
                return cmd;
            }, delegate(SqlDataReader reader)
            {
                while (reader.Read())
                {
                    string groupId = (string)reader[0];
                    groupList.Add(groupId);
                }
            });

            return groupList;
        }
    }
}
