/*
 * Insert-only variant of InsertOrUpdateMachinesOperator: turning off ShouldUpdate leaves only the
 * INSERT statement.
 */
namespace Pridavex.SB.VSAInterop.MachineList
{
    public abstract class InsertMachinesOperator : InsertOrUpdateMachinesOperator
    {
        public InsertMachinesOperator(bool shouldSelectAll, string exceptionList) : base(shouldSelectAll, exceptionList) { }

        protected override bool ShouldUpdate { get { return false; } }
    }
}
