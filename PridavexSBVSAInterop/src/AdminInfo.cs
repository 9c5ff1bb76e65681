using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
namespace Pridavex.SB.VSAInterop {
namespace Admin {
/// <summary>
/// Summary description for AdminInfo.
/// </summary>
	
public class  AdminInfo {
		/// <summary>
		/// Sentinel instance returned whenever no admin or user can be resolved; its id of -1 is
		/// what makes IsValid false, so other code can test for it.
		/// </summary>
		public static AdminInfo Empty = new AdminInfo(-1, "", "0", "1", AccountType.StandardAdmin);
		
		//description of the 5 user types
		public enum AccountType
		{
			DisabledAdmin = 0,
			StandardAdmin = 1,
			MasterAdmin = 2,
			LocalVSAUserLogin = -1,
			RemoteVSAUserLogin = -2
		}
		//description of the three different time formatting an account can have
		public enum AdminTimePrefEnum
		{
			Browser, //set by default by omni
			VSA,
			Fixed
		}
		//list of prefenrece avaliablefor WinVNC
		[Flags]public enum WinVNCPrefs {LimitTo64Colors = 0x1, DefaultToFullScreen = 0x2, ViewOnlyMode = 0x4, HideTrayIcon = 0x8};
		//list of prefenrece avaliablefor Pridavex VNC (dotnet based controler)
		[Flags]public enum KVNCPrefs {LimitTo64Colors = 0x1, DefaultToFullScreen = 0x2, ViewOnlyMode = 0x4, HideTrayIcon = 0x8};
		
		//public infomation associated with an AdminInfo object
		private string m_name; //maybe co-opted with further processing on the rev pages for RTL/LTR placement
		private string m_fullName; //full name of the admin, loaded on first use
		private string m_loginName;
		private AccountType m_accountType;
		private int m_id;
		private string m_sessionScope;
		private string m_partitionId;
		/// <summary>
		/// The nullable fields are per-instance caches: null means not yet loaded, so each database
		/// lookup runs at most once per object.
		/// </summary>
		private int? m_tzMinOffset;
		private int? m_tzMinOffsetFromUTC;
		private AdminTimePrefEnum? m_adminTimePref;
		private bool? m_timeFormat24;
		private int? m_currentGroupId;
		private WinVNCPrefs m_winVNCPreferences;
		private KVNCPrefs m_KVNCPreferences;
		private bool m_loadedRemoteControlPreferences;

		public AdminInfo(int id, string name, string sessionScope, string partitionId, AccountType accountType)
		{
			m_id = id;
			m_name = name;
			
			m_sessionScope = sessionScope;
			
			m_partitionId = partitionId;
			m_accountType = accountType;
			
		}
		
		private bool IsValid
		{
			get
			{
				return (m_id != -1);
			}
		}

		public string Name
		{
			get
			{
				return m_name;
			}
		}
        //full name--some old version are missing the column so we need to outine this workaround
		public string FullName
		{
			get
			{
				//if we did not load the full name from the db do it now (older version are missing the field and will not be loaded on the initial db access
				//this allows use to handle the older type of queries without taking extra time on querying data we already know is not ther
				if (String.IsNullOrEmpty(m_fullName))
				{
					//if the version is 5.9 or greater the fullname is first name and last name as stored in the administrators table
					//this is like written in more then one place in the pages code
					if (VSAInterop.KServer.VSAVersion.GetVSAVersion() >= new Version(5,9))
					{
						if (m_accountType == AccountType.StandardAdmin || m_accountType == AccountType.MasterAdmin)
						{
							string sql = @"SELECT firstName, lastName FROM administrators WHERE adminName = @adminName;";
							
							DataTable nameTable = DB.GenericClient.ExecuteDataTable(
								new SqlCommand(sql)
								{
									Parameters = {new SqlParameter("adminName", m_name)}
								}
							);
							if (nameTable.Rows.Count > 0)
							{
								// Trim keeps a lone first or last name from carrying a stray
								// space, and both parts empty yields an empty string, which then
								// falls back to m_name.
								m_fullName = (Convert.ToString(nameTable.Rows[0]["firstName"]) + " " + Convert.ToString(nameTable.Rows[0]["lastName"])).Trim();
							}
						}
					}
					
                    // If no full name was extracted from the DB use the m_name
					if (String.IsNullOrEmpty(m_fullName))
					{
						m_fullName = m_name;
					}
				}

				return m_fullName;
			}
		}

