/*
 * Base for bulk operations on the machines a user has filtered and selected. Operate builds a
 * uniquely named table in tempdb from the pager options and the selection, lets subclasses narrow
 * it through FurtherFilterTable, passes its name to PerformOperation, and drops the table in a
 * finally block even when the operation throws. The table name is held in a field so that repeated
 * calls to GetFilteredMachineTable on one instance reuse the same table.
 */
using System;
using Pridavex.Utility;
using Pridavex.Utility.Globalization;
using System.Data.SqlClient;

namespace Pridavex.SB.VSAInterop.MachineList
{
    public abstract class MachineListOperator
    {
        private bool m_shouldSelectAll;
        private string m_exceptionList;
        private string m_filteredMachineTable;

        public MachineListOperator(bool shouldSelectAll, string exceptionList)
        {
            m_shouldSelectAll = shouldSelectAll;
            m_exceptionList = exceptionList;
        }

        public bool Operate()
        {
            try
            {
                string filteredMachineTable = GetFilteredMachineTable(GetPagerOptions());
                return PerformOperation(filteredMachineTable);
            }
            finally
            {
                DropFilterTable();
            }
        }

        protected abstract bool PerformOperation(string filteredMachineTable);

        /// <summary>
        /// Called once, right after selection filtering and before PerformOperation sees the table.
        /// </summary>
        protected virtual void FurtherFilterTable(string filteredMachineTable) { }

        protected virtual PagerOptions GetPagerOptions()
        {
            return PagerOptions.DefaultPagerOptions;
        }

        protected string GetFilteredMachineTable(PagerOptions pagerOptions)
        {
            //Filter based on Machine List Filters
            if (m_filteredMachineTable == null)
            {
                // The "N" format is the GUID as 32 hex digits with no dashes, giving a unique
                // table name per operator instance.
                m_filteredMachineTable = "tempdb.dbo.machineOperator_" + System.Guid.NewGuid().ToString("N");

                FilteredTableGenerator.GenerateFilteredTable(pagerOptions, m_filteredMachineTable);
                // Applies the select-all flag and the exception list to the rows produced from the
                // pager filters.
                FilteredTableGenerator.FilterBasedOnSelection(m_filteredMachineTable, m_shouldSelectAll, m_exceptionList);

                // Allow inheritors to further filter the table (e.g. for status code)
                FurtherFilterTable(m_filteredMachineTable);
            }

            return m_filteredMachineTable;
        }

        private void DropFilterTable()
        {
            // Nothing is dropped when table creation never started, for example when
            // GetPagerOptions threw first.
            if (m_filteredMachineTable != null)
            {
                FilteredTableGenerator.DropTable(m_filteredMachineTable);
            }
        }
    }
}
