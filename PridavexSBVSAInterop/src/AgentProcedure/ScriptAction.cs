/*
 * Holds one step of an agent procedure: an action type code, three string parameters, an OS type
 * number and a continue-on-failure flag, linked to its owning Script. The step's branch and
 * position are not stored on the object. They are read from the Script's Actions and ElseActions
 * lists each time. InsertDB writes the step to the scriptThenElse table from those derived values,
 * so the script must be assigned and its lists arranged before inserting.
 */
using System;
using System.Data.SqlClient;

namespace Pridavex.SB.VSAInterop.AgentProcedure
{
    public class ScriptAction
    {
        /// <summary>
        /// InsertDB writes these numbers as teFunc, so changing a value changes what is stored for
        /// that action. Several numbers, such as 16, 17 and 37 to 39, have no member.
        /// </summary>
        public enum ActionTypeEnum
        {
            ExecuteScript = 1,
            GetDirectoryPathFromRegistry = 2,
            DeleteFile = 3,
            DeleteFileInDirectoryPath = 4,
            WriteFile = 5,
            WriteFileInDirectoryPath = 6,
            ExecuteFile = 7,
            ExecuteFileInDirectoryPath = 8,
            DeleteRegistryValue = 9,
            DeleteRegistryKey = 10,
            SetRegistryValue = 11,
            SendMessage = 12,
            SendURL = 13,
            RenameLockedFile = 14,
            RenameLockedFileInDirectoryPath = 15,
            Reboot = 18,
            CollectAuditInfo = 19,
            ExecuteShellCommand = 20,
            CloseApplication = 21,
            GetFile = 22,
            GetFileInDirectoryPath = 23,
            PauseScript = 24,
            WriteScriptLogEntry = 25,
            GetVariable = 26,
            ExecuteAgentDLLFunction = 27,
            ExcuteApplicationAndRedirectOutput = 28,
            ScheduleScript = 29,
            SendEmail = 30,
            ImpersonateUser = 31,
            UserCredential = 32,
            WriteDirectory = 33,
            GetURL = 34,
            GetWindowsServices = 35,
            GetWindowsAddRemovePrograms = 36, // 8 monitor action
            RunDLLCommand = 40,
            WriteDLL = 42,
            WriteProcFile = 48,
            RemoveProcFile = 49,
            RunProcCommand = 50,
            StopProcCommand = 51
        }

        /// <summary>
        /// The three parameters start as empty strings rather than null, so a fresh action passes
        /// empty text to ToString and InsertDB.
        /// </summary>
        private bool _ContinueOnFailure = false;
        private string _Param1 = "";
        private string _Param2 = "";
        private string _Param3 = "";
        private int _OSTypeNum;
        private string _StepName;
        /// <summary>
        /// With no owning script, IsElseAction is false, StepNumber is -1 and InsertDB throws.
        /// </summary>
        private Script _Script;
        private ActionTypeEnum _ActionType;

        public virtual Script Script
        {
            get { return _Script; }
            set { _Script = value; }
        }

        public virtual ActionTypeEnum ActionType
        {
            get { return _ActionType; }
            set { _ActionType = value; }
        }

        /// <summary>
        /// Membership is decided by reference through Contains on the script's else list; anything
        /// not there counts as a then-action.
        /// </summary>
        public virtual bool IsElseAction
        {
            get
            {
                if (this.Script == null)
                    return false;
                return this.Script.ElseActions.Contains(this);
            }
        }

        public virtual bool ContinueOnFailure
        {
            get { return _ContinueOnFailure; }
            set { _ContinueOnFailure = value; }
        }

        /// <summary>
        /// The parameters are protected, and subclasses expose them under their own names, such as
        /// ProcName for Param1 in RunProcCommand.
        /// </summary>
        protected virtual string Param1
        {
            get { return _Param1; }
            set { _Param1 = value; }
        }

        protected virtual string Param2
        {
            get { return _Param2; }
            set { _Param2 = value; }
        }

        protected virtual string Param3
        {
            get { return _Param3; }
            set { _Param3 = value; }
        }

        //SCRIPTNAME variable in DB must map to action.StepName (used by FE when creating new steps)
        public virtual string StepName
        {
            get { return _StepName; }
            set { _StepName = value; }
        }

        /// <summary>
        /// The number is 1-based and derived from the position in the list, so it changes when
        /// steps are reordered. It is 0 when the action is not in the list and -1 when no script is
        /// set.
        /// </summary>
        public virtual int StepNumber
        {
            get
            {
                if (this.Script == null)
                    return -1;

                // Then and else steps are numbered separately, so both lists can have a step 1.
                // For example, an action at index 2 of ElseActions gives step 3.
                if (IsElseAction)
                    return this.Script.ElseActions.IndexOf(this) + 1;
                else
                    return this.Script.Actions.IndexOf(this) + 1;
            }
        }

        /// <summary>
        /// Subclass ToString overrides append this suffix after their own text.
        /// </summary>
        protected string ContinueOnFailureString
        {
            get
            {
                if (!ContinueOnFailure)
                    return "";
                else
                    return " {Continue on failure}";
            }
        }

        public virtual int OSTypeNum
        {
            get { return _OSTypeNum; }
            set { _OSTypeNum = value; }
        }

        /// <summary>
        /// The enum prints by name. For example, a Reboot action with empty parameters gives
        /// "Reboot ( , , )".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} ( {1}, {2}, {3}){4}",
                this.ActionType, Param1, Param2, Param3,
                ContinueOnFailureString);
        }

        /// <summary>
        /// Must be called after the action is placed in its script's list, because the branch and
        /// step number are computed from that list at this moment.
        /// </summary>
        public void InsertDB()
        {
            if (this.Script == null)
                throw new InvalidOperationException("No script assigned to this action");

            // scriptName is always written as NULL; the step is tied to the script only through
            // scriptId, stepNumber and teType.
            const string sql = @"INSERT INTO scriptThenElse (scriptName, scriptId, teType, stepNumber, teFunc, teFuncParam1, teFuncParam2, teFuncParam3, teOsType, contOnFail)  VALUES (NULL, @scriptId, @teType, @stepNumber, @teFunc, @teFuncParam1, @teFuncParam2, @teFuncParam3, @teOsType, @contOnFail)";

            SqlCommand cmd = new SqlCommand(sql);
            cmd.Parameters.Add(new SqlParameter("scriptId", this.Script.Id));
            // teType "1" marks an else step, "0" a then step; contOnFail uses the same "1"/"0"
            // encoding.
            cmd.Parameters.Add(new SqlParameter("teType", IsElseAction ? "1" : "0"));
            // An action that is not yet in Actions writes 0 here, and one in neither list is
            // written as a then step 0.
            cmd.Parameters.Add(new SqlParameter("stepNumber", StepNumber));
            cmd.Parameters.Add(new SqlParameter("teFunc", (int)ActionType));
            cmd.Parameters.Add(new SqlParameter("teFuncParam1", Param1));
            cmd.Parameters.Add(new SqlParameter("teFuncParam2", Param2));
            cmd.Parameters.Add(new SqlParameter("teFuncParam3", Param3));
            cmd.Parameters.Add(new SqlParameter("teOsType", OSTypeNum));
            cmd.Parameters.Add(new SqlParameter("contOnFail", ContinueOnFailure ? "1" : "0"));

            // The result is discarded, so an insert that affects no rows raises nothing here.
            DB.GenericClient.ExecuteNonQuery(cmd);
        }

    }

}
