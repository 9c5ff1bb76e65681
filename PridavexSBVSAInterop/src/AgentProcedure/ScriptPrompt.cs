using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using System.Text;
using System.Xml;

namespace Pridavex.SB.VSAInterop.AgentProcedure
{
    using Action;
    using Scheduler;
    using Pridavex.SB.VSAInterop.DB;

    using Newtonsoft.Json;

    /// <summary>
    /// This class represents all the promt values specified for a given script, listed by variable.
    /// </summary>
    public class ScriptPrompt
    {
        [JsonProperty(PropertyName = "scriptId")]
        public long ScriptId { get; set; }

        [JsonProperty(PropertyName = "scriptName")]
        public string ScriptName
        {
            // Reads the database on every get, so serializing a ScriptPrompt costs one query for
            // the name.
            get { return Script.GetScriptNameFromId(this.ScriptId); }
        }


        [JsonProperty(PropertyName = "variables")]
        public List<Variable> Variables { get; set; }

        /// <summary>
        /// Starts with an empty list so SaveToScriptPromptVars and SaveToHermesEvent can enumerate
        /// it without a null check.
        /// </summary>
        public ScriptPrompt()
        {
            this.Variables = new List<Variable>();
        }

        public struct Variable
        {
            [JsonProperty(PropertyName = "name")]
            public string Name;

            [JsonProperty(PropertyName = "promptText")]
            public string PromptText; // caption shown in the Prompt Dialog

            [JsonProperty(PropertyName = "value")]
            public string Value;
        }

        /// <summary>
        /// The method to get the prompt details. It can also be used to check whethers script prompt is enabled for the script
        /// </summary>
        /// <param name="scriptId">The scriptId for which the prompt values are required</param>
        /// <param name="scriptChain">The scripts whose prompts are being collected above this one; null at the top</param>
        /// <returns>A list containing the all the prompt user entries for the specified script</returns>
        public static ScriptPrompt GetPromptForScript(long scriptId, HashSet<long> scriptChain = null)
        {
            // Collects this script's prompt variables first, then those of every script it
            // executes, in that order.
            List<Variable> vars = new List<Variable>();

            String sqlToGetScriptPromptVariables = @"
								SELECT
									teFuncParam2 AS promptText,
									teFuncParam3 AS variableName
								FROM
									scriptThenElse
								WHERE
									scriptId = @scriptId
										AND
									teFunc = @getVariable
										AND
									teFuncParam1 = @scriptPrompt
										AND
									teFuncParam2 IS NOT NULL
										AND
									teFuncParam3 IS NOT NULL";

            SqlCommand getScriptPromptVariables = new SqlCommand(sqlToGetScriptPromptVariables);
            getScriptPromptVariables.Parameters.AddRange(new SqlParameter[]
            { 
                new SqlParameter("scriptId", scriptId),
                new SqlParameter("getVariable", ScriptAction.ActionTypeEnum.GetVariable),
                new SqlParameter("scriptPrompt", DefineVariableBase.VariableTypeEnum.ScriptPrompt),
            });

            // Rows with a null prompt text or variable name never reach this point because the
            // query filters them out.
            DataTable scriptPromptVariables = DB.GenericClient.ExecuteDataTable(getScriptPromptVariables);

            foreach (DataRow scriptPromptVariable in scriptPromptVariables.Rows)
            {
                vars.Add(new Variable
                {
                    Name = Convert.ToString(scriptPromptVariable["variableName"]),
                    PromptText = Convert.ToString(scriptPromptVariable["promptText"]),
                });
            }

            // Look for child scripts, and check if they have got ScriptPrompt.

            string sqlToGetChildScripts = @"
						SELECT
							teFuncParam1 AS childScriptId
						FROM
							scriptThenElse
						WHERE
							scriptId = @scriptId
								AND
							teFunc = @executeScript
								AND
							teFuncParam1 IS NOT NULL";

            SqlCommand getChildScripts = new SqlCommand(sqlToGetChildScripts);
            getChildScripts.Parameters.AddRange(new SqlParameter[]
            { 
                new SqlParameter("scriptId", scriptId),
                new SqlParameter("executeScript", ScriptAction.ActionTypeEnum.ExecuteScript),
            });

            // Each child is loaded with a recursive call; a script that executes itself, directly
            // or through a chain, is not loaded again inside its own chain.
            DataTable childScriptIds = DB.GenericClient.ExecuteDataTable(getChildScripts);
            scriptChain = scriptChain ?? new HashSet<long>();
            scriptChain.Add(scriptId);
            foreach (DataRow childScriptRow in childScriptIds.Rows)
            {
                long childScriptId = Convert.ToInt64(childScriptRow["childScriptId"]);
                // A child with no prompts, or one already in the chain, gives null and adds nothing.
                ScriptPrompt childScriptPrompt = scriptChain.Contains(childScriptId) ? null : GetPromptForScript(childScriptId, scriptChain);
                if (childScriptPrompt != null && childScriptPrompt.Variables != null)
                {
                    vars.AddRange(childScriptPrompt.Variables);
                }
            }
            scriptChain.Remove(scriptId);

            // Null rather than an empty object, so callers can use the result to tell whether the
            // script prompts at all.
            if (vars.Count == 0)
            {
                return null;
            }

            // ScriptId is the top-level script even when the variables came from child scripts.
            return new ScriptPrompt()
            {
                ScriptId = scriptId,
                Variables = vars,
            };
        }

