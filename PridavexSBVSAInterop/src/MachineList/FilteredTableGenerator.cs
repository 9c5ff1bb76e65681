/*
 * Builds temporary tempdb tables that list the agent GUIDs selected by the logged-in admin's
 * machine filters, and copies such a list into the machChecks table for an admin.
 * SetupMachChecksTable creates a uniquely named table through GenerateFilteredTable and can trim
 * it with FilterBasedOnSelection. It then replaces the admin's machChecks rows with the table's
 * agentGuid values and drops the table in a finally block. MachineListing also calls
 * GenerateFilteredTable and DropTable, keeping its own generated table name for the duration of a
 * query.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop.DB;
using System.Text.RegularExpressions;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Agent;

namespace Pridavex.SB.VSAInterop.MachineList
{
	public class FilteredTableGenerator
	{
		/// <summary>
		/// Matches strings made only of digits, whitespace and commas, including the empty string;
		/// FilterBasedOnSelection rejects any other list before formatting it into SQL text.
		/// </summary>
		private static readonly Regex s_guidList = new Regex("^[0-9\\s,]*$");

		[Obsolete("Temporary function until machChecks can be phased out with the selection list approach", false)]
		public static void SetupMachChecksTable()
		{
			AdminInfo admin = AdminInfo.GetLoggedInAdminInfo();
			SetupMachChecksTable(admin.ID);
		}

		[Obsolete("Temporary function until machChecks can be phased out with the selection list approach", false)]
		public static void SetupMachChecksTable(int adminId)
		{
			// Passing both selection arguments as null skips selection filtering, so every machine
			// in the filtered table is copied.
			SetupMachChecksTable(adminId, null, null);
		}

		[Obsolete("Temporary function until machChecks can be phased out with the selection list approach", false)]
		public static void SetupMachChecksTable(bool? shouldSelectAll, string exceptionList)
		{
			AdminInfo admin = AdminInfo.GetLoggedInAdminInfo();
			SetupMachChecksTable(admin.ID, shouldSelectAll, exceptionList);
		}

		/// <summary>
		/// Temporary function until machChecks can be phased out with the selection list approach
		/// </summary>
		/// <param name="adminId">the id of the admin</param>
		/// <param name="shouldSelectAll">boolean that determines which parameters to filter machineList table with</param>
		/// <param name="exceptionList">list of guids that will not be included in filtering</param>
		[Obsolete("Temporary function until machChecks can be phased out with the selection list approach", false)]
		public static void SetupMachChecksTable(int adminId, bool? shouldSelectAll, string exceptionList)
		{
			// The two selection arguments must be given together. For example, (true, null)
			// throws, (null, null) copies the whole filtered list, and (false, "12,34") keeps only
			// agents 12 and 34.
			if ( ((shouldSelectAll == null) && (exceptionList != null))
				||  ((shouldSelectAll != null) && (exceptionList == null)) )
				throw new ArgumentException("Either both shouldSelectAll and exceptionList should be null, or neither should be null");

			// The "N" format gives 32 hex digits without hyphens, so each call gets its own valid
			// table name and concurrent calls do not share a table.
			string filteredTableName = String.Format("tempdb.dbo.machCheck_{0}", Guid.NewGuid().ToString("N"));
			try
			{
				// Filters come from the default pager options. The stored procedure is given the
				// logged-in admin's id, not adminId; adminId is used only for the machChecks rows.
				GenerateFilteredTable(PagerOptions.DefaultPagerOptions, filteredTableName);

				if (shouldSelectAll != null)
					FilterBasedOnSelection(filteredTableName, (bool)shouldSelectAll, exceptionList);

				// The delete and the insert run as one batch in a single command, so the admin's
				// earlier rows are replaced by the current filtered set.
				string insertSql = String.Format(@"	DELETE FROM machChecks WHERE sessionAdminId = @adminId;
										INSERT INTO machChecks (sessionAdminId, agentGuid)
										SELECT @adminId, agentGuid FROM {0};", filteredTableName);
				SqlCommand insertCommand = new SqlCommand(insertSql);
				insertCommand.Parameters.AddWithValue("adminId", adminId);
				GenericClient.ExecuteNonQuery(insertCommand);
			}
			finally
			{
				// Runs even when generation or filtering throws. DropTable checks for existence
				// first, so it also works when the table was never created.
				DropTable(filteredTableName);
			}
		}

		/// <summary>
		/// Drops the table only if object_id finds it, so dropping a name that was never created
		/// does nothing. Table names cannot be SQL parameters, so the name is formatted into the
		/// text; both callers here pass names built from a new GUID.
		/// </summary>
		public static void DropTable(string tableName)
		{
			string dropTableSql = String.Format(@"	IF EXISTS (	SELECT 'X'
																FROM tempdb.dbo.sysobjects
																WHERE
																	id = object_id('{0}'))
																BEGIN
																	DROP TABLE {0}
																END", tableName);
			SqlCommand dropTableCommand = new SqlCommand(dropTableSql);
			GenericClient.ExecuteNonQuery(dropTableCommand);
		}

		/// <summary>
		/// Deletes rows from an existing filtered table. With shouldSelectAll, the listed agents
		/// are deleted, which keeps everything except the exceptions. Without it, every unlisted
		/// agent is deleted, which keeps only the exceptions.
		/// </summary>
		public static void FilterBasedOnSelection(string tableName, bool shouldSelectAll, string exceptionList)
		{
			if (tableName == null)
				throw new ArgumentNullException("tableName");

			if (exceptionList == null)
				throw new ArgumentNullException("exceptionList");

			//Make sure the list is only comprised of guids
			if (!s_guidList.IsMatch(exceptionList)) 
				throw new ArgumentException(String.Format("Invalid characters in list of guids: {0}", exceptionList));

			//Make sure the ids are joined by single commas, with none at either end
			exceptionList = Regex.Replace(exceptionList, "[\\s,]+", ",").Trim(new char[] { ',' });

			// After normalizing, " 12 ,, 34, " becomes "12,34", and a list made only of separators
			// becomes empty. An empty list with select-all keeps every row; without select-all it
			// throws rather than deleting every row.
			if (String.IsNullOrEmpty(exceptionList))
			{
				if (shouldSelectAll)
					return;
				else
					throw new ArgumentException("Empty exception list without select all");
			}

			string whereClause;
			// IN removes the listed agents and NOT IN removes all the others, as described for
			// this method.
			if (shouldSelectAll)
				whereClause = " IN ";
			else
				whereClause = " NOT IN ";

			//I believe the exception list is safe because of the s_guidList match right above this
			string deleteFromTableSql = String.Format(@"	DELETE FROM {0}
															WHERE agentGuid {1} ({2})", tableName, whereClause, exceptionList);

			SqlCommand deleteFromTableCommand = new SqlCommand(deleteFromTableSql);
			GenericClient.ExecuteNonQuery(deleteFromTableCommand);
		}

		/// <summary>
		/// Drops any existing table with this name, then has sp_SetupFilteredMachineListNamed
		/// create it from the pager's machine, group, view and scope filters for the logged-in
		/// admin. The procedure's return status is selected back as a scalar, and a false status
		/// raises InvalidOperationException.
		/// </summary>
		public static void GenerateFilteredTable(PagerOptions pagerOptions, string tableName)
		{
			DropTable(tableName);

			string filteredTableSql = @"	DECLARE @status bit;
									EXEC @status = sp_SetupFilteredMachineListNamed
										@adminID,
										@machineFilter,
										@groupFilter,
										@activeViewId,
										@tableName,
										'',
										@adminScope;
									SELECT @status";
			SqlCommand filteredTableCommand = new SqlCommand(filteredTableSql);
			filteredTableCommand.Parameters.AddRange(new SqlParameter[] {
				new SqlParameter("adminID", AdminInfo.GetLoggedInAdminInfo().ID),
				new SqlParameter("machineFilter", pagerOptions.MachineFilter),
				new SqlParameter("groupFilter", pagerOptions.GroupFilter),
				new SqlParameter("activeViewId", pagerOptions.ActiveViewId),
				new SqlParameter("adminScope", pagerOptions.AdminScope),
				new SqlParameter("tableName", tableName)
			});

			bool success = Convert.ToBoolean(GenericClient.ExecuteScalar(filteredTableCommand));
			if (!success)
				throw new InvalidOperationException("Failed to Create Filtered Table");
		}
	}
}
