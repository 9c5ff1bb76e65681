using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;

namespace Pridavex.SB.VSAInterop.Agent
{
    using Admin;
    using DB;
    using KServer;

    /// <summary>
    /// AgentData provides logic for checking what the remote control settings are
    /// for a particular agent.
    /// Example use:
    /// <code>
    /// AgentData agentData = new AgentData(agentGuid);
    /// bool restrictTo64Colors = agentData.VncRestrictTo64Colors;
    /// </code>
    /// </summary>
    public class AgentData
    {
        /// <summary>
        /// Every agent can be configured (in user settings) to prohibit control from being run on it.
        /// This enum matches those bitflags.
        /// </summary>
        [Flags]
        protected enum AgentFlags
        {
            /// <summary>
            /// Only bit 1 is read here; other bits of agentFlags are ignored.
            /// </summary>
            RemoteControlAllowed = 1
        }

        /// <summary>
        /// The users table can contain a setting that indicates which application to use when remote
        /// controlling an agent. We need this knowledge when we start the viewer with a specific set
        /// of parameters. This enum identifies the 3rd party applications that VSA supports.
        /// </summary>
        public enum RemoteControlViewerType
        {
            Unselected = 0,
            WinVnc = 1,
            Radmin = 2,
            PCAnywhere = 3,
            TerminalServer = 4,
            KVNC = 5,
        }

        /// <summary>
        /// Bitflags for the remote control settings stored in the adminDefaults table.
        /// </summary>
        [Flags]
        protected enum VncAdminFlags
        {
            /// <summary>
            /// The same flag set is used for both the vncFlags and kVncFlags columns.
            /// </summary>
            RestrictTo64Colors = 1,
            FullScreen = 2,
            ViewOnly = 4,
            HideTrayIcon = 8
        }


        public AgentData(string agentGuid)
        {
            m_agentGuid = agentGuid;
        }

        /// <summary>
        /// Returns true if the agent has been configured to allow remote control.
        /// </summary>
        public bool RemoteControlEnabled
        {
            get
            {
                // Allow tasks to use admin guid
                if (m_agentGuid == KServerGuid.Value)
                {
                    return true;
                }

                // The flag test is done only for a real agent; the admin guid always counts as
                // allowed.
                return (Flags & AgentFlags.RemoteControlAllowed) == AgentFlags.RemoteControlAllowed;
            }
        }

        /// <summary>
        /// Returns true if the agent has been configured to use less than 256 colors.
        /// </summary>
        public bool VncRestrictTo64Colors
        {
            get
            {
                return (VncFlags & VncAdminFlags.RestrictTo64Colors) == VncAdminFlags.RestrictTo64Colors;
            }
        }

        /// <summary>
        /// Returns true if the agent has been configured to use less than 256 colors.
        /// </summary>
        public bool KVncRestrictTo64Colors
        {
            get
            {
                return (KVncFlags & VncAdminFlags.RestrictTo64Colors) == VncAdminFlags.RestrictTo64Colors;
            }
        }

        /// <summary>
        /// Returns the identifier for the remote control viewer that has been chosen for this
        /// agent. For example, if the agent has been configured to use KVNC instead of winvnc
        /// some other third party remote control viewer, this will return the KVNC enum value.
        /// </summary>
        public RemoteControlViewerType RemoteControlViewer
        {
            get
            {
                // The nullable fields serve as lazy caches: the first property read loads the
                // table and later reads reuse the values.
                if (m_remoteControlViewer == null)
                {
                    LoadUsersTable();
                }

                // Cannot be null here, because LoadUsersTable sets this field on both of its
                // paths.
                return (RemoteControlViewerType)m_remoteControlViewer;
            }
        }

        /// <summary>
        /// Returns true if and only if this agent should use KVNC for remote control.
        /// </summary>
        public bool UseKVNC
        {
            get
            {
                return RemoteControlViewer == RemoteControlViewerType.KVNC;
            }
        }

        /// <summary>
        /// Returns the bitflags corresponding to the agentFlags column of the users table.
        /// </summary>
        protected AgentFlags Flags
        {
            get
            {
                if (m_agentFlags == null)
                {
                    LoadUsersTable();
                }

                return (AgentFlags)m_agentFlags;
            }
        }

        /// <summary>
        /// Returns the bitflags corresponding to the vncFlags column of the adminDefaults table.
        /// </summary>
        protected VncAdminFlags VncFlags
        {
            get
            {
                if (m_vncFlags == null)
                {
                    LoadAdminDefaultsTable();
                }

                return (VncAdminFlags)m_vncFlags;
            }
        }

