// Stand-in for the remote-management server's SQL Server database: plain versions of the server's
// own procedures and table functions that the project's SQL calls, computed from the tables.
using System.Text.RegularExpressions;

namespace VsaDatabase
{
	public static class Procedures
	{
		/// <summary>fn_ScopedOrgMachines(@sessionId): the agents in the groups the session's administrator may see.</summary>
		public const string ScopedOrgMachines =
			"SELECT m.agentGuid AS ID FROM machNameTab m WHERE EXISTS (SELECT 1 FROM appSession s"
			+ " JOIN adminIdTab ai ON ai.adminId = s.adminId JOIN groupIdMap g ON g.adminName = ai.adminName"
			+ " WHERE s.appSessionId = {0} AND (g.groupId = '*' OR g.groupId = m.groupName OR m.groupName LIKE g.groupId || '.%'))";

		/// <summary>fn_GetFuncAccess(@sessionId, @tabId, @functionId): 0 when there is no such session or a funcAccess
		/// row denies the tab or the function to the session's administrator group, else 1.</summary>
		public const string GetFuncAccess =
			"SELECT CASE WHEN NOT EXISTS (SELECT 1 FROM appSession WHERE appSessionId = {0})"
			+ " OR EXISTS (SELECT 1 FROM appSession s JOIN funcAccess f ON f.adminGroupId = s.adminGroupId"
			+ " WHERE s.appSessionId = {0} AND f.id IN ({1}, {2})) THEN 0 ELSE 1 END AS accessFlag";

		const string FilteredMachines = @"
			INSERT INTO {0} (agentGuid) SELECT m.agentGuid FROM machNameTab m
			WHERE (ISNULL(@machineFilter, '') = '' OR m.displayName LIKE '%' + REPLACE(@machineFilter, '*', '%') + '%')
			AND (ISNULL(@groupFilter, '') = '' OR m.groupName = @groupFilter OR m.groupName LIKE @groupFilter + '.%')
			AND EXISTS (SELECT 'X' FROM adminIdTab ai INNER JOIN groupIdMap g ON g.adminName = ai.adminName
				WHERE ai.adminId = @adminId AND (g.groupId = '*' OR g.groupId = m.groupName OR m.groupName LIKE g.groupId + '.%'))";

		const string ScriptSchedules = "(SELECT id FROM orgCalendarSchedule WHERE agentGuid = @agentGuid AND scriptId = @scriptId)";

		const string EndPointSchedules = "(SELECT o.id FROM orgCalendarSchedule o INNER JOIN Hermes.Event e ON e.orgCalendarScheduleId = o.id"
			+ " WHERE o.agentGuid = @agentGuid AND e.EventEndPoint = @endPoint)";

		const string DeleteSchedules = @"
			DELETE FROM Hermes.EventInstanceHistory WHERE orgCalendarScheduleId IN {0};
			DELETE FROM Hermes.EventInstance WHERE orgCalendarScheduleId IN {0};
			DELETE FROM orgCalendarSchedule WHERE id IN {0};
			DELETE FROM Hermes.Event WHERE orgCalendarScheduleId NOT IN (SELECT id FROM orgCalendarSchedule);";

		/// <summary>EXEC of a server procedure; returns its return status.</summary>
		public static int Call(Engine e, string name, List<object> args)
		{
			switch (name.ToLowerInvariant())
			{
				case "sp_setupfilteredmachinelistnamed":
				{
					// @adminID, @machineFilter, @groupFilter, @activeViewId, @tableName, '', @adminScope
					string table = Sql.NormalizeName(Convert.ToString(args[4]));
					if (!Regex.IsMatch(table, "^[A-Za-z0-9_]+$")) return 0;
					e.RunInner("CREATE TABLE " + table + " (agentGuid numeric(26,0))", new Dictionary<string, object>());
					e.RunInner(FilteredMachines.Replace("{0}", table), new Dictionary<string, object>
					{
						{ "@adminId", args[0] }, { "@machineFilter", args[1] }, { "@groupFilter", args[2] }
					});
					return 1;
				}
				case "deleteagenttaskschedulingdata":
					e.RunInner(DeleteSchedules.Replace("{0}", EndPointSchedules), new Dictionary<string, object>
					{
						{ "@agentGuid", args[0] }, { "@endPoint", args[1] }
					});
					return 0;
				case "deletescriptschedulingdata":
					e.RunInner(DeleteSchedules.Replace("{0}", ScriptSchedules), new Dictionary<string, object>
					{
						{ "@agentGuid", args[0] }, { "@scriptId", args[1] }
					});
					return 0;
				default:
					throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");
			}
		}
	}
}
