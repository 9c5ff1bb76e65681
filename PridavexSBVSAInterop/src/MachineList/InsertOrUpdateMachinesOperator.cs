/*
 * Writes a fixed set of column values to a table for every agent in the filtered machine table.
 * Each entry of ColumnsToSet becomes a numbered SQL parameter, used both by an INSERT for agents
 * not yet present in the target table and by an UPDATE that joins the target to the filtered
 * table. ShouldInsert and ShouldUpdate choose which statements run, and when both are on they go
 * out in one batch.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Pridavex.Utility;
using Pridavex.Utility.Globalization;
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop.DB;

namespace Pridavex.SB.VSAInterop.MachineList
{
    public abstract class InsertOrUpdateMachinesOperator : MachineListOperator
    {
        public InsertOrUpdateMachinesOperator(bool shouldSelectAll, string exceptionList) : base(shouldSelectAll, exceptionList) { }

        protected abstract string TableToChange { get; }
        protected virtual string AgentGuidColumn { get { return "agentGuid"; } }
        protected virtual string AdditionalWhereClauseOnSelect { get { return null; } }
        protected virtual string DuplicateAvoidanceClause { get { return null; } }
        /// <summary>
        /// Keys are column names placed directly in the SQL; values are sent as parameters.
        /// </summary>
        protected abstract Dictionary<string, Object> ColumnsToSet { get; }
        protected virtual SqlParameter[] AdditionalSqlParameters { get { return new SqlParameter[] { }; } }
        protected virtual bool ShouldInsert { get { return true; } }
        protected virtual bool ShouldUpdate { get { return true; } }

        /// <summary>
        /// Performs the operation, update or insert
        /// </summary>
        protected override bool PerformOperation(string filteredMachineTable)
        {
            // This condition filters the target table, not the filtered machine table: it goes
            // into the INSERT's NOT IN subquery and after the UPDATE's join.
            string whereClauseOnSelect = AdditionalWhereClauseOnSelect;
            if (string.IsNullOrEmpty(whereClauseOnSelect))
            {
                whereClauseOnSelect = string.Empty;
            }
            else
            {
                whereClauseOnSelect = " WHERE " + whereClauseOnSelect;
            }

            string duplicateAvoidanceClause = DuplicateAvoidanceClause;
            if (string.IsNullOrEmpty(duplicateAvoidanceClause))
            {
                duplicateAvoidanceClause = string.Empty;
            }
            else
            {
                // The duplicate clause follows the select condition in the NOT IN subquery, so it
                // needs WHERE when no condition precedes it and AND otherwise.
                duplicateAvoidanceClause = (whereClauseOnSelect.Length == 0 ? " WHERE " : " AND ") + duplicateAvoidanceClause;
            }

            List<String> columnNames = new List<string>();
            List<String> paramNames = new List<string>();
            List<SqlParameter> sqlParameters = new List<SqlParameter>();
            int i = 0;
            foreach (KeyValuePair<string, object> columns in ColumnsToSet)
            {
                columnNames.Add(columns.Key);

                // Names are numbered in dictionary order, so with {status: 1, note: "x"} the
                // columns are "status, note" and the parameters "@param0, @param1".
                string paramName = string.Format("@param{0}", i++);
                paramNames.Add(paramName);

                sqlParameters.Add(new SqlParameter(paramName, columns.Value));
            }


            string insertCommandString = string.Empty;
            if (ShouldInsert)
            {
                // Inserts one row per filtered agent whose GUID is not already found in the target
                // table's agent column, selecting the parameter values plus agentGuid, so the
                // agent column comes last.
                insertCommandString = string.Format(@"
								INSERT {0}
									({1}, {4})
									(SELECT {2}, agentGuid FROM {3} WHERE agentGuid NOT IN (SELECT {4} FROM {0} {6} {5}))
							", TableToChange, string.Join(", ", columnNames.ToArray()), string.Join(", ", paramNames.ToArray()), filteredMachineTable, AgentGuidColumn, duplicateAvoidanceClause, whereClauseOnSelect);
            }

            string updateCommandString = string.Empty;
            if (ShouldUpdate)
            {
                StringBuilder rhs = new StringBuilder();
                for (int j = 0; j < columnNames.Count; ++j)
                {
                    if (j > 0) rhs.Append(",");
                    // With the example above this gives "status = @param0,note = @param1".
                    rhs.Append(string.Format("{0} = {1}", columnNames[j], paramNames[j]));
                }

                updateCommandString = string.Format(@"
								UPDATE {0}
									SET {1}
									FROM {0} a JOIN {2} b ON a.{3} = b.agentGuid
									{4}
							", TableToChange, rhs.ToString(), filteredMachineTable, AgentGuidColumn, whereClauseOnSelect);
            }

            string combinedCommandString;
            if (ShouldInsert && ShouldUpdate)
            {
                // The INSERT comes first, so in the same batch the UPDATE can match the rows it
                // just added.
                combinedCommandString = insertCommandString + "; " + updateCommandString;
            }
            else if (ShouldInsert)
            {
                combinedCommandString = insertCommandString;
            }
            else
            {
                combinedCommandString = updateCommandString;
            }
            SqlCommand sqlCommand = new SqlCommand(combinedCommandString);
            // Both statements share the one parameter list, so the values are bound once.
            sqlCommand.Parameters.AddRange(sqlParameters.ToArray());
            if (AdditionalSqlParameters != null) sqlCommand.Parameters.AddRange(AdditionalSqlParameters);
            DB.GenericClient.ExecuteNonQuery(sqlCommand);

            return true;
        }
    }
}
