using System;
using System.Data.SqlClient;
using System.Web;
using Pridavex.Utility.ConnectionString;
using Pridavex.Utility.Globalization;

namespace Pridavex.SB.VSAInterop.Security {
    /// <summary>
    /// This class has one single static function: UserCanAccess. This function lets you check if a specific user can access a specific function.
    /// </summary>
    public class FunctionAccess {
        #region TabId
        /// <summary>
        /// Tab ID to be used in the UserCanAccess method
        /// </summary>
        public enum TabId {
            /// <summary>
            /// Live Connect
            /// </summary>
            LiveConnect = 17
        }
        #endregion

        #region FunctionId
        /// <summary>
        /// Function ID to be used in the UserCanAccess method
        /// </summary>
        public enum FunctionId {
            #region Remote Control
            /// <summary>
            /// Remote Control
            /// </summary>
            RemoteControl = 170100,
            #endregion

            #region File Manager
            /// <summary>
            /// File Manager
            /// </summary>
            FileManager = 170200,
            #endregion

            #region Registry Editor
            /// <summary>
            /// Registry Editor
            /// </summary>
            RegistryEditor = 170300,
            #endregion

            #region Chat
            /// <summary>
            /// Chat
            /// </summary>
            Chat = 170400,
            #endregion

            #region Audit Information
            
            /// <summary>
            /// Contains: MachineInfo,InstalledApps,SystemInfo,DiskVolumes,PCIAndDiskHardware,Printers
            /// </summary>
            AuditInformation = 170500,
            
            /// <summary>
            /// Machine Info
            /// </summary>
            AuditInformationMachineInfo = 170501,

            /// <summary>
            /// Installed Appss
            /// </summary>
            AuditInformationInstalledApps = 170502,

            /// <summary>
            /// System Info
            /// </summary>
            AuditInformationSystemInfo = 170503,

            /// <summary>
            /// System Info - Edit Manual Items
            /// </summary>
            AuditInformationSystemInfoEditManualItems = 170504,

            /// <summary>
            /// Disk Volumes
            /// </summary>
            AuditInformationDiskVolumes = 170505,

            /// <summary>
            /// PCI and Disk Hardware
            /// </summary>
            AuditInformationPCIAndDiskHardware = 170506,

            /// <summary>
            /// PCI and Disk Hardware - Edit Manual Items
            /// </summary>
            AuditInformationPCIAndDiskHardwareEditManualItems = 170507,

            /// <summary>
            /// Printers
            /// </summary>
            AuditInformationPrinters = 170508,
            #endregion

            #region Computer Management

            /// <summary>
            /// Contains: CommandPrompt,UsersAndGroups,Reboot
            /// </summary>
            ComputerManagement = 170600,

            /// <summary>
            /// Command Prompt
            /// </summary>
            ComputerManagementCommandPrompt = 170601,

            /// <summary>
            /// Users and Groups
            /// </summary>
            ComputerManagementUsersAndGroups = 170602,

            /// <summary>
            /// Reboot
            /// </summary>
            ComputerManagementReboot = 170603,
            #endregion

            #region Task Manager

            /// <summary>
            /// Contains: Processes,Services,Performance,Users
            /// </summary>
            TaskManager = 170700,
            
            /// <summary>
            /// Processes
            /// </summary>
            TaskManagerProcesses = 170701,
            
            /// <summary>
            /// Processes - Stop Processes
            /// </summary>
            TaskManagerProcessesStopProcesses = 170702,
            
            /// <summary>
            /// Processes - Set Priority
            /// </summary>
            TaskManagerProcessesSetProcessPriority = 170703,
            
            /// <summary>
            /// Services
            /// </summary>
            TaskManagerServices = 170704,
            
            /// <summary>
            /// Services - Start/Stop
            /// </summary>
            TaskManagerServicesStartStopServices = 170705,
            
            /// <summary>
            /// Performance
            /// </summary>
            TaskManagerPerformance = 170706,

            /// <summary>
            /// Users
            /// </summary>
            TaskManagerUsers = 170707,
            #endregion

            #region Event Viewer
            /// <summary>
            /// Event Viewer
            /// </summary>
            EventViewer = 170900,
            #endregion

            #region Agent Data

            /// <summary>
            /// Contains: PendingProcedures,AgentLogs,PatchStatus,AgentSettings,Journal,Documents
            /// </summary>
            AgentData = 170800,

            /// <summary>
            /// Pending Procedures
            /// </summary>
            AgentDataPendingProcedures = 170801,

            /// <summary>
            /// Pending Procedures - Schedule Procedures
            /// </summary>
            AgentDataPendingProceduresScheduleProcedures = 170802,

