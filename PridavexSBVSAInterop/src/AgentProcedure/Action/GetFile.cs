/*
 * Describes a procedure step that writes a file from the agent to a server file, keeping the
 * source path, target and save flag in the generic Param1 to Param3 slots that ScriptAction holds.
 */
using System;
using System.Globalization;

namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{

    public class GetFile : ScriptAction
    {
        /// <summary>
        /// Members have no explicit values, so their order fixes the numbers stored in Param3, 0
        /// through 4.
        /// </summary>
        public enum SaveFlagType
        {
            OverwriteExistingFileAndSendAlertIfFileChanged,
            OverwriteExistingFileWithoutAlert,
            SaveExistingVersionThenGetFileAndSendAlertIfFileChanged,
            SaveExistingVersionThenGetFileWithoutAlert,
            SendAlertIfFileIsUnchanged
        }

        public GetFile()
        {
        }

        public GetFile(string sourcePath, string target, SaveFlagType saveFlag)
        {
            Param1 = sourcePath;
            Param2 = target;
            // The flag is stored as its enum number in invariant digits, so
            // SendAlertIfFileIsUnchanged becomes "4"; SaveFlag later returns that text, not the
            // enum.
            Param3 = ((int)saveFlag).ToString(CultureInfo.InvariantCulture);
        }

        public override ActionTypeEnum ActionType
        {
            get
            {
                return ActionTypeEnum.GetFile;
            }
        }

        public virtual string SourcePath
        {
            get { return Param1; }
            set { Param1 = value; }
        }

        public virtual string Target
        {
            get { return Param2; }
            set { Param2 = value; }
        }

        public virtual string SaveFlag
        {
            get { return Param3; }
            set { Param3 = value; }
        }

        public override string ToString()
        {
            return string.Format(
                "Write agent file '{0}' to kserver file {1}{2}",
                SourcePath, Target, ContinueOnFailureString);
        }
    }
}
