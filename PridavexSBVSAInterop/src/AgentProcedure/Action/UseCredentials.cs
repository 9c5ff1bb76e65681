namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    /// <summary>
    /// Runs the following steps under the credential set for the agent. It takes no parameters.
    /// </summary>
    public class UseCredentials : ScriptAction
    {
        public override ActionTypeEnum ActionType
        {
            get { return ActionTypeEnum.UserCredential; }
        }

        public override string ToString()
        {
            return "Use credential" + ContinueOnFailureString;
        }
    }
}