            /// <summary>
            /// Pending Procedures - Cancel procedures
            /// </summary>
            AgentDataPendingProceduresCancelProcedures = 170803,

            /// <summary>
            /// Pending Procedures - Run Procedures Now
            /// </summary>
            AgentDataPendingProceduresRunProceduresNow = 170804,

            /// <summary>
            /// Agent Logs
            /// </summary>
            AgentDataAgentLogs = 170805,

            /// <summary>
            /// Agent Logs - Alarm Log
            /// </summary>
            AgentDataAgentLogsAlarmLog = 170806,

            /// <summary>
            /// Agent Logs - Monitor Action Log
            /// </summary>
            AgentDataAgentLogsMonitorActionLog = 170807,

            /// <summary>
            /// Agent Logs - Agent Log
            /// </summary>
            AgentDataAgentLogsAgentLog = 170808,

            /// <summary>
            /// Agent Logs - Config Changes
            /// </summary>
            AgentDataAgentLogsConfigChanges = 170809,

            /// <summary>
            /// Agent Logs - Network Statistics
            /// </summary>
            AgentDataAgentLogsNetworkStatistics = 170810,

            /// <summary>
            /// Agent Logs - Script Log
            /// </summary>
            AgentDataAgentLogsScriptLog = 170811,

            /// <summary>
            /// Agent Logs - Remote Control Log
            /// </summary>
            AgentDataAgentLogsRemoteControlLog = 170812,

            /// <summary>
            /// Agent Logs - Log Monitoring
            /// </summary>
            AgentDataAgentLogsLogMonitoring = 170813,

            /// <summary>
            /// Patch Status
            /// </summary>
            AgentDataPatchStatus = 170814,

            /// <summary>
            /// Agent Settings
            /// </summary>
            AgentDataAgentSettings = 170815,

            /// <summary>
            /// Journal
            /// </summary>
            AgentDataJournal = 170816,

            /// <summary>
            /// Documents
            /// </summary>
            AgentDataDocuments = 170817,

            /// <summary>
            /// Get File
            /// </summary>
            AgentDataGetFile = 170818
            #endregion
        }
        #endregion

        /// <summary>
        /// This function checks if the user with the specified sessionId has access to the specified function on a specific tab.
        /// </summary>
        /// <param name="sessionId">The session ID. You can use Cookie:SessionId to get this.</param>
        /// <param name="tab">The tab you are in. This is used in conjunction with the function access to determine if the user has access to the function.</param>
        /// <param name="function">The function you are trying to validate. This is used in conjunction with the tab access to determine if the user has access to the function.</param>
        /// <returns>True if access is granted, false otherwise</returns>
        static public bool UserCanAccess(string sessionId, TabId tab, FunctionId function) {
			using(SqlConnection cn=(SqlConnection)ConnectionFactory.OpenDbConnection()) {
				string q="SELECT accessFlag FROM fn_GetFuncAccess(@sessionId, @tabId, @functionId)";
				SqlCommand cmd=new SqlCommand(q,cn);
				cmd.Parameters.AddWithValue("sessionId",sessionId);
				cmd.Parameters.AddWithValue("tabId",(int)tab);
				cmd.Parameters.AddWithValue("functionId",(int)function); 
				using(SqlDataReader dr=cmd.ExecuteReader()) {
					if(dr.Read()) {
						// Any positive flag grants access; zero or negative denies.
						return Convert.ToInt32(dr["accessFlag"])>0;
					}
					else {
						// No row is an error rather than a denial, so callers must handle the
						// exception separately from false.
						throw new Exception("No row returned from fn_GetFuncAccess");
					}
				}
			}
        }

        /// <summary>
        /// Checks the tab alone (a negative function id) and ends the current response as EndCurrentResponseIfUserCannotAccess(int, TabId, FunctionId) does.
        /// </summary>
        static public void EndCurrentResponseIfUserCannotAccess(int sessionId, TabId tab) {
            EndCurrentResponseIfUserCannotAccess(sessionId, tab, (FunctionId)(-1));
        }

        /// <summary>
        /// Writes a JSON error and ends the current response when the session's user cannot access the function, so a page or handler stops before it does anything.
        /// </summary>
        static public void EndCurrentResponseIfUserCannotAccess(int sessionId, TabId tab, FunctionId function) {
            if(!UserCanAccess(sessionId.ToString(), tab, function)) {
                HttpContext.Current.Response.Write("{ \"success\": false, \"msg\": \"" + Xlate.Translate("You do not have rights to this function") + "\" }");
                HttpContext.Current.Response.End();
            }
        }
	}
}