        /// <summary>
        /// The method to save the user input prompt values. In the global scripts, the scriptAssignmentId would not be known at the time of saving Job.
        /// </summary>
        public void SaveToScriptPromptVars(long scriptAssignmentId)
        {
            // One insert per variable, each its own command, so a failure part way through leaves
            // the earlier rows saved.
            foreach (Variable variable in this.Variables)
            {
                String sqlToInsertScriptPromptVar = @"
					INSERT INTO scriptPromptVars
									( scriptAssignmentId,  varName,  varValue)
									VALUES
									(@scriptAssignmentId, @varName, @varValue)";
                SqlCommand insertScriptPromptVar = new SqlCommand(sqlToInsertScriptPromptVar);
                insertScriptPromptVar.Parameters.AddRange(
                    new SqlParameter[]{  
                        new SqlParameter("scriptAssignmentId", scriptAssignmentId),
                        new SqlParameter("varName", variable.Name),
                        new SqlParameter("varValue", variable.Value),
                    });
                GenericClient.ExecuteNonQuery(insertScriptPromptVar);
            }
        }

        /// <summary>
        /// Saves the script prompt details to Hermes tables
        /// </summary>
        /// <param name="orgCalendarScheduleId">The Id of Hermes Schedule Event</param>
        public void SaveToHermesEvent(long orgCalendarScheduleId)
        {
            // Each variable becomes "~~name||value"; for example a with 1 and b with 2 gives
            // "~~a||1~~b||2". A name or value containing "~~" or "||" is written as it is.
            StringBuilder promptString = new StringBuilder();
            foreach (Variable variable in this.Variables)
            {
                promptString.Append("~~");
                promptString.Append(variable.Name);
                promptString.Append("||");
                promptString.Append(variable.Value);
            }


            // Load Hermes.Event.data so it can be updated.

            String sqlToSelectData = @"
									SELECT
										ISNULL(data, '')
									FROM
										Hermes.Event
									WHERE
										orgCalendarScheduleId = @orgCalendarScheduleId";

            SqlCommand selectData = new SqlCommand(sqlToSelectData);
            selectData.Parameters.AddRange(new SqlParameter[]
            {
                new SqlParameter("orgCalendarScheduleId", orgCalendarScheduleId),
            });

            // ISNULL makes a null data column come back as an empty string, and a missing event
            // row also gives an empty string, so both skip the update.
            string data = Convert.ToString(GenericClient.ExecuteScalar(selectData));

            if (!String.IsNullOrEmpty(data))
            {
                XmlDocument dataXml = new XmlDocument();
                // No resolver, so external entities or DTDs referenced in the stored XML are not
                // fetched.
                dataXml.XmlResolver = null;
                dataXml.LoadXml(data);
                var node = dataXml.SelectSingleNode("//scriptPromptVars");
                // Expects the stored XML to already contain a scriptPromptVars element; when it is
                // absent, node is null and this line throws.
                node.InnerText = promptString.ToString();
                data = dataXml.OuterXml;

                // update Hermes.Event with the new data.

                String sqlToUpdateData = @"
									UPDATE
										Hermes.Event
									SET
										data = @data
									WHERE
										orgCalendarScheduleId = @orgCalendarScheduleId";

                SqlCommand updateData = new SqlCommand(sqlToUpdateData);
                updateData.Parameters.AddRange(new SqlParameter[]
                {
                    new SqlParameter("orgCalendarScheduleId", orgCalendarScheduleId),
                    new SqlParameter("data", data),
                });

                // Rewrites the whole data column with the serialized document, so any other
                // content in it is kept only as XmlDocument reproduces it.
                GenericClient.ExecuteNonQuery(updateData);
            }
        }
    }
}