        // fetch the underlying VSA login name
		public string LoginName
		{
			get
			{
				if(this.IsVSAUser)
				{
					// An empty result is cached as an empty string and therefore re-queried on
					// every access until a non-empty login name is found.
					if (String.IsNullOrEmpty(m_loginName))
					{
						const string sql = "SELECT loginName FROM userLogon WHERE agentGuid = @agentGuid";

						SqlCommand cmd = new SqlCommand(sql);
						cmd.Parameters.Add(new SqlParameter("agentGuid", m_name));

						// Convert.ToString turns a missing row (null scalar) into an empty string
						// instead of throwing.
						m_loginName = Convert.ToString(DB.GenericClient.ExecuteScalar(cmd));
					}

					return m_loginName;
				}
				else
				{
					return m_name;
				}
			}
		}

        /// If the user is a system admin
		public bool IsMaster
		{
			get
			{
				return (this.m_accountType == AccountType.MasterAdmin);
			}
		}

		public bool IsVSAUser
		{
			get
			{
				return (m_accountType == AccountType.RemoteVSAUserLogin) || (m_accountType == AccountType.LocalVSAUserLogin);
			}
		}

		public AccountType AdminType
		{
			get
			{
				return m_accountType;
			}
		}

		public int ID
		{
			get
			{
				return m_id;
			}
		}

		public string SessionScope
		{
			get
			{
				return m_sessionScope;
			}
		}

		public string PartitionId
		{
			get
			{
				return m_partitionId;
			}
		}

		public int TimeZoneOffset
		{
			get
			{
				if (!m_tzMinOffset.HasValue)
				{
					if(this.IsVSAUser)
					{
						// VSA users are keyed by agent GUID held in m_name, not by admin name.
						const string sql = "SELECT ISNULL(tzMinOffset, 0) FROM userLogon WHERE agentGuid = @agentGuid";

						SqlCommand cmd = new SqlCommand(sql);
						cmd.Parameters.Add(new SqlParameter("agentGuid", m_name));

						// With no matching row the scalar is null and Convert.ToInt32 gives 0, the
						// same as a NULL column.
						m_tzMinOffset = Convert.ToInt32(DB.GenericClient.ExecuteScalar(cmd));
					}
					else
					{
						const string sql = "SELECT ISNULL(tzMinOffset, 0) FROM adminDefaults WHERE adminName = @adminName";

						SqlCommand cmd = new SqlCommand(sql);
						cmd.Parameters.Add(new SqlParameter("adminName", m_name));

						m_tzMinOffset = Convert.ToInt32(DB.GenericClient.ExecuteScalar(cmd));
					}
				}

				return m_tzMinOffset.Value;
			}
		}

		public int TimeZoneOffsetFromUTC
		{
			get
			{
				if (!m_tzMinOffsetFromUTC.HasValue)
				{
					if(this.IsVSAUser)
					{
						//assume client is at same location as VSA
						return this.TimeZoneOffset + 
                            (int)Math.Round((DateTime.UtcNow - DateTime.Now).TotalMinutes);
					}

					const string sql = "SELECT ISNULL(tzClientMinOffset, 0) FROM adminDefaults WHERE adminName = @adminName";

					SqlCommand cmd = new SqlCommand(sql);
					cmd.Parameters.Add(new SqlParameter("adminName", m_name));

					m_tzMinOffsetFromUTC = Convert.ToInt32(DB.GenericClient.ExecuteScalar(cmd));
				}

				return m_tzMinOffsetFromUTC.Value;
			}
		}

		public AdminTimePrefEnum AdminTimePref
		{
			get
			{
				if (!m_adminTimePref.HasValue)
				{
					if(this.IsVSAUser)
					{
						// Not cached; VSA users always get Browser without a query.
						return AdminTimePrefEnum.Browser;
					}

					const string sql = "SELECT ISNULL(adminTimePref, 0) FROM adminDefaults WHERE adminName = @adminName";

					SqlCommand cmd = new SqlCommand(sql);
					cmd.Parameters.Add(new SqlParameter("adminName", m_name));

                    // Enum.ToObject accepts any integer, so a stored value outside 0-2 produces an
                    // unnamed AdminTimePrefEnum value rather than an error.
                    m_adminTimePref = (AdminTimePrefEnum) Enum.ToObject(typeof(AdminTimePrefEnum), Convert.ToInt32(DB.GenericClient.ExecuteScalar(cmd)));

				}

				return m_adminTimePref.Value;
			}
		}