        /// <summary>
        /// Returns the bitflags corresponding to the kVncFlags column of the adminDefaults table.
        /// </summary>
        protected VncAdminFlags KVncFlags
        {
            get
            {
                if (m_kVncFlags == null)
                {
                    LoadAdminDefaultsTable();
                }

                return (VncAdminFlags)m_kVncFlags;
            }
        }

        /// <summary>
        /// Returns the HelpDesk feature 'Ticket to:' email address field from the agent's
        /// associated machine group record. The Ticket-to email address is used as a default
        /// sender for tickets.
        /// </summary>
        public string AdminContactEmail
        {
            get
            {
                if (m_adminContactEmail == null)
                {
                    LoadUsersTable();
                }

                return m_adminContactEmail;
            }
        }

        /// <summary>
        /// Returns true if the agent has been suspended.
        /// </summary>
        public bool AgentSuspended
        {
            get
            {
                // When no users row exists, LoadUsersTable leaves this field null, so each read
                // queries again, and the result is false because Convert.ToInt32(null) is 0.
                if (m_agentSuspended == null)
                {
                    LoadUsersTable();
                }

                return Convert.ToInt32(m_agentSuspended) == 1;
            }
        }

        /// <summary>
        /// Fills every users-derived field in one query, so reading any one of them also caches the
        /// others.
        /// </summary>
        protected void LoadUsersTable()
        {
            String sqlSelect = @"
				SELECT
					ISNULL(agentFlags, 0) AS agentFlags,
					ISNULL(adminContact, '') AS adminContact,
					ISNULL(remoteControl, 0) AS remoteControl,
					ISNULL(suspendAgent, 0) as suspendAgent
				FROM users
				WHERE agentGuid = @agentGuid";

            SqlCommand selectCommand = new SqlCommand(sqlSelect);
            selectCommand.Parameters.Add(new SqlParameter("agentGuid", m_agentGuid));
            DataTable users = GenericClient.ExecuteDataTable(selectCommand);

            if (users.Rows.Count > 0)
            {
                DataRow user = users.Rows[0];
                m_agentFlags = (AgentFlags)Convert.ToInt32(user["agentFlags"]);

                // If admin contact is NULL, then it's still an empty string.
                if (user["adminContact"] == DBNull.Value)
                {
                    // With ISNULL in the query, this branch is only a fallback; a null column
                    // already arrives as an empty string.
                    m_adminContactEmail = String.Empty;
                }
                else
                {
                    m_adminContactEmail = Convert.ToString(user["adminContact"]);
                }

                m_agentSuspended = Convert.ToInt32(user["suspendAgent"]);
                m_remoteControlViewer = (RemoteControlViewerType)Convert.ToInt32(user["remoteControl"]);
            }
            else
            {
                // An unknown agent gets no flags, an empty contact and no viewer, which makes
                // RemoteControlEnabled false.
                m_agentFlags = 0;
                m_adminContactEmail = String.Empty;
                m_remoteControlViewer = RemoteControlViewerType.Unselected;
            }
        }

        protected void LoadAdminDefaultsTable()
        {
            // The VNC settings come from the logged-in admin's defaults, not from the agent, so
            // two admins can see different values for the same agent.
            AdminInfo admin = AdminInfo.GetLoggedInAdminInfo();

            String sqlSelect = @"
				SELECT
					ISNULL(vncFlags, 0) AS vncFlags,
					ISNULL(kVncFlags, 0) as kVncFlags
				FROM adminDefaults
				WHERE adminName = @adminName";

            SqlCommand selectCommand = new SqlCommand(sqlSelect);
            selectCommand.Parameters.Add(new SqlParameter("adminName", admin.Name));
            DataTable adminDefaults = GenericClient.ExecuteDataTable(selectCommand);

            if (adminDefaults.Rows.Count > 0)
            {
                DataRow adminDefault = adminDefaults.Rows[0];
                m_vncFlags = (VncAdminFlags)Convert.ToInt32(adminDefault["vncFlags"]);
                m_kVncFlags = (VncAdminFlags)Convert.ToInt32(adminDefault["kVncFlags"]);
                return;
            }

            // An admin with no adminDefaults row gets all VNC options cleared.
            m_vncFlags = 0;
            m_kVncFlags = 0;
        }

        private string m_agentGuid;
        private RemoteControlViewerType? m_remoteControlViewer;
        private AgentFlags? m_agentFlags;
        private VncAdminFlags? m_vncFlags;
        private VncAdminFlags? m_kVncFlags;
        private string m_adminContactEmail;
        private int? m_agentSuspended;
    }
}
