/*
 * Script action with no parameters of its own; it only reports ActionTypeEnum.CollectAuditInfo as
 * its type.
 */
using System;

namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    public class CollectAuditInfo : ScriptAction
    {

        public override ActionTypeEnum ActionType
        {
            get
            {
                return ActionTypeEnum.CollectAuditInfo;
            }
        }
    }
}
