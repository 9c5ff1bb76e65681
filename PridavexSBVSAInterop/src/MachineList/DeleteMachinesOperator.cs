/*
 * Deletes rows from a subclass-named table whose agent GUID appears in the filtered machine table
 * that MachineListOperator builds. The optional select condition narrows the subquery over the
 * filtered table, and the optional delete condition is appended with AND to the outer DELETE. Any
 * extra SQL parameters a subclass supplies are attached to the same command.
 */
using Pridavex.SB.VSAInterop.DB;
using Pridavex.Utility.Globalization;
using System.Data.SqlClient;

namespace Pridavex.SB.VSAInterop.MachineList
{
    public abstract class DeleteMachinesOperator : MachineListOperator
    {
        public DeleteMachinesOperator(bool shouldSelectAll, string exceptionList) : base(shouldSelectAll, exceptionList) { }

        protected abstract string TableToDeleteFrom { get; }
        protected virtual string AgentGuidColumn { get { return "agentGuid"; } }
        protected virtual string AdditionalWhereClauseOnSelect { get { return null; } }
        protected virtual string AdditionalWhereClauseOnDelete { get { return null; } }
        protected virtual SqlParameter[] AdditionalSqlParameters { get { return new SqlParameter[] { }; } }

        protected override bool PerformOperation(string filteredMachineTable)
        {
            string whereClauseOnSelect = AdditionalWhereClauseOnSelect;
            // A null or empty condition adds nothing, so the subquery returns every agent in the
            // filtered table.
            if (string.IsNullOrEmpty(whereClauseOnSelect))
            {
                whereClauseOnSelect = string.Empty;
            }
            else
            {
                whereClauseOnSelect = " WHERE " + whereClauseOnSelect;
            }

            string whereClauseOnDelete = AdditionalWhereClauseOnDelete;
            if (string.IsNullOrEmpty(whereClauseOnDelete))
            {
                whereClauseOnDelete = string.Empty;
            }
            else
            {
                // Joined with AND because the statement already has its own WHERE on the agent
                // column.
                whereClauseOnDelete = " AND " + whereClauseOnDelete;
            }

            string commandString = string.Format(@"
											DELETE FROM {0}
											WHERE {1} IN (
												SELECT agentGuid
												FROM {2}
												{3}
											)
											{4}
										", TableToDeleteFrom, AgentGuidColumn, filteredMachineTable, whereClauseOnSelect, whereClauseOnDelete);

            SqlCommand sqlCommand = new SqlCommand(commandString);
            if (AdditionalSqlParameters != null) sqlCommand.Parameters.AddRange(AdditionalSqlParameters);
            DB.GenericClient.ExecuteNonQuery(sqlCommand);

            // Reports success once the statement has run; a database error is thrown, not returned
            // as false.
            return true;
        }
    }
}