		public bool TimeFormat24
		{
			get
			{
				// if the calculation has not been done yet, look up the time setting in the text file on the vsa
				// the line looks like    "<% time24 = true; %>"
				if(!m_timeFormat24.HasValue)
				{
					// must be called within web object scope
					if (HttpContext.Current == null)
					{
						// Outside a request the result is false and is not cached, so a later call
						// inside a request still reads the file.
						return false;
					}

					string textFilePath = HttpContext.Current.Server.MapPath("/inc/timeFmt.txt");
					//keep open for read to keep other threads from chaning it
					using (
						System.IO.FileStream fileStream =
							System.IO.File.Open(textFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read,
										 System.IO.FileShare.ReadWrite))
					{
						using (System.IO.StreamReader reader = new System.IO.StreamReader(fileStream))
						{
							//only need the first line
							string timeFmtLine = reader.ReadLine();
							//should read <% time24 = true; %> or <% time24 = false; %>
							//note use of other characters in clasess insures that it at least looks like what is expected
							Regex expr = new Regex(@"\<\% time24 = (?<trueOrFalse>true|false)\; \%\>");
							// An empty file makes ReadLine return null, which counts as no match.
							Match match = expr.Match(timeFmtLine ?? "");
							if(match.Success && !String.IsNullOrEmpty(match.Groups["trueOrFalse"].Value))
							{
								m_timeFormat24  = (match.Groups["trueOrFalse"].Value == "true");
							}
							else
							{
								//default for timeFmt.txt
								m_timeFormat24 = false;
							}
						}
					}
				}
				return m_timeFormat24.Value;
			}
		}
		
		public string DateTimeFormatString
		{
			get
			{
				StringBuilder csb = new StringBuilder();
				// Example: 24-hour gives "H:mm:ss dd-MMM-yy", 12-hour gives "h:mm:ss tt
				// dd-MMM-yy".
				csb.Append(TimeFormat24 ? "H" : "h");
				csb.Append(":mm:ss ");
				if (!TimeFormat24)
					csb.Append("tt ");
				csb.Append("dd-MMM-yy");
				
				return csb.ToString();
			}
		}

		public string DateTimeFormatStringForExt
		{
			get
			{
				StringBuilder csb = new StringBuilder();
				// These are not .NET format tokens; the "ForExt" strings use G/g, i, s, a, d, M, y
				// style letters. Example: 24-hour gives "G:i:s d-M-y".
				csb.Append(TimeFormat24 ? "G" : "g");
				csb.Append(":i:s ");
				if (!TimeFormat24)
					csb.Append("a ");
				csb.Append("d-M-y");

				return csb.ToString();
			}
		}
		public string ShortTimeFormatStringForExt
		{
			get
			{
				StringBuilder csb = new StringBuilder();
				csb.Append(TimeFormat24 ? "G" : "g");
				// The trailing space is kept in both cases, e.g. "G:i " for 24-hour and "g:i a "
				// for 12-hour.
				csb.Append(":i ");
				if (!TimeFormat24)
					csb.Append("a ");

				return csb.ToString();
			}
		}

		public int CurrentGroupId
		{
			get
			{
				if (!m_currentGroupId.HasValue)
				{
					const string sql = "SELECT adminGroupId FROM appSession WHERE appSessionId = @appSessionId";

					SqlCommand cmd = new SqlCommand(sql);
					cmd.Parameters.AddWithValue("appSessionId", VSASession.GetSessionId());

					// A missing session row gives 0 through Convert.ToInt32(null).
					m_currentGroupId = Convert.ToInt32(DB.GenericClient.ExecuteScalar(cmd));
				}

				return m_currentGroupId.Value;
			}
		}

		
		public WinVNCPrefs WinVNCPreferences
		{
			get
			{
				LoadRemoteControlPreferences();

				return m_winVNCPreferences;
			}
		}

	
		public KVNCPrefs KVNCPreferences
		{
			get
			{
				LoadRemoteControlPreferences();

				return m_KVNCPreferences;
			}
		}

		
		private void LoadRemoteControlPreferences()
		{
			if (!m_loadedRemoteControlPreferences)
			{
				const string sql = @"SELECT TOP 1
										ISNULL(vncFlags,0) AS vncFlags,
										ISNULL(kVncFlags,0) AS kVncFlags
									FROM adminDefaults
									WHERE adminName = @adminName";

				SqlCommand cmd = new SqlCommand(sql);
				cmd.Parameters.AddWithValue("adminName", this.Name);

				DataTable dt = DB.GenericClient.ExecuteDataTable(cmd);

				// With no adminDefaults row both preference sets stay at 0 (no flags), and the
				// flag is still set so the query is not retried.
				if (dt.Rows.Count > 0)
				{
					m_winVNCPreferences = (WinVNCPrefs) (int) dt.Rows[0]["vncFlags"];
					// The unboxing casts require the columns to come back as int; any other SQL
					// type throws InvalidCastException.
					m_KVNCPreferences = (KVNCPrefs) (int) dt.Rows[0]["kvncFlags"];
				}

				m_loadedRemoteControlPreferences = true;
			}
		}
		
