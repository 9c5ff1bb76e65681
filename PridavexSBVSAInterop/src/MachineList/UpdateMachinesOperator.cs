/*
 * Update-only variant of InsertOrUpdateMachinesOperator: turning off ShouldInsert leaves only the
 * UPDATE statement.
 */
namespace Pridavex.SB.VSAInterop.MachineList
{
    public abstract class UpdateMachinesOperator : InsertOrUpdateMachinesOperator
    {
        public UpdateMachinesOperator(bool shouldSelectAll, string exceptionList) : base(shouldSelectAll, exceptionList) { }

        protected override bool ShouldInsert { get { return false; } }
    }
}
