/*
 * Produces machine-list pages as JSON. It composes SQL from SqlFragment objects, restricts it to a
 * tempdb table of the admin's filtered machines, and passes each result row through Mixin objects.
 * Subclasses override the virtual fragment, mixin, pager-option and rows-per-machine members to
 * add columns, joins and filters. GetMachineListJson returns one page of rows, and GetPagerJson
 * returns the first machine of every page for page headers. Both create the filtered table lazily
 * through GetFilteredMachineTable while building their query and drop it in a finally block once
 * the JSON is built.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.DB;
using Newtonsoft.Json.Linq;

namespace Pridavex.SB.VSAInterop.MachineList
{
	public class MachineListing
	{
		/// <summary>
		/// The base fragment selects label columns from vAgentLabel joined to users and orders by
		/// display name. NULL label values are replaced with the fixed defaults shown, so mixins
		/// read a value for these columns.
		/// </summary>
		protected class StandardSqlFragment : SqlFragment
		{
			/// <summary>
			/// Starts as "u", but BuildQueryPartsFromFragments overwrites it with the first valid
			/// fragment's alias, so all fragments in a query share one alias.
			/// </summary>
			private string m_baseTableAlias = "u";
			public override string SelectClause
			{
				get
				{
					return @"	aLbl.agentGuidStr,
								aLbl.displayName,
								aLbl.timezoneOffset,
								ISNULL(aLbl.showToolTip, 0) AS showToolTip,
								ISNULL(aLbl.toolTipNotes, '') AS toolTipNotes,
								ISNULL(aLbl.online, 199) AS online, 
								aLbl.transitionTime,
								ISNULL(aLbl.currentLogin, '') AS currentLogin";
				}
			}

			public override string BaseTableName 
			{ 
				get
				{
					return "users";
				}
			}

			public override string BaseTableAlias
			{
				get
				{
					return m_baseTableAlias;
				}
				set
				{
					m_baseTableAlias = value;
				}
			}

			/// <summary>
			/// Joins on the alias argument. Both pager paths require " aLbl" to appear in the FROM
			/// text, so fragments used for paging must keep this join.
			/// </summary>
			public override string JoinClause(string baseTableAlias)
			{
				return String.Format(@"		INNER JOIN
										vAgentLabel aLbl
											ON {0}.agentGuid = aLbl.agentGuid", baseTableAlias);
			}

			public override string[] OrderBy
			{
				get
				{
					return new string[] { "displayName" };
				}
			}
		}

		/// <summary>
		/// Adds OS columns from userIpInfo. It defines no base table, so it needs another fragment
		/// that does. The inner join drops machines that have no userIpInfo row.
		/// </summary>
		protected class OSSqlFragment : SqlFragment
		{
			public override string SelectClause
			{
				get
				{
					return "ip.osInfo, ip.osType";
				}
			}

			public override string JoinClause(string baseTableAlias)
			{
				return String.Format(@"		INNER JOIN
										userIpInfo ip 
											ON {0}.agentGuid = ip.agentGuid 
										", baseTableAlias);
			}
		}

		/// <summary>
		/// Sets name, agentGuid and icon from the row. The icon builder shares requestCache across
		/// every row of one result, and returning true keeps the row.
		/// </summary>
		protected class StandardMixin : Mixin
		{
			public bool ModifyData (JObject data, DataRow row, Dictionary<string, object> requestCache)
			{
				data["name"] = new JValue(Convert.ToString(row["displayName"]));
				data["agentGuid"] = new JValue(Convert.ToString(row["agentGuidStr"]));
				data["icon"] = new JValue(AgentStatusIcon.BuildIcon(row, requestCache));
				return true;
			}
		}

		protected DataTable m_dt;
		private int? m_vsaSessionId;
		/// <summary>
		/// Name of the tempdb table created by GetFilteredMachineTable. It stays null until a query
		/// is first built, and DropFilterTable reads it.
		/// </summary>
		private string m_filteredMachineTable;

		protected virtual SqlFragment[] SqlFragments { get { return new SqlFragment[] { new StandardSqlFragment() }; } }
		/// <summary>
		/// Number of result rows that one machine occupies; the pager options are scaled by it so
		/// that paging counts machines.
		/// </summary>
		protected virtual int RowsPerMachine { get { return 1; } }
		protected virtual bool ShowLastPageWhenPastTheEnd { get { return true; } }
		/// <summary>
		/// Empty by default. A non-empty set makes QueryAndMoveToStart select the page's agents
		/// with these fragments first and then fetch their rows.
		/// </summary>
		protected virtual SqlFragment[] PagerSqlFragments { get { return new SqlFragment[] { }; } }
		protected virtual Mixin[] Mixins { get { return new Mixin[] { new StandardMixin() }; } }

		public string GetMachineListJson ()
		{
			try
			{
				PagerOptions pagerOptions = GetPagerOptions();

				// For example, with RowsPerMachine 3, RowsPerPage 20 and StartRow 40, the query
				// covers RowNumber 121 to 180.
				pagerOptions.RowsPerPage *= RowsPerMachine;
				pagerOptions.StartRow *= RowsPerMachine;

				JObject rootJSON = new JObject();
				
				QueryAndMoveToStart(rootJSON, pagerOptions);

				return rootJSON.ToString();
			}
			finally
			{
				DropFilterTable();
			}
		}

		/// <summary>
		/// Runs the pager query over all filtered machines without row bounds. For each page it
		/// emits the first machine with that page's start and end row index, plus a meta block.
		/// </summary>
		public string GetPagerJson()
		{
			try
			{
				PagerOptions pagerOptions = GetPagerOptions();

				pagerOptions.RowsPerPage *= RowsPerMachine;
				pagerOptions.StartRow *= RowsPerMachine;

				SqlParameter[] sqlParameters;
				string fromJoinAndWhereClauses;
				string orderBy;
				BuildPagerQueryParts(pagerOptions, out sqlParameters, out fromJoinAndWhereClauses, out orderBy);

				// The SELECT below reads aLbl columns, so the FROM text must contain that alias.
				if (fromJoinAndWhereClauses.IndexOf(" aLbl") < 0)
					throw new ArgumentException("Pager does not join to vAgentLabel as aLbl");

				string sql = String.Format(@"SELECT
														aLbl.agentGuidStr, aLbl.displayName
													FROM
														{0}
													ORDER BY
														{1}", fromJoinAndWhereClauses, orderBy);

				JObject rootJSON = new JObject();
				GenericClient.ExecuteSql(sql, sqlParameters, delegate (SqlDataReader reader)
				{
					JArray allMachines = new JArray();
					JObject currentPage = null;
					int count = 0;
					while(reader.Read())
					{
						// A new header starts every RowsPerPage rows. For example, 45 rows with
						// RowsPerPage 20 give headers at 0, 20 and 40, with end indexes 19, 39 and
						// 44 and headerForPage values 0, 1 and 2.
						if(count % pagerOptions.RowsPerPage == 0)
						{
							JObject pageEntry = new JObject();
							pageEntry["limitedName"] = pageEntry["name"] = new JValue(Convert.ToString(reader["displayName"]));
							pageEntry["agentGuid"] = new JValue(Convert.ToString(reader["agentGuidStr"]));
							pageEntry["headerForPage"] = new JValue(count / pagerOptions.RowsPerPage);
							pageEntry["pageStartIndex"] = new JValue(count);
							if(currentPage != null)
							{
								currentPage["pageEndIndex"] = new JValue(count - 1);
							}
							allMachines.Add(pageEntry);
							currentPage = pageEntry;
						}
						++count;
					}

					// Closes the last page's range. With no rows there are no headers, endIndex is
					// -1 and count is 0.
					if (currentPage != null)
					{
						currentPage["pageEndIndex"] = new JValue(count - 1);
					}

					rootJSON["machines"] = allMachines;

					JObject meta = new JObject();
					meta["startIndex"] = new JValue(0);
					meta["endIndex"] = new JValue(count - 1);
					meta["count"] = new JValue(count);
					// Dividing by RowsPerMachine undoes the earlier scaling, giving back the
					// StartRow value that GetPagerOptions returned.
					meta["pageIndexFromSession"] = new JValue(pagerOptions.StartRow / RowsPerMachine);
					meta["outputHeadersOnly"] = new JValue(true);
					meta["sessionId"] = new JValue(VSASessionId);
					meta["machineIdFilter"] = new JValue(pagerOptions.MachineFilter);
					meta["activeViewId"] = new JValue(pagerOptions.ActiveViewId);
					rootJSON["meta"] = meta;
				});

				return rootJSON.ToString();
			}
			finally
			{
				DropFilterTable();
			}
		}

		/// <summary>
		/// Subclasses override this to supply the filters and paging for the request. Callers scale
		/// RowsPerPage and StartRow on the returned object.
		/// </summary>
		protected virtual PagerOptions GetPagerOptions()
		{
			return PagerOptions.DefaultPagerOptions;
		}

		/// <summary>
		/// Fills rootJSON with meta and machines for one page. Without pager fragments, a single
		/// query numbers every row in the full order and keeps those between startRow and endRow.
		/// With pager fragments, a first query picks the page's agents and a second query fetches
		/// all of their rows with the main fragments, so an agent can contribute any number of
		/// rows.
		/// </summary>
		protected void QueryAndMoveToStart(JObject rootJSON, PagerOptions pagerOptions)
		{
			JObject meta = new JObject();

			meta["startIndex"] = new JValue(pagerOptions.StartRow);
			meta["countOnNormalPage"] = new JValue(pagerOptions.RowsPerPage);
			meta["outputHeadersOnly"] = new JValue(false);
			meta["sessionId"] = new JValue(VSASessionId);
			meta["machineIdFilter"] = new JValue(pagerOptions.MachineFilter);
			meta["activeViewId"] = new JValue(pagerOptions.ActiveViewId);

			rootJSON["meta"] = meta;

			if (PagerSqlFragments == null || PagerSqlFragments.Length == 0)
			{
				string selectClause;
				SqlParameter[] sqlParameters;
				string fromJoinAndWhereClauses;
				string orderBy;
				string limitRowsPerAgentWhereClause;
				string limitRowsPerAgentPartitionOrder;
				BuildQueryParts(pagerOptions, out selectClause, out sqlParameters, out fromJoinAndWhereClauses, out orderBy, out limitRowsPerAgentWhereClause, out limitRowsPerAgentPartitionOrder);
				// {3} is the optional per-agent ROW_NUMBER ending in a comma, and {4}{5} append
				// "AND rn <= N". The rn limit is applied alongside the page bounds, after rows are
				// numbered, so a page can return fewer rows than RowsPerPage.
				string sql = String.Format(@"
					WITH OrderedData AS
					(
						SELECT	{0}, {3}
								ROW_NUMBER() OVER (ORDER BY {1}) AS 'RowNumber'
						FROM {2}
					)
					SELECT * 
					FROM OrderedData
					WHERE RowNumber BETWEEN @startRow AND @endRow {4} {5}", selectClause, orderBy, fromJoinAndWhereClauses, limitRowsPerAgentPartitionOrder, String.IsNullOrEmpty(limitRowsPerAgentWhereClause)? "": " AND", limitRowsPerAgentWhereClause);

				SqlCommand command = new SqlCommand(sql);
				// ROW_NUMBER starts at 1 while StartRow starts at 0, so StartRow 0 with
				// RowsPerPage 20 selects rows 1 to 20.
				command.Parameters.AddRange(new SqlParameter[] {
					new SqlParameter("startRow", pagerOptions.StartRow + 1),
					new SqlParameter("endRow", pagerOptions.StartRow + pagerOptions.RowsPerPage)
				});
				if(sqlParameters != null && sqlParameters.Length > 0)
				{
					command.Parameters.AddRange(sqlParameters);
				}

				DataTable iconDataTable = GenericClient.ExecuteDataTable(command);
				// endIndex is the 0-based index of the last row returned; an empty page gives
				// StartRow - 1.
				meta["endIndex"] = new JValue(pagerOptions.StartRow + iconDataTable.Rows.Count - 1);
				meta["count"] = new JValue(iconDataTable.Rows.Count);
				meta["rowPerMachine"] = new JValue(RowsPerMachine);

				ReadDataFromTable(rootJSON, iconDataTable);
			}
			else
			{
				SqlParameter[] pagerSqlParameters;
				string pagerFromJoinAndWhereClauses;
				string pagerOrderBy;

				BuildPagerQueryParts(pagerOptions, out pagerSqlParameters, out pagerFromJoinAndWhereClauses, out pagerOrderBy);

				if (pagerFromJoinAndWhereClauses.IndexOf(" aLbl") < 0)
					throw new ArgumentException("Pager does not join to vAgentLabel as aLbl");

				string sql = String.Format(@"
					WITH OrderedData AS
					(
						SELECT	aLbl.agentGuidStr,
								ROW_NUMBER() OVER (ORDER BY {0}) AS 'RowNumber'
						FROM {1}
					) 
					SELECT * 
					FROM OrderedData
					WHERE RowNumber BETWEEN @startRow AND @endRow", pagerOrderBy, pagerFromJoinAndWhereClauses);

				SqlCommand command = new SqlCommand(sql);
				command.Parameters.AddRange(new SqlParameter[] {
					new SqlParameter("startRow", pagerOptions.StartRow + 1),
					new SqlParameter("endRow", pagerOptions.StartRow + pagerOptions.RowsPerPage)
				});
				if (pagerSqlParameters != null && pagerSqlParameters.Length > 0)
				{
					command.Parameters.AddRange(pagerSqlParameters);
				}

				// Agent ids from the first query; BuildQueryPartsFromFragments joins them as text
				// into an IN list that limits the second query.
				List<string> agentGuidsInPage = new List<string>();

				DataTable agentGuidDataTable = GenericClient.ExecuteDataTable(command);
				foreach(DataRow row in agentGuidDataTable.Rows)
				{
					agentGuidsInPage.Add(Convert.ToString(row["agentGuidStr"]));
				}

				string selectClause;
				SqlParameter[] sqlParameters;
				string fromJoinAndWhereClauses;
				string orderBy;
				string limitRowsPerAgentWhereClause;
				string limitRowsPerAgentPartitionOrder;

				BuildQueryPartsFromFragments(SqlFragments, pagerOptions, agentGuidsInPage, out selectClause, out sqlParameters, out fromJoinAndWhereClauses, out orderBy, out limitRowsPerAgentWhereClause, out limitRowsPerAgentPartitionOrder);

				// This query has no row-number bounds because the agent list limits it. {3}, when
				// present, ends in a comma before the select list.
				sql = String.Format(@"WITH data AS (
											SELECT {3} {0}
											FROM {1}
										)
										SELECT *
										FROM data
										{4} {5}
										ORDER BY {2}", selectClause, fromJoinAndWhereClauses, orderBy, limitRowsPerAgentPartitionOrder, String.IsNullOrEmpty(limitRowsPerAgentWhereClause) ? "" : " WHERE ", limitRowsPerAgentWhereClause);

				command = new SqlCommand(sql);

				if (sqlParameters != null && sqlParameters.Length > 0)
				{
					command.Parameters.AddRange(sqlParameters);
				}

				DataTable iconDataTable = GenericClient.ExecuteDataTable(command);
				meta["endIndex"] = new JValue(pagerOptions.StartRow + iconDataTable.Rows.Count - 1);
				meta["count"] = new JValue(iconDataTable.Rows.Count);
				// Rows per agent vary on this path, so a marker string is reported instead of a
				// number.
				meta["rowPerMachine"] = new JValue("Variable");

				ReadDataFromTable(rootJSON, iconDataTable);
			}
		}

		protected void BuildQueryParts(PagerOptions pagerOptions, out string selectClause, out SqlParameter[] sqlParameters, out string fromJoinAndWhereClauses, out string orderBy, out string limitRowsPerAgentWhereClause, out string limitRowsPerAgentPartitionOrder)
		{
			BuildQueryPartsFromFragments(SqlFragments, pagerOptions, null, out selectClause, out sqlParameters, out fromJoinAndWhereClauses, out orderBy, out limitRowsPerAgentWhereClause, out limitRowsPerAgentPartitionOrder);
		}

		/// <summary>
		/// Uses PagerSqlFragments when any exist, otherwise SqlFragments. The select clause and
		/// per-agent limit are built but discarded, since pager queries select their own columns.
		/// </summary>
		protected void BuildPagerQueryParts(PagerOptions pagerOptions, out SqlParameter[] sqlParameters, out string fromJoinAndWhereClauses, out string orderBy)
		{
			SqlFragment[] fragments;
			if (PagerSqlFragments == null || PagerSqlFragments.Length == 0)
			{
				fragments = SqlFragments;
			}
			else
			{
				fragments = PagerSqlFragments;
			}
			string selectClause;
			string limitRowsPerAgentWhereClause;
			string limitRowsPerAgentPartitionOrder;

			BuildQueryPartsFromFragments(fragments, pagerOptions, null, out selectClause, out sqlParameters, out fromJoinAndWhereClauses, out orderBy, out limitRowsPerAgentWhereClause, out limitRowsPerAgentPartitionOrder);
		}

		/// <summary>
		/// Takes the base table and alias from the first fragment that defines both, then merges
		/// every fragment. Selects are joined with commas, joins with spaces and where clauses with
		/// AND; order-by terms are kept once each, and parameters are kept once per name with the
		/// first one winning. It always adds the filtered-table condition, which creates the temp
		/// table on the first call.
		/// </summary>
		protected void BuildQueryPartsFromFragments(SqlFragment[] sqlFragments, PagerOptions pagerOptions, List<string> agentGuidsInPage, out string selectClause, out SqlParameter[] sqlParameters, out string fromJoinAndWhereClauses, out string orderBy, out string limitRowsPerAgentWhereClause, out string limitRowsPerAgentPartitionOrder)
		{
			#region Get first valid data from mixins
			string baseTableName = null;
			string baseTableAlias = null;
			foreach (SqlFragment mixin in sqlFragments)
			{
				if(!String.IsNullOrEmpty(mixin.BaseTableName) && !String.IsNullOrEmpty(mixin.BaseTableAlias))
				{
					baseTableName = mixin.BaseTableName;
					baseTableAlias = mixin.BaseTableAlias;
					break;
				}
			}

			if(String.IsNullOrEmpty(baseTableName) || String.IsNullOrEmpty(baseTableAlias))
			{
				throw new ArgumentException("Invalid Mixins as no baseTableName or baseTableAlias is defined");
			}
			#endregion Get first valid data from mixins

			#region Fill in actual information
			List<string> selectClauseFragment = new List<string>();
			List<string> join = new List<string>();
			List<string> where = new List<string>();
			List<string> orderByList = new List<string>();
			List<SqlParameter> sqlParameterList = new List<SqlParameter>();

			limitRowsPerAgentWhereClause = "";
			limitRowsPerAgentPartitionOrder = "";

			//A number of mixins may contain an additional SQL parameter. If so, we must extract them as SqlCommand.ParameterCollection.AddRange
			//will raise an exception if it encounters duplicate parameters
			foreach (SqlFragment fragment in sqlFragments)
			{
				// Forces every fragment onto the shared alias so that alias-based text such as the
				// partition clause matches the FROM clause.
				fragment.BaseTableAlias = baseTableAlias;
				string tmpSelectClause = fragment.SelectClause ?? String.Empty;
				SqlParameter[] tmpSqlParameters = fragment.Parameters;

				if (tmpSqlParameters != null && tmpSqlParameters.Length > 0)
				{
					foreach (SqlParameter tmpSqlParameter in tmpSqlParameters)
					{
						// True when a parameter with the same name is already collected; only the
						// first occurrence is kept.
						bool alreadyCollected = false;
						foreach (SqlParameter sqlParameter in sqlParameterList)
						{
							if (tmpSqlParameter.ParameterName == sqlParameter.ParameterName)
							{
								alreadyCollected = true;
								break;
							}
						}
						if (!alreadyCollected)
							sqlParameterList.Add(tmpSqlParameter);
					}
				}

				string tmpJoin = fragment.JoinClause(baseTableAlias) ?? String.Empty;
				string tmpWhere = fragment.WhereClause ?? String.Empty;

				if (tmpSelectClause != String.Empty)
					selectClauseFragment.Add(tmpSelectClause);

				if (tmpJoin != String.Empty)
					join.Add(tmpJoin);

				if (tmpWhere != String.Empty)
					where.Add(tmpWhere);

				// Duplicate order-by terms are detected by exact text, so "displayName" and
				// "aLbl.displayName" would both be kept.
				foreach (string tmpOrderBy in fragment.OrderBy ?? new string[] { })
				{
					if (!orderByList.Contains(tmpOrderBy))
						orderByList.Add(tmpOrderBy);
				}

				// A later fragment with a limit replaces an earlier one. For example, a limit of 3
				// with partition order "x DESC" gives " rn <= 3 " and " ROW_NUMBER() OVER
				// (PARTITION BY u.agentguid  ORDER BY x DESC ) AS rn, ".
				if (fragment.LimitRowsPerAgent != null)
				{
					limitRowsPerAgentWhereClause = String.Format(" rn <= {0} ", (int)fragment.LimitRowsPerAgent);
					string orderString = "";
					if (!String.IsNullOrEmpty(fragment.LimitRowsPerAgentPartitionOrder))
					{
						orderString = String.Format(" ORDER BY {0} ", fragment.LimitRowsPerAgentPartitionOrder);
					}
					limitRowsPerAgentPartitionOrder = String.Format(" ROW_NUMBER() OVER (PARTITION BY {1}.agentguid {0}) AS rn, ", orderString, fragment.BaseTableAlias);
				}
			}

			// Agent ids are joined unquoted into an IN list; an empty page list matches no row.
			if (agentGuidsInPage != null)
			{
				where.Add(agentGuidsInPage.Count == 0 ? " 1 = 0 " : String.Format(" {0}.agentGuid IN ({1}) ", baseTableAlias, String.Join(",", agentGuidsInPage.ToArray())));
			}

			where.Add(String.Format(" {0}.agentGuid IN (SELECT agentGuid FROM {1})", baseTableAlias, GetFilteredMachineTable(pagerOptions)));
			

			selectClause = String.Join(", ", selectClauseFragment.ToArray());
			sqlParameters = sqlParameterList.ToArray();
			// The filtered-table condition is always in the where list, so WHERE is always
			// emitted. Example result: " users AS u INNER JOIN vAgentLabel aLbl ON ... WHERE
			// u.agentGuid IN (SELECT agentGuid FROM tempdb...)".
			fromJoinAndWhereClauses = String.Format(" {0} AS {1} {2} {3} {4}", baseTableName, baseTableAlias, String.Join(" ", join.ToArray()), where.Count == 0 ? String.Empty : " WHERE ", String.Join(" AND ", where.ToArray()));
			orderBy = String.Join(", ", orderByList.ToArray());

			// These checks run after the temp table already exists; the callers' finally blocks
			// drop it.
			if (String.IsNullOrEmpty(selectClause))
			{
				throw new ArgumentException("Invalid Empty Select Clause");
			}
			if (String.IsNullOrEmpty(orderBy))
			{
				throw new ArgumentException("Invalid Empty Order By Clause");
			}
			#endregion Fill in actual information
		}



		/// <summary>
		/// Read from VSASession on first use and cached for this instance.
		/// </summary>
		private int VSASessionId
		{
			get
			{
				if (m_vsaSessionId == null)
					m_vsaSessionId = VSASession.GetSessionId();
				return (int)m_vsaSessionId;
			}
		}

		/// <summary>
		/// Creates the table only on the first call and reuses it afterwards, ignoring later
		/// pagerOptions. This lets both queries in QueryAndMoveToStart share one table.
		/// </summary>
		private string GetFilteredMachineTable(PagerOptions pagerOptions)
		{
			if (m_filteredMachineTable == null)
			{
				m_filteredMachineTable = String.Format("tempdb.dbo.machineList_{0}", Guid.NewGuid().ToString("N"));
				FilteredTableGenerator.GenerateFilteredTable(pagerOptions, m_filteredMachineTable);
			}

			return m_filteredMachineTable;
		}

		/// <summary>
		/// Does nothing when no query was built and so no table was created.
		/// </summary>
		private void DropFilterTable()
		{
			if (m_filteredMachineTable != null)
			{
				FilteredTableGenerator.DropTable(m_filteredMachineTable);
			}
		}

		/// <summary>
		/// Copies every column into a JObject, with Guids as strings and DBNull as null, and then
		/// runs every mixin on it. The row is left out if any mixin returns false, although the
		/// remaining mixins still run. requestCache is shared by all rows of this table.
		/// </summary>
		protected void ReadDataFromTable(JObject rootJSON, DataTable dt)
		{
			Dictionary<string, object> requestCache = new Dictionary<string, object>();

			JArray allMachines = new JArray();
			rootJSON["machines"] = allMachines;

			foreach (DataRow row in dt.Rows)
			{
				JObject machine = new JObject();
				foreach (DataColumn column in dt.Columns)
				{
					object val = (row[column] == DBNull.Value) ? null : row[column];

					if (val is Guid)
					{
						machine[column.ColumnName] = ((Guid)val).ToString();
					}
					else
					{
						machine[column.ColumnName] = new JValue(val);
					}
				}

				bool exclude = false;
				foreach (Mixin mixin in Mixins)
				{
					if (!mixin.ModifyData(machine, row, requestCache))
					{
						exclude = true;
					}
				}

				if (!exclude)
				{
					allMachines.Add(machine);
				}
			}
		}
	}
}
