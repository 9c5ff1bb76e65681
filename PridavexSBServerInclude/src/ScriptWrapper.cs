using System;
using Pridavex.SB.ServerInclude;
using Pridavex.SB.VSAInterop.AgentProcedure;
using System.Data.SqlClient;

namespace Pridavex.SB.ServerInclude {

    /// <summary>
    /// Wraps up some convenient functionality for script development. Derived from to provide the interface
    /// that the biolerplate code can manipulate.
    /// OBSOLETE: Use Pridavex.SB.VSAInterop.AgentProcedure.Script now.
    /// </summary>
    [Obsolete("Use Pridavex.SB.VSAInterop.AgentProcedure.Script now")]
    public abstract class ScriptWrapper {

        /// <summary>
        /// Derived classes must set this before calling any member, because every member
        /// dereferences it.
        /// </summary>
        protected Script m_script;

        private bool m_selfDestructs = false;


        /// <summary>
        /// Persists a script, after deleting by name and id as configured
        /// </summary>
        public virtual void CreateScript() {

            // Deletes run before the create, so running CreateScript again replaces the existing
            // script instead of duplicating it. The deletes go by name first, then by id.
            if (ShouldDeleteScriptByName) {
                DatabaseUtilities.DeleteScriptByName(m_script.Name);
            }

            if (ShouldDeleteScriptById) {
                DatabaseUtilities.DeleteScriptById((int)m_script.Id);
            }

            if (SelfDestructs) {
                // The done action is registered under the current Id before the script is
                // persisted. Id must therefore be set first.
                DatabaseUtilities.AddScriptDoneAction((int)m_script.Id, SelfDestructPath);
            }

            // This runs only after every configured delete and registration has succeeded. If any
            // of them throws, nothing is created.
            m_script.CreateScript();
        }

        /// <summary>
        /// The id of the wrapped script.
        /// </summary>
        public int Id {
            get { return (int)m_script.Id; }
            set { m_script.Id = value; }
        }

        public string Name { get { return m_script.Name; } }

        /// <summary>
        /// This is off by default. A derived class turns it on to have the script removed through
        /// SelfDestructPath after it runs.
        /// </summary>
        protected virtual bool SelfDestructs {
            get { return m_selfDestructs; }
            set { m_selfDestructs = value; }
        }

        /// <summary>
        /// Override functions below to dynamically set what criteria should apply to the script's provisioning
        /// process.
        /// </summary>
        protected virtual bool ShouldDeleteScriptByName { get { return true; } }

        /// <summary>
        /// Both delete checks default to true, so every create replaces the old script by both name
        /// and id.
        /// </summary>
        protected virtual bool ShouldDeleteScriptById { get { return true; } }

        protected virtual String SelfDestructPath {
            get { return "/IxlarenTab/ASPx/callbacks/deleteCallingScript.aspx"; } 
        }

        /// <summary>
        /// Schedules the wrapped script on the specified machine
        /// </summary>
        public void ScheduleOn(string agentGuid) {
            // The script is scheduled with no acting admin.
            ScheduleOn(agentGuid, DateTime.Now, null);
        }

        /// <summary>
        /// Schedules the wrapped script on the specified machine
        /// </summary>
        public void ScheduleOn(string agentGuid, string actionAdmin) {
            ScheduleOn(agentGuid, DateTime.Now, actionAdmin);
        }

        /// <summary>
        /// Schedules the wrapped script on the specified machine
        /// </summary>
        public void ScheduleOn(string agentGuid, DateTime when) {
            // This call passes no admin and no run settings. The overload below passes explicit
            // nulls for run count, log level and period.
            DatabaseUtilities.ScheduleScript(m_script.Name, Id, agentGuid, when);
        }

        /// <summary>
        /// Schedules the wrapped script on the specified machine
        /// </summary>
        public void ScheduleOn(string agentGuid, DateTime when, string actionAdmin) {
            DatabaseUtilities.ScheduleScript(m_script.Name, Id, agentGuid, when, null, null, null, actionAdmin);
        }

        /// <summary>
        /// Schedules the wrapped script on the specified machine with additional parameters.
        /// </summary>
        public void ScheduleOn(string agentGuid, DateTime when, int? runCount, int? logLevel,
            TimeSpan? execPeriod) {
            DatabaseUtilities.ScheduleScript(m_script.Name, Id, agentGuid, when, runCount, logLevel, execPeriod);
        }
    }
}