		//methods for generating new admin objects
		public static AdminInfo GetLoggedInAdminInfo()
		{
			return GetLoggedInAdminInfo(VSASession.GetSessionId());
		}
		public static AdminInfo GetLoggedInAdminInfo(long sessionId)
		{
			// "0" in test environment - this should not happen on a production VSA
			if (sessionId == 0 && !Debugger.IsAttached)
			{
				return AdminInfo.Empty;
			}
			
			// fetch the super user or user first
			string sql; 
			if (VSAInterop.KServer.VSAVersion.GetVSAVersion() >= new Version(5,9))
			{
				// the appSession contains the session scope but only in v5.9+
				// the partition scope is also on the appSession in v5.9+
				// When this is executed the VSA is logged in using the superman user VSA user account
				sql = @"	SELECT s.adminId, a.adminName, a.adminType, a.lastAdminScopeStr, s.partitionStr
							FROM appSession s
							LEFT OUTER JOIN adminIdTab ai ON s.adminId = ai.adminId
							LEFT OUTER JOIN administrators a ON a.adminName = ai.adminName";
			}
			else
			{
				//logged in using the superman user VSA user account
				sql = @"	SELECT ai.adminId, a.adminName, a.adminType
							FROM administrators a 
							LEFT OUTER JOIN adminIdTab ai ON a.adminName = ai.adminName";
			}
			// The WHERE clause and its parameter must be added under the same condition, or the
			// command would have a missing or unused @sessionId.
			if (!Debugger.IsAttached || sessionId != 0)
			{
				// in the test environment there is no session established so gets first agent
				if (VSAInterop.KServer.VSAVersion.GetVSAVersion() >= new Version(5,9))
				{
					sql += " WHERE s.appSessionId = @sessionId";
				}
				else
				{
					sql += " WHERE sessionId = @sessionId";
				}
			}

			SqlCommand cmd = new SqlCommand(sql);
			if (!Debugger.IsAttached || sessionId != 0)
			{
				cmd.Parameters.Add(new SqlParameter("sessionId", sessionId));
			}
			
			//if it is an admin account use the information
			string partitionId;
			// partitionId is taken from the admin query and reused for a VSA user below; when the
			// admin query returns no row it stays null.
			AdminInfo info = GetAdminInfoFromQuery(cmd, out partitionId);
			if (info.IsValid)
			{
				return info;
			}
			
			// check for a VSA user login
			// the adminIdTab & administrators tables are not used
			sql = @"SELECT CONVERT(varchar(26), agentGuid) AS agentGuidStr, logonId
						FROM userLogon WHERE sessionId = @sessionId";
			cmd = new SqlCommand(sql);
			// This query always filters by sessionId, even with a debugger attached and a zero id.
			cmd.Parameters.Add(new SqlParameter("sessionId", sessionId));

			DataTable dt = DB.GenericClient.ExecuteDataTable(cmd);
			if (dt.Rows.Count > 0)
			{
				DataRow row = dt.Rows[0];

				// two types exist--local and remote(managed by another VSA)
				string agentGuid = Convert.ToString(row["agentGuidStr"]);

				// Example: GUID text "12" doubles to "1212", and the char codes 49+50+49+50 = 198
				// give id -198.
				int id = GenerateFakeAdminIdFromGuid(agentGuid);

				// A logonId of "icon" marks a local login; any other value, including NULL, is
				// treated as remote.
				bool local = ("icon" == Convert.ToString(row["logonId"]));

                return new AdminInfo(id, agentGuid, null, partitionId, (local ? AccountType.LocalVSAUserLogin : AccountType.RemoteVSAUserLogin));
			
			}

			return AdminInfo.Empty;
		}


