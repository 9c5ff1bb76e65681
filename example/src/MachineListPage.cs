using Pridavex.SB.VSAInterop.MachineList;
using Pridavex.SB.VSAInterop.Security;

namespace Example
{
    /// <summary>
    /// MachineList.ashx: the signed-in administrator's machines as JSON (outputHeadersOnly=true for the
    /// page headers), for those who may use Live Connect's remote control.
    /// </summary>
    public class MachineListPage : MachineListHandler
    {
        protected override FunctionAccess.TabId TabId { get { return FunctionAccess.TabId.LiveConnect; } }
        protected override FunctionAccess.FunctionId FunctionId { get { return FunctionAccess.FunctionId.RemoteControl; } }
        protected override MachineListing Listing { get { return new MachineListing(); } }
    }
}
