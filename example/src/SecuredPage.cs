using Pridavex.SB.VSAInterop.LiveConnectAPI;
using Pridavex.SB.VSAInterop.Security;

namespace Example
{
    /// <summary>
    /// A page that only administrators with access to Live Connect's remote control reach.
    /// </summary>
    public class SecuredPage : KSecuredPage
    {
        protected override string TabName
        {
            get { return "Live Connect"; }
        }

        protected override string FunctionName
        {
            get { return "Remote Control"; }
        }

        protected override FunctionAccess.TabId TabId
        {
            get { return FunctionAccess.TabId.LiveConnect; }
        }

        protected override FunctionAccess.FunctionId FunctionId
        {
            get { return FunctionAccess.FunctionId.RemoteControl; }
        }
    }
}