		protected static int GenerateFakeAdminIdFromGuid(string agentGuid)
		{
			//duplicates calculation in vsa omni v2\vsashared\VSAUser.vb
			string s = agentGuid + agentGuid;
			// use a minus sign so guid-based admin ids differ from 'real' admin ids
			int id = 0;
			// The sum is unchecked, so a very long input would wrap around silently; 26-character
			// GUID strings stay far below that.
			for (int i = 0; i < s.Length; i++)
			{
				id += s[i];
			}
			return -1 * id;
		}

		public static AdminInfo GetAdminInfoById(int adminId)
		{
			string sql; 
			if (VSAInterop.KServer.VSAVersion.GetVSAVersion() >= new Version(5,9))
			{
				sql = @"	SELECT ai.adminId, a.adminName, adminType, a.lastAdminScopeStr, a.partitionStr
							FROM administrators a
							LEFT OUTER JOIN adminIdTab ai on a.adminName = ai.adminName
							WHERE adminId = @adminId";
			}
			else
			{
				sql = @"	SELECT ai.adminId, a.adminName, adminType
							FROM administrators a
							LEFT OUTER JOIN adminIdTab ai on a.adminName = ai.adminName
							WHERE adminId = @adminId";
			}

			return GetAdminInfoFromQuery(
				new SqlCommand(sql)
				{
					Parameters = {new SqlParameter("adminId", adminId)}
				}
			);
		}

		
		public static AdminInfo GetAdminInfoByName(string adminName)
		{
			string sql; // we don't save the session scope in older versions
			if (VSAInterop.KServer.VSAVersion.GetVSAVersion() >= new Version(5,9))
			{
				sql = @"	SELECT ai.adminId, a.adminName, a.adminType, a.lastAdminScopeStr, a.partitionStr
							FROM administrators a
							LEFT OUTER JOIN adminIdTab ai on a.adminName = ai.adminName
							WHERE a.adminName = @adminName";
			}
			else
			{
				sql = @"	SELECT ai.adminId, a.adminName, a.adminType
							FROM administrators a
							LEFT OUTER JOIN adminIdTab ai on a.adminName = ai.adminName
							WHERE a.adminName = @adminName";
			}

			return GetAdminInfoFromQuery(
				new SqlCommand(sql)
				{
					Parameters = {new SqlParameter("adminName", adminName)}
				}
			);
		}
		
		protected static AdminInfo GetAdminInfoFromQuery(SqlCommand cmd)
		{
			string partitionId;
			return GetAdminInfoFromQuery(cmd, out partitionId);
		}
		
		protected static AdminInfo GetAdminInfoFromQuery(SqlCommand cmd, out string partitionId)
		{
			// True only for versions below 5.9, which use fixed defaults instead of the scope
			// columns.
			bool olderThan59 = VSAInterop.KServer.VSAVersion.GetVSAVersion() < new Version(5,9);
			
			partitionId = null;
			
			DataTable dt = DB.GenericClient.ExecuteDataTable(cmd);
			if (dt.Rows.Count > 0)
			{
				DataRow row = dt.Rows[0];

				// Session scope was introduced with V5.9, partition scope introduced with V6
				string scope = (olderThan59 ? "0" : Convert.ToString(row["lastAdminScopeStr"]));
				partitionId =  (olderThan59 ? "1" : Convert.ToString(row["partitionStr"]));

				// A NULL adminId from the outer joins counts as 0.
				int adminId = row["adminId"] == DBNull.Value ? 0 : Convert.ToInt32(row["adminId"]);
				if (adminId == 0)
				{
					return AdminInfo.Empty;
				}

				string name = Convert.ToString(row["adminName"]);

				// Enum.Parse throws on an adminType text that is not a number or enum name;
				// unnamed numbers parse without error.
				AccountType type = (AccountType) Enum.Parse(typeof (AccountType), Convert.ToString(row["adminType"]));
				return new AdminInfo(adminId, name, scope, partitionId, type);
			}

			return AdminInfo.Empty;
		}
	}
}
}
