using System;
using System.Collections.Generic;
using System.Web;
using System.Text.RegularExpressions;
using Pridavex.Utility.Globalization;
using Pridavex.SB.VSAInterop.Browser;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.DB;
using System.Collections.Specialized;
using System.Data.SqlClient;
using Newtonsoft.Json;
using Pridavex.SB.VSAInterop.KServer;

namespace Pridavex.SB.VSAInterop.Security
{
	/// <summary>
	/// Decides whether the signed-in admin may reach an agent, and ends a web response with a JSON
	/// error when access is denied.
	/// </summary>
	public class AgentGuidAccess
	{
		public static bool UserCanAccess(string agentGuid)
		{
			// if we were passed an empty guid, allow access
			if (string.IsNullOrEmpty(agentGuid)) 
			{
				return true;
			}

			// check for legit data first
			Regex regexAgentIdFormat = new Regex(@"^[0-9]+$");
			// Agent ids must be digits only; anything else is refused before the database is
			// queried.
			if (!regexAgentIdFormat.IsMatch(agentGuid))
			{
				return false;
			}

            // grab the logged in user - if the user is a master, access is granted
            // only non-master users need to take the checks below
            int sessionId = VSASession.GetSessionId();
		    AdminInfo admin = AdminInfo.GetLoggedInAdminInfo(sessionId);
			// Master admins reach every agent without a scope lookup.
			if (admin.IsMaster) 
			{
				return true;
			}

			// Grab the session ID for the user
			// Grab the list of agents for the session ID
			// verify that the agent list contains the agentGuid given
			// If so, return true, if not, return false

			if (admin.IsVSAUser)
			{
				// for now VSA users can only access their own agent
				return (agentGuid == admin.Name);
			}
			else 
			{
				// Other admins are checked against the machines in their session scope, with the
				// result cached in the session.
				return AgentIsInAdminScope(agentGuid, sessionId);
			}
		}

		/// <summary>
		/// The session caches a single agent id and its result. A check for a different agent
		/// queries again and replaces the cached entry.
		/// </summary>
		public static bool AgentIsInAdminScope(string agentGuid, int sessionId)
		{
			// check the session for a cached flag
			int? result;
			System.Web.SessionState.HttpSessionState session = HttpContext.Current.Session;
			// Once the expiry time has passed, the cache is dropped and the database is queried
			// again.
			if (session["AgentIsInAdminScopeTimeout"] != null && ((DateTime)session["AgentIsInAdminScopeTimeout"]) < DateTime.Now)
			{
            	// expired
            	session.Remove("AgentIsInAdminScopeTimeout");
            	session.Remove("AgentIsInAdminScopeValue");
            	session.Remove("AgentIsInAdminScopeAgent");
            	result = GetAgentIsInAdminScopeValue(agentGuid, sessionId);
			}
			else
			{
				result = (int?) session["AgentIsInAdminScopeValue"];
				if (result == null || (session["AgentIsInAdminScopeAgent"] as string) != agentGuid)
				{
					result = GetAgentIsInAdminScopeValue(agentGuid, sessionId);
				}
			}
			
			// The expiry is set only when it is absent, so the window starts at the first check
			// and is not extended by later hits.
			if (session["AgentIsInAdminScopeTimeout"] == null) 
			{
				// set the timeout
				session["AgentIsInAdminScopeTimeout"] = DateTime.Now.AddMinutes(Params.AgentIsInAdminScopeTimeout);
			}

			// if we already verified it, just return it
			return (((int)result) > 0);
		}

		private static int GetAgentIsInAdminScopeValue(string agentGuid, int sessionId)
		{
			// do the actual call
			string sqlCommand = "SELECT COUNT(*) FROM [dbo].[fn_ScopedOrgMachines] (@sessionId) WHERE ID = @agentGuid";
			SqlCommand command = new SqlCommand(sqlCommand);
			command.Parameters.Add(new SqlParameter("sessionId", sessionId));
			command.Parameters.Add(new SqlParameter("agentGuid", agentGuid));
			// The count is above 0 only when the agent is among the machines scoped to the
			// session.
			Int32 result = Convert.ToInt32(GenericClient.ExecuteScalar(command));
			
			// set in cache
			HttpContext.Current.Session["AgentIsInAdminScopeValue"] = result;
			HttpContext.Current.Session["AgentIsInAdminScopeAgent"] = agentGuid;
			
			return result;
		}

		/// <summary>
		/// Get the agent IDs that the current user is allowed to access
		/// </summary>
		/// <returns>SQL subselect to be put into SELECT * FROM (sqlSubSelect)</returns>
		public static void GetSubSelectForAgentGuidsUserCanAccess(out string sqlSubSelect, out SqlParameter[] sqlParameters)
		{
			// Before version 5.9, access is determined by group name. From 5.9 on, the
			// scoped-machines function is used.
			if (VSAVersion.GetVSAVersion() < new Version(5, 9)) {
				StringCollection groupsUserCanAccess = GroupFilter.GetValidGroupIdFilterListForAdmin();
				String groupsIdList = "";
				List<SqlParameter> groupParameters = new List<SqlParameter>();
				foreach (String group in groupsUserCanAccess) {
					string parameterName = "groupName" + groupParameters.Count;
					groupsIdList += "@" + parameterName + ",";
					groupParameters.Add(new SqlParameter(parameterName, group));
				}
				// With no groups, the subselect yields a single NULL, so any IN test against it
				// matches no agent.
				if (groupsIdList.Length == 0) {
					sqlSubSelect = "(SELECT NULL)";
					sqlParameters = new SqlParameter[0];
					return;
				}

				// For example, groups "a" and "b" give "IN (@groupName0,@groupName1)". The
				// trailing comma is removed by the Substring call.
				groupsIdList = sqlSubSelect = @"(SELECT agentGuid FROM machNameTab m
										WHERE m.groupName IN (" + groupsIdList.Substring(0, groupsIdList.Length - 1) + "))";
				sqlParameters = groupParameters.ToArray();
			}
			else {
				sqlSubSelect = "(SELECT ID FROM [dbo].[fn_ScopedOrgMachines] (@sessionId))";
				sqlParameters = new SqlParameter[] {
						new SqlParameter("sessionId", VSASession.GetSessionId())
					};
			}
		}

		/// <summary>
		/// ASPX code behind calls this function right after the PessimisticConcurrency checks
		/// </summary>
		/// <param name="agentGuid"></param>
		public static void EndCurrentResponseIfUserCannotAccess(string agentGuid, bool allowEmptyGuids) 
		{
		    // Skip if this is the windows service calling the codebehind methods.
		    if (HttpContext.Current == null)
		        return;

			// An empty id ends the response only when allowEmptyGuids is false; otherwise the
			// request continues with no access check.
			if (String.IsNullOrEmpty(agentGuid)) 
			{
				if (!allowEmptyGuids) 
				{
					HttpContext.Current.Response.Write("{ \"success\": false, \"msg\": \"" + Xlate.Translate("No agent was specified") + "\" }");
					// Response.End stops the page after the JSON error is written, so the rest of
					// the code-behind does not run.
					HttpContext.Current.Response.End();
				}
			}
			else if (!UserCanAccess(agentGuid)) 
			{
				HttpContext.Current.Response.Write("{ \"success\": false, \"msg\": \"" + Xlate.Translate("You do not have rights to this agent") + "\" }");
				HttpContext.Current.Response.End();
			}
		}
	}
}
