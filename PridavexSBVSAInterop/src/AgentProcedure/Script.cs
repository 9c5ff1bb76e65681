using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop.DB;
using Pridavex.SB.VSAInterop.Scheduler;

namespace Pridavex.SB.VSAInterop.AgentProcedure
{
    /// <summary>
    /// An agent procedure: a name, an id and the actions it runs. CreateScript stores it
    /// (scriptIdTab and one scriptThenElse row per action); ScheduleOn queues it for an agent.
    /// </summary>
    public class Script
    {
        private string _Name;
        private long _Id;
        private List<ScriptAction> _Actions = new List<ScriptAction>();
        private List<ScriptAction> _ElseActions = new List<ScriptAction>();

        public virtual string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        /// <summary>
        /// 0 until the script is created, unless set to the id of a script to replace.
        /// </summary>
        public virtual long Id
        {
            get { return _Id; }
            set { _Id = value; }
        }

        public List<ScriptAction> Actions
        {
            get { return _Actions; }
        }

        public List<ScriptAction> ElseActions
        {
            get { return _ElseActions; }
        }

        public void AddAction(ScriptAction action)
        {
            AddAction(action, false);
        }

        public void AddAction(ScriptAction action, bool continueOnFailure)
        {
            action.Script = this;
            action.ContinueOnFailure = continueOnFailure;
            _Actions.Add(action);
        }

        /// <summary>
        /// Called first by CreateScript, so a derived class can add its actions from properties
        /// set after construction.
        /// </summary>
        protected virtual void PrepareForCreate()
        {
        }

        /// <summary>
        /// Stores the script. With Id 0 it gets a new id; with an Id set, the stored definition of
        /// that id (not its schedules or done actions) is replaced.
        /// </summary>
        public virtual void CreateScript()
        {
            PrepareForCreate();

            if (Id > 0)
            {
                SqlCommand delete = new SqlCommand(@"DELETE FROM scriptIdTab WHERE scriptId = @scriptId;
								DELETE FROM scriptThenElse WHERE scriptId = @scriptId");
                delete.Parameters.Add(new SqlParameter("scriptId", Id));
                GenericClient.ExecuteNonQuery(delete);
            }
            else
            {
                Id = Convert.ToInt64(GenericClient.ExecuteScalar(new SqlCommand("SELECT ISNULL(MAX(scriptId), 0) + 1 FROM scriptIdTab")));
            }

            SqlCommand insert = new SqlCommand("INSERT INTO scriptIdTab (scriptId, scriptName) VALUES (@scriptId, @scriptName)");
            insert.Parameters.Add(new SqlParameter("scriptId", Id));
            insert.Parameters.Add(new SqlParameter("scriptName", Name));
            GenericClient.ExecuteNonQuery(insert);

            foreach (ScriptAction action in _Actions)
            {
                action.InsertDB();
            }
            foreach (ScriptAction action in _ElseActions)
            {
                action.InsertDB();
            }
        }

        /// <summary>
        /// Schedules the script to run once, now, on the agent.
        /// </summary>
        public void ScheduleOn(string agentGuid)
        {
            ClassicScheduler.ScheduleScript(Id, agentGuid, DateTime.Now);
        }

        /// <summary>
        /// The name of the stored script, or an empty string when there is no script with that id.
        /// </summary>
        public static string GetScriptNameFromId(long scriptId)
        {
            SqlCommand cmd = new SqlCommand("SELECT scriptName FROM scriptIdTab WHERE scriptId = @scriptId");
            cmd.Parameters.Add(new SqlParameter("scriptId", scriptId));
            return Convert.ToString(GenericClient.ExecuteScalar(cmd));
        }
    }
}
