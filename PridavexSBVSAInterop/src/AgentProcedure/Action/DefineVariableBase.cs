using System.Globalization;

namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    /// <summary>
    /// A Get Variable step: the variable's type in Param1 (its ordinal), the text it is taken
    /// from (for a prompt, the prompt text) in Param2 and the variable name in Param3.
    /// </summary>
    public class DefineVariableBase : ScriptAction
    {
        /// <summary>
        /// Stored as its ordinal in Param1.
        /// </summary>
        public enum VariableTypeEnum
        {
            ScriptPrompt,
            AgentTempDirectory,
            AgentInstallDirectory
        }

        public DefineVariableBase()
        {
        }

        public DefineVariableBase(VariableTypeEnum variableType, string source, string variableName)
        {
            Param1 = ((int)variableType).ToString(CultureInfo.InvariantCulture);
            Param2 = source;
            VariableName = variableName;
        }

        public override ActionTypeEnum ActionType
        {
            get { return ActionTypeEnum.GetVariable; }
        }

        public virtual string VariableName
        {
            get { return Param3; }
            set { Param3 = value; }
        }

        public override string ToString()
        {
            return string.Format(
                "Define variable #{0}# ({1}) {2}",
                VariableName, Param2, ContinueOnFailureString);
        }
    }
}
