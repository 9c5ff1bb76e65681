/*
 * Static helpers run SQL against the application database, mostly on one short-lived connection
 * per call that comes from OpenConnection and is disposed by a using block. The ExecuteSql
 * overloads form a chain: a text or a CommandProvider becomes a command on that connection, which
 * then runs through a reader, an adapter or a caller's callback, and every object is disposed in
 * reverse order once the callback returns. The higher-level helpers either ride on this chain or
 * build SqlCommand objects themselves. They cover tempData rows, admin lookups, script scheduling
 * and deletion, group filters, capability checks, object security tables and agent details. The
 * class holds no fields, so helpers that call each other simply open one connection after another;
 * the session-based lookups, for instance, resolve an AdminInfo first and then query with its ID
 * or name.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using Pridavex.SB.VSAInterop;
using Pridavex.SB.VSAInterop.DBData;
using Pridavex.SB.VSAInterop.KServer;
using Pridavex.Utility.Globalization;
using Pridavex.Utility.ConnectionString;

namespace Pridavex.SB.ServerInclude
{
    /// <summary>
    /// Holds only static methods and nested types, with no instance or static fields, so calls
    /// share nothing but the database itself.
    /// </summary>
    public class DatabaseUtilities
    {
        #region Database access

        /// <summary>
        /// Receives a command that a CommandProvider built inside ExecuteSql; the command is
        /// disposed as soon as the callback returns, so it must not be kept for later.
        /// </summary>
        public delegate void CommandUser(SqlCommand cmd);
        /// <summary>
        /// Builds but does not run a command on the connection that ExecuteSql passes in, attaching
        /// any parameters; that connection is the one ExecuteSql disposes afterwards.
        /// </summary>
        public delegate SqlCommand CommandProvider(SqlConnection conn);
        /// <summary>
        /// Receives a reader positioned before the first row, so the callback calls Read itself;
        /// after it returns the reader is closed, which is why values such as RecordsAffected are
        /// copied out inside it.
        /// </summary>
        public delegate void ReaderUser(SqlDataReader reader);
        /// <summary>
        /// Receives a connection that is disposed when the callback returns or throws, so all work
        /// on it must finish inside the callback.
        /// </summary>
        public delegate void ConnectionUser(SqlConnection conn);
        /// <summary>
        /// Receives an SqlDataAdapter wrapping the provider's command; creating it runs nothing,
        /// and the query executes only when the callback fills from it.
        /// </summary>
        public delegate void AdapterUser(SqlDataAdapter dataAdapter);

        /// <summary>
        /// Each member's numeric value is what AddScriptDoneAction writes into
        /// scriptDoneAction.execCondition, so renumbering would change how stored rows read back.
        /// </summary>
        public enum ScriptDoneActionExecCondition
        {
            Success = 1,
            Fail = 2,
            Always = 3
        }
        
        /// <summary>
        /// Opens a new connection to the SQL database
        /// </summary>
        /// <returns>An SqlConnection to the Pridavex database.</returns>
        public static SqlConnection OpenConnection()
        {
            // The cast throws InvalidCastException if the factory hands back another kind of
            // connection; callers run commands on the result straight away without calling Open.
            return (SqlConnection)ConnectionFactory.OpenDbConnection();
        }
        
        [Obsolete("Use Pridavex.SB.VSAInterop.Agent.AgentName class with DisplayName or DisplayNameWithDefault")]
        public static string GetAgentDisplayName(string agentGuid)
        {
            // Passes true, so a GUID with no vAgentLabel row gives an empty string rather than a
            // message.
            return GetAgentDisplayName(agentGuid, true);
        }

        [Obsolete("Use Pridavex.SB.VSAInterop.Agent.AgentName class with DisplayName or DisplayNameWithDefault")]
        public static string GetAgentDisplayName(string agentGuid, bool useEmptyForUnknownAgent)
        {
            // Stays empty when no row matches and the caller asked for empty on an unknown agent.
            string retval = String.Empty;

            string SQL = "SELECT displayName FROM vAgentLabel " +
                            " WHERE agentGuid = @agentGuid";
            using (SqlConnection conn = OpenConnection())
            {
                SqlCommand cmd = new SqlCommand(SQL, conn);
                cmd.Parameters.Add(new SqlParameter("agentGuid", agentGuid));
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    // Only the first matching row is read; any further rows for the same GUID are
                    // ignored.
                    if (r.Read())
                    {
                        retval = (string)r["displayName"];
                    }
                    else
                    {
                        if (!useEmptyForUnknownAgent)
                        {
                            // The message replaces the empty result only when
                            // useEmptyForUnknownAgent is false, so the caller gets readable text
                            // instead of nothing.
                            retval = Xlate.Format("Unknown Agent GUID: {0}", agentGuid);
                        }
                    }
                }
            }
            return retval;
        }

        [Obsolete("Use Pridavex.SB.VSAInterop.Agent.AgentPath class")]
        public static string GetUserProfileFolderFromAgentGuid(string agentGuid)
        {
            // Kept unchanged when serverInfo has no row whose serverName appears in siteParams.
            string profileRootFolder = @"c:\pridavex\UserProfiles"; //default folder

            string SQL = "SELECT userProfiles FROM serverInfo " + 
                "WHERE serverName IN (SELECT serverName FROM siteParams)";
            using (SqlConnection conn = OpenConnection())
            {
                SqlCommand cmd = new SqlCommand(SQL, conn);
                SqlDataReader r = cmd.ExecuteReader();
                // The break after the first assignment means at most one row is read, so this loop
                // behaves like an if.
                while (r.Read())
                {
                    profileRootFolder = (string)r["userProfiles"];
                    break;
                }
                r.Close();
            }
            // The agent GUID becomes the last path segment, e.g. a root of D:\Profiles and a GUID
            // of 42 give D:\Profiles\42.
            return Path.Combine(profileRootFolder, agentGuid);
        }

        /// <summary>
        /// Gets the ID of the logged in admin
        /// </summary>
        /// <param name="sessionId">The SessionId.</param>
        /// <returns>The id of the admin. If the session is not in the database, returns 0.</returns>
        [Obsolete("Use Pridavex.SB.VSAInterop.Admin.AdminInfo.GetLoggedInAdminInfo")]
        public static int GetLoggedInAdminId(string sessionId)
        {
            // Whatever GetLoggedInAdminInfo returns, including AdminInfo.Empty for an unknown
            // session, supplies the ID, so the result is the ID that Empty carries in that case.
            AdminInfo adminInfo = GetLoggedInAdminInfo(sessionId);
            return adminInfo.ID;
        }


        /// <summary>
        /// Creates a command provider that builds an SqlCommand from the supplied text on the given connection.
        /// </summary>
        /// <param name="command">The SQL text of the command.</param>
        [Obsolete("Use Pridavex.SB.VSAInterop.DB.GenericClient instead")]
        public static CommandProvider CommandProviderFromString(string command)
        {
            // The closure captures the text, so each call of the provider builds a fresh
            // SqlCommand with that text and no parameters; values therefore cannot be bound
            // through this route.
            return new CommandProvider(delegate(SqlConnection conn) { return new SqlCommand(command, conn); });
        }


        [Obsolete("Use Pridavex.SB.VSAInterop.DB.GenericClient instead")]
        public static void ExecuteSql(ConnectionUser connUser)
        {
            using (SqlConnection conn = OpenConnection())
            {
                // The using disposes the connection whether connUser returns or throws, which is
                // why every other ExecuteSql overload ends up here.
                connUser(conn);
            }
        }

        [Obsolete("Use Pridavex.SB.VSAInterop.DB.GenericClient instead")]
        public static void ExecuteSql(CommandProvider cmdProvider, CommandUser cmdUser)
        {
            // Layers a command over the connection overload: the provider builds it, the user
            // consumes it, and the inner using disposes the command before the outer one disposes
            // the connection.
            ExecuteSql(
                delegate(SqlConnection conn)
                {
                    using (SqlCommand cmd = cmdProvider(conn))
                    {
                        cmdUser(cmd);
                    }
                }
                );
            
        }

        [Obsolete("Use Pridavex.SB.VSAInterop.DB.GenericClient instead")]
        public static void ExecuteSql(CommandProvider cmdProvider, ReaderUser readerUser)
        {
            // ExecuteReader is called even for INSERT, UPDATE or DELETE text; this is how the
            // overloads without a reader user run non-query commands, and it lets a reader user
            // read RecordsAffected.
            ExecuteSql(
                cmdProvider,
                delegate(SqlCommand cmd)
                {
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        // A null readerUser still lets the command run; its result set is simply
                        // closed unread when the using ends.
                        if (readerUser != null)
                        {
                            readerUser(reader);
                        }
                    }
                }
                );
        }

        [Obsolete("Use Pridavex.SB.VSAInterop.DB.GenericClient instead")]
        public static void ExecuteSql(CommandProvider cmdProvider, AdapterUser adapterUser)
        {
            ExecuteSql(
                cmdProvider,
                delegate(SqlCommand cmd)
                {
                    // The adapter wraps the command, and the callback decides whether and how to
                    // fill; the adapter, command and connection are disposed in that order
                    // afterwards.
                    using (SqlDataAdapter dataAdapter = new SqlDataAdapter(cmd))
                    {
                        adapterUser(dataAdapter);
                    }
                }
                );
        }

        [Obsolete("Use Pridavex.SB.VSAInterop.DB.GenericClient instead")]
        public static void ExecuteSql(string command, AdapterUser adapterUser)
        {
            // Text-only commands pass through CommandProviderFromString, so they carry no
            // SqlParameters.
            ExecuteSql(CommandProviderFromString(command), adapterUser);
        }

        /// <summary>
        /// Executes an SQL command with the provided command provider, on the database. 
        /// It does not require no reader user function to be specified. I.e. the resulting set is not processed.
        /// </summary>
        /// <param name="cmdProvider">Provides the command to execute in the database.</param>
        [Obsolete("Use Pridavex.SB.VSAInterop.DB.GenericClient instead")]
        public static void ExecuteSql(CommandProvider cmdProvider)
        {
            // The cast picks the ReaderUser overload; a bare null would fit both the ReaderUser
            // and the AdapterUser overloads and would not compile.
            ExecuteSql(cmdProvider, (ReaderUser)null);
        }

        /// <summary>
        /// Executes an SQL command, on the database. 
        /// It does not require no reader user function to be specified. I.e. the resulting set is not processed.
        /// </summary>
        /// <param name="command">The command to execute in the database.</param>
        [Obsolete("Use Pridavex.SB.VSAInterop.DB.GenericClient instead")]
        public static void ExecuteSql(string command)
        {
            // Same cast, choosing between the two string-based overloads that take a callback.
            ExecuteSql(command, (ReaderUser)null);
        }

        /// <summary>
        /// Executes an SQL command with the provided command provider, on the database. It does not require
        /// no reader user function to be specified. I.e. the resulting set is not processed.
        /// </summary>
        /// <param name="command">The command to execute in the database.</param>
        [Obsolete("Use Pridavex.SB.VSAInterop.DB.GenericClient instead")]
        public static void ExecuteSql(string command, ReaderUser readerUser)
        {
            // Wraps the text in a provider and hands off to the provider-and-reader overload, so
            // it runs through ExecuteReader like the others.
            ExecuteSql(DatabaseUtilities.CommandProviderFromString(command), readerUser);
        }

        [Obsolete("Use Pridavex.SB.VSAInterop.KServer.VSAVersion instead")]
        public static Version GetVsaVersion()
        {
            Version retval = new Version(0, 0, 0, 0);

            // The SQL unpacks one integer with integer division and modulo, two decimal digits per
            // part below the major. For example, 5010203 gives major 5, minor 501 % 100 = 1, build
            // 50102 % 100 = 2 and revision 3, so 5.1.2.3.
            ExecuteSql("SELECT VSAVersion, " +
                "VSAVersion/1000000 AS major, " +
                "VSAVersion/10000 % 100 AS minor, " +
                "VSAVersion/100 % 100 AS build, " +
                "VSAVersion % 100 AS revision " +
                "FROM siteParams", delegate(SqlDataReader r) 
            {
                if (r.Read())
                {
                    // Column 0, the packed value, is selected but skipped; GetInt32 requires the
                    // computed columns to come back as int.
                    int major = r.GetInt32(1);
                    int minor = r.GetInt32(2);
                    int build = r.GetInt32(3);
                    int revision = r.GetInt32(4);
                    retval = new Version(major, minor, build, revision);
                }
            });

            // retval was set inside the callback, which has already run by the time ExecuteSql
            // returns.
            return retval;
        }

        #region tempData table

        ///<summary>Inserts a row need by the checking for delete functionality into the database.</summary>
        ///<param name="name">The name of the temporary data.</param>
        ///<param name="value">The data need by the checking for delete functionality.</param>
        ///<param name="expiresIn">The amount of time until this data expires</param>
        [Obsolete("Use Pridavex.SB.VSAInterop.DBData.TempData instead")]
        public static void InsertTempData(string name, string value, TimeSpan expiresIn)
        {
            // The expiry is local DateTime.Now plus the span, so 30 minutes means half an hour
            // from the moment of the call; the DateTime overload does the insert.
            InsertTempData(name, value, DateTime.Now + expiresIn);
        }

        ///<summary>Inserts a row need by the checking for delete functionality into the database.</summary>
        ///<param name="name">The name of the temporary data.</param>
        ///<param name="value">The data need by the checking for delete functionality.</param>
        ///<param name="expires">The time until this data expires</param>
        [Obsolete("Use Pridavex.SB.VSAInterop.DBData.TempData instead")]
        public static void InsertTempData(string name, string value, DateTime expires)
        {
            // The anonymous method returns a command, so it binds to the CommandProvider overload,
            // which runs it through a reader and discards the result. No check for an existing row
            // with the same name is made here.
            ExecuteSql(
                delegate(SqlConnection conn)
                {
                    return
                        new SqlCommand(@"INSERT INTO
					tempData (tempName, tempValue, expireTemp)
					VALUES (@tempName, @newValue, @expireTemp)", conn)
                		{
                    		Parameters = 
                    		{
                        		new SqlParameter("tempName", name),
                        		new SqlParameter("newValue", value.Substring(0, Math.Min(TempData.MaxValueLength, value.Length))),
                        		new SqlParameter("expireTemp", expires)
                    		}
                		}
                        ;
                }
            );
        }

        ///<summary>Updates the value in the checking for delete functionality table (tempData)</summary>
        ///<param name="name">The name of the temporary data.</param>
        ///<param name="value">The data need by the checking for delete functionality.</param>
        ///<param name="expiresIn">The amount of time until this data expires</param>
        ///<returns>The number of rows affected.</returns>
        [Obsolete("Use Pridavex.SB.VSAInterop.DBData.TempData instead")]
        public static int UpdateTempData(string name, string value, TimeSpan expiresIn)
        {
            // Uses local time in the same way as the TimeSpan insert overload.
            return UpdateTempData(name, value, DateTime.Now + expiresIn);
        }

        ///<summary>Updates the value in the checking for delete functionality table (tempData)</summary>
        ///<param name="name">The name of the temporary data.</param>
        ///<param name="value">The data need by the checking for delete functionality.</param>
        ///<param name="expires">The time until this data expires</param>
        ///<returns>The number of rows affected.</returns>
        [Obsolete("Use Pridavex.SB.VSAInterop.DBData.TempData instead")]
        public static int UpdateTempData(string name, string value, DateTime expires)
        {
            // Filled from RecordsAffected, the number of rows the UPDATE changed; 0 means no row
            // has that name.
            int updated = 0;
            ExecuteSql(
                delegate(SqlConnection conn)
                {
                    return 
                        new SqlCommand(@"UPDATE tempData
					SET tempValue = @newValue, expireTemp = @expire
					WHERE tempName = @tempName", conn)
                		{
                    		Parameters = 
                    		{
                        		new SqlParameter("tempName", name),
                        		new SqlParameter("newValue", value.Substring(0, Math.Min(TempData.MaxValueLength, value.Length))),
								new SqlParameter("expire", expires)
                    		}
                		}
                        ;
                },
                delegate(SqlDataReader reader)
                {
                    // RecordsAffected is copied here because the reader is closed once the
                    // callback returns; every row with the name is updated, so two rows sharing a
                    // name give 2.
                    updated = reader.RecordsAffected;
                });

            return updated;
        }

        ///<summary>This function will insert data in the checking for delete task, first trying an update.</summary>
        ///<param name="name">The name of the task.</param>
        ///<param name="value">The checksum xml.</param>
        ///<param name="expiresIn">The amount of time until this data expires</param>
        ///<returns>True if a new row was inserted.</returns>
        [Obsolete("Use Pridavex.SB.VSAInterop.DBData.TempData instead")]
        public static bool InsertOrUpdateTempData(string name, string value, TimeSpan expiresIn)
        {
            // Converts the span to a local expiry time and defers to the DateTime overload.
            return InsertOrUpdateTempData(name, value, DateTime.Now + expiresIn);
        }

        ///<summary>This function will insert data in the checking for delete task, first trying an update.</summary>
        ///<param name="name">The name of the task.</param>
        ///<param name="value">The checksum xml.</param>
        ///<param name="expires">The time until this data expires</param>
        ///<returns>True if a new row was inserted.</returns>
        [Obsolete("Use Pridavex.SB.VSAInterop.DBData.TempData instead")]
        public static bool InsertOrUpdateTempData(string name, string value, DateTime expires)
        {
            // Tries the update first: when any row with the name exists it is rewritten and no
            // insert happens, and only a count of 0 leads to the insert. The update and the insert
            // each open their own connection, with no transaction tying them together.
            int updated = UpdateTempData(name, value, expires);
            if (updated == 0)
                InsertTempData(name, value, expires);

            // True means the insert path ran; an update that touched one or more rows, e.g. 2,
            // returns false.
            return updated == 0;
        }

        ///<summary>Gets temp data from the tempData table, returning the values.</summary>
        ///<param name="name">Name of row in the temDdata table.</param>
        ///<returns>The values of the rows with name = name</returns>
        [Obsolete("Use Pridavex.SB.VSAInterop.DBData.TempData instead")]
        public static List<string> GetTempData(string name)
        {
            // Collects every tempValue stored under the name, in the order the reader returns
            // them; an unknown name gives an empty list, never null.
            List<string> values = new List<string>();
            GetTempData(name,
                delegate(SqlDataReader reader)
                {				
    				while (reader.Read())
    				{
    					// Column 0 is the single tempValue column the SELECT returns.
    					values.Add(reader.GetString(0));
    				}
				});
            return values;
        }

        [Obsolete("Use Pridavex.SB.VSAInterop.DBData.TempData instead")]
        public static void GetTempData(string name, ReaderUser readerUser)
        {
            // The caller's callback receives the raw SELECT result and must run its own Read loop;
            // the string overload above is one such caller.
            ExecuteSql(
                delegate(SqlConnection conn)
                {                
                    return 
                        new SqlCommand(
                                "SELECT tempValue FROM tempData WHERE tempName = @name",
                                conn)
                		{
                    		Parameters = {new SqlParameter("name", name)}
                		};
                }, readerUser
                        );
        }

        [Obsolete("Use Pridavex.SB.VSAInterop.DBData.TempData instead")]
        public static int CountTempData(string name)
        {
            // Keeps 0 only if no row is read; COUNT(*) always returns one row, so an unknown name
            // reads back 0 anyway.
            int rows = 0;

            ExecuteSql(
                delegate(SqlConnection conn)
                {
                    return 
                        new SqlCommand("SELECT COUNT(*) FROM tempData WHERE tempName=@name", conn)
                		{
                    		Parameters = {new SqlParameter("name", name)}
                		};
                },
                delegate(SqlDataReader reader)
                {
    				if (reader.Read())
    				{
    					// COUNT(*) comes back as int, which GetInt32 expects.
    					rows = reader.GetInt32(0);
    				}
                }
            );

            return rows;
        }

        [Obsolete("Use Pridavex.SB.VSAInterop.DBData.TempData instead")]
        public static int DeleteTempData(string name)
        {
            // Filled from the reader's RecordsAffected: the number of rows removed, 0 when the
            // name is not present, more than 1 when several rows share it.
            int deleted = 0;
            
            ExecuteSql(
                delegate(SqlConnection conn)
                {
                    return 
                        new SqlCommand("DELETE FROM tempData WHERE tempName=@name", conn)
                		{
                    		Parameters = {new SqlParameter("name", name)}
                		}
                        ;
                },
                delegate(SqlDataReader reader)
                {
                    deleted = reader.RecordsAffected;
                }
            );

            return deleted;
        }

        #endregion

        /// <summary>
        /// Executes the command and reads the first row of the result into an AdminInfo while still having the connection open.
        /// 
        /// Use this function if you need it info and also need to peek into the resulting row.
        /// </summary>
        [Obsolete("Use a function from Pridavex.SB.VSAInterop.Admin")]
        public static AdminInfo GetAdminInfo(CommandProvider cmdProvider)
        {
            // Stays null when the command returns no rows, leaving each caller to decide what a
            // missing admin means.
            AdminInfo retval = null;
            // Only the first row is read, so the provider's SELECT must expose columns named
            // adminId, adminName and adminType, and extra rows are ignored.
            ExecuteSql(cmdProvider, delegate(SqlDataReader reader)
            {
                if (reader.Read())
                {
                    // With the LEFT JOIN an administrator with no adminIdTab row yields a NULL
                    // adminId, read as -1 (no ID, as in Empty).
                    int adminId = reader["adminId"] == DBNull.Value ? -1 : (int)reader["adminId"];
                    // ToString turns the column into text whatever its SQL type.
                    string name = reader["adminName"].ToString();
                    // adminType 2 means master
                    bool isMaster= (reader["adminType"].ToString().Equals("2"));
                    retval = new AdminInfo(adminId, name, isMaster);
                }
            });
            return retval;
        }

        /// <summary>
        /// For efficiency we recommend you use this function when you've got the sessionId of a user.
        /// Note, if none are logged in (VSA executed elsewere), it will grab the master user.
        /// For Windows edit and debug purposes. There normally is no session ID during debug.
        /// </summary>
        [Obsolete("Use Pridavex.SB.VSAInterop.Admin.GetLoggedInAdminInfo")]
        public static AdminInfo GetLoggedInAdminInfo(string sessionId)
        {
            // With no session and no debugger attached there is nothing to look up, so no query
            // runs at all.
            if(sessionId == null && !Debugger.IsAttached)
            {
                return AdminInfo.Empty;
            }

            AdminInfo retval = GetAdminInfo(delegate(SqlConnection conn)
            {
                // Base query; a WHERE clause is appended below only when the session filter
                // applies.
                string SQL = "SELECT adminId, a.adminName as adminName, a.adminType as adminType FROM administrators a LEFT OUTER JOIN adminIdTab ai on a.adminName = ai.adminName ";

                // Reaching here means sessionId is non-null or a debugger is attached. The filter
                // is dropped only for a null session under a debugger; the unfiltered join then
                // lists every administrator, and GetAdminInfo keeps whichever row comes first,
                // since there is no ORDER BY.
                bool useSessionId = !Debugger.IsAttached || sessionId != null;

                if (useSessionId)
                {
                    SQL += "WHERE sessionId = @sessionId";
                }
                SqlCommand cmd = 
                    new SqlCommand(SQL, conn);
                if (useSessionId)
                {
                    // The parameter is added only together with the WHERE clause, so the parameter
                    // list always matches the text.
                    cmd.Parameters.Add(new SqlParameter("sessionId", sessionId));
                }
            	return cmd;
            });

            // A null from GetAdminInfo, meaning no row matched the session, becomes
            // AdminInfo.Empty, so this method never returns null.
            if (retval != null)
            {
                return retval;
            }
            return AdminInfo.Empty;
        }

        /// <summary>
        /// Gets the admin info by the ID in the database rather than by the sessionId
        /// This way you don't have to have a sessionId
        /// </summary>
        [Obsolete("Use Pridavex.SB.VSAInterop.Admin.GetAdminInfoById")]
        public static AdminInfo GetAdminInfo(int adminId)
        {
            // Returns null when nothing matches. Because the WHERE tests adminId, which is NULL
            // for an administrator without an adminIdTab row, such administrators never match, so
            // this lookup never produces the -1 ID.
            return GetAdminInfo(delegate(SqlConnection conn)
            {
                string SQL = @"SELECT adminId, a.adminName, adminType
						FROM administrators a
						LEFT OUTER JOIN adminIdTab ai on a.adminName = ai.adminName
						WHERE adminId = @adminId";
                return
                    new SqlCommand(SQL, conn)
                		{
                    		Parameters = { new SqlParameter("adminId", adminId) }
                		};
                });
        }


        /// <summary>
        /// Gets the admin info by the name in the database rather than by the sessionId
        /// This way you don't have to have a sessionId
        /// </summary>
        [Obsolete("Use Pridavex.SB.VSAInterop.Admin.GetAdminInfoByName")]
        public static AdminInfo GetAdminInfo(string adminName)
        {
            // Returns null for an unknown name. The filter is on the administrators side of the
            // join, so an administrator without an adminIdTab row is still found, with ID -1.
            return GetAdminInfo(delegate(SqlConnection conn)
            {
                string SQL = @"SELECT adminId, a.adminName, adminType
						FROM administrators a
						LEFT OUTER JOIN adminIdTab ai on a.adminName = ai.adminName
						WHERE a.adminName = @adminName";
                return
                    new SqlCommand(SQL, conn)
                		{
                    		Parameters = { new SqlParameter("adminName", adminName) }
                		};
                });
        }
        
        [Obsolete("Use Pridavex.SB.Scheduler.ClassicScheduler.ScheduleScript")]
        public static void ScheduleScript(int scriptId, String agentGuid, DateTime execScriptTime)
        {
            // A null name makes the full overload look the name up from scriptId.
            ScheduleScript(null, scriptId, agentGuid, execScriptTime);
        }

        [Obsolete("Use Pridavex.SB.Scheduler.ClassicScheduler.ScheduleScript")]
        public static void ScheduleScript(string scriptName, int scriptId, String agentGuid, DateTime execScriptTime)
        {
            // All optional values are passed as null, so the full overload applies its defaults.
            ScheduleScript(scriptName, scriptId, agentGuid, execScriptTime, null, null, null, null);
        }

        [Obsolete("Use Pridavex.SB.Scheduler.ClassicScheduler.ScheduleScript")]
        public static void ScheduleScript(string scriptName, int scriptId, String agentGuid, DateTime execScriptTime, int? runCount, int? logLevel, TimeSpan? execPeriod)
        {
            // A null actionAdmin is stored as "*System*" by the full overload.
            ScheduleScript(scriptName, scriptId, agentGuid, execScriptTime, runCount, logLevel, execPeriod, null);
        }

        [Obsolete("Use Pridavex.SB.Scheduler.ClassicScheduler.ScheduleScript")]
        public static void ScheduleScript(string scriptName, int scriptId, String agentGuid, DateTime execScriptTime, int? runCount, int? logLevel, TimeSpan? execPeriod, string actionAdmin)
        {
            if (scriptName == null)
            {
                // The int scriptId widens to long, so the long overload runs and passes the text
                // form on; an unknown ID yields an empty name, which is inserted as it is.
                scriptName = GetScriptNameFromId(scriptId);
            }
            ExecuteSql(delegate(SqlConnection conn)
            {
                SqlCommand cmd = new SqlCommand(
                    @"INSERT INTO scriptAssignment
						(scriptName,   scriptId,  agentGuid,  execScriptTime,  runcount,  loglevel,  execPeriod, actionAdmin)
						VALUES
						(@scriptName, @scriptId, @agentGuid, @execScriptTime, @runCount, @logLevel, @execPeriod, @actionAdmin)", conn);

                // Defaults are runCount 1, logLevel 0 and actionAdmin "*System*". A given period
                // is stored as whole seconds, so 90 minutes becomes 5400, and the int cast
                // truncates fractions, so 1.9 seconds becomes 1.
                cmd.Parameters.AddRange(
                    new[] {
						new SqlParameter("scriptName", scriptName),
						new SqlParameter("scriptId", scriptId),
						new SqlParameter("agentGuid", agentGuid),
						new SqlParameter("execScriptTime", execScriptTime),
						new SqlParameter("runCount", runCount ?? 1),
						new SqlParameter("logLevel", logLevel ?? 0),
						// No period: 24 hours, which makes the run a one-off.
						new SqlParameter("execPeriod", execPeriod.HasValue ? (int)execPeriod.Value.TotalSeconds: 24 * 60 * 60),
                        new SqlParameter("actionAdmin", actionAdmin ?? "*System*")
					});
                return cmd;
            });
        }

        [Obsolete("Use Pridavex.SB.Scheduler.ClassicScheduler.ScheduleScriptOnKServer")]
        public static void ScheduleScriptOnKServer(string scriptName, int scriptId, DateTime execScriptTime)
        {
            // KServerGuid.Value, "123456789", is the agentGuid used for server-side scheduling;
            // RescheduleScriptOnKServer matches the same value.
            ScheduleScript(scriptName, scriptId, KServerGuid.Value, execScriptTime);
        }

        [Obsolete("Use Pridavex.SB.Scheduler.ClassicScheduler.ScheduleScriptOnKServer")]
        public static void ScheduleScriptOnKServer(string scriptName, int scriptId, DateTime execScriptTime, int? runCount, int? logLevel, TimeSpan? execPeriod)
        {
            // Leaves actionAdmin null, so the inserted row records "*System*".
            ScheduleScript(scriptName, scriptId, KServerGuid.Value, execScriptTime, runCount, logLevel, execPeriod);
        }

        [Obsolete("Use Pridavex.SB.Scheduler.ClassicScheduler.RescheduleScriptOnKServer")]
        public static void RescheduleScriptOnKServer(int scriptId, DateTime execScriptTime)
        {
            // Sets execScriptTime on every scriptAssignment row for this script that carries the
            // server-side agent GUID. When no such row exists, nothing changes and no error is
            // raised.
            ExecuteSql(delegate(SqlConnection conn)
            {
            	return
                    new SqlCommand(
						@"UPDATE scriptAssignment
							SET execScriptTime=@execScriptTime
							WHERE scriptId=@scriptId
								AND agentGuid=123456789", conn)
						{				
							Parameters =
							{	
                        		new SqlParameter("scriptId", scriptId),
                        		new SqlParameter("execScriptTime", execScriptTime)							
							}
						};
            });
        }

        [Obsolete("Do not use directly. Use Pridavex.SB.AgentProcedure.Script class")]
        public static void DeleteScriptByName(string scriptName)
        {
            // IDs are gathered first because several scriptIdTab rows may share a name, and each
            // of them is deleted in full.
            List<int> scriptIds = new List<int>();
            string SQL = @"SELECT scriptId FROM scriptIdTab WHERE scriptName = @scriptName";
            using (SqlConnection conn = OpenConnection())
            {
                SqlCommand cmd = new SqlCommand(SQL, conn);
                cmd.Parameters.Add(new SqlParameter("scriptName", scriptName));
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        scriptIds.Add((int)r["scriptId"]);
                    }
                }
            }
            // By now the reader and its connection are disposed, and each DeleteScriptById call
            // opens a connection of its own. A name with no rows deletes nothing.
            foreach (int id in scriptIds)
            {
                DeleteScriptById(id);
            }
        }

        [Obsolete("Do not use directly. Use Pridavex.SB.AgentProcedure.Script class")]
        public static void DeleteScriptById(int scriptId)
        {
            // One batch clears the script from five tables, all matched on the same @scriptId
            // parameter; no transaction is opened around it here.
            string SQL = " DELETE FROM scriptIdTab WHERE scriptId = @scriptId; " +
                " DELETE FROM scriptIf WHERE scriptId = @scriptId; " +
                " DELETE FROM scriptThenElse WHERE scriptId = @scriptId; " +
                " DELETE FROM scriptAssignment WHERE scriptId = @scriptId; " +
                " DELETE FROM scriptDoneAction WHERE scriptId = @scriptId; ";

            using (SqlConnection conn = OpenConnection())
            {
                SqlCommand cmd = new SqlCommand(SQL, conn);

                cmd.Parameters.Add(new SqlParameter("scriptId", scriptId));
                // ExecuteNonQuery is used because nothing is read back, and the affected-row count
                // is discarded.
                cmd.ExecuteNonQuery();
            }
        }

        [Obsolete("Use Pridavex.SB.VSAInterop.AgentProcedure.Script instead")]
        public static string GetScriptNameFromId(string scriptId)
        {
            // Returns an empty string, not null, when no script has that ID.
            string SQL = @"SELECT scriptName from scriptIdTab WHERE scriptId = @scriptId";
            using (SqlConnection conn = OpenConnection())
            {
                SqlCommand cmd = new SqlCommand(SQL, conn);
                // The ID is bound as a string, so the server converts it to compare with scriptId,
                // and non-numeric text fails there rather than in this method.
                cmd.Parameters.Add(new SqlParameter("scriptId", scriptId));
                string retval = String.Empty;
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        retval = (string)r["scriptName"];
                    }
                }
                return retval;
            }
        }

        [Obsolete("Use Pridavex.SB.VSAInterop.AgentProcedure.Script instead")]
        public static string GetScriptNameFromId(long scriptId)
        {
            // The long is formatted as plain decimal text before the string overload runs the
            // query.
            return GetScriptNameFromId(scriptId.ToString());
        }

        [Obsolete("Use Pridavex.SB.VSAInterop.Browser.GroupFilter.GetSelectedGroupIdFilter instead")]
        public static string GetSelectedGroupIdFilter(string sessionId)
        {
            // The admin lookup uses its own connection; the filter query below opens a second one.
            AdminInfo adminInfo = GetLoggedInAdminInfo(sessionId);

            string SQL = @"SELECT groupIdFil FROM adminMachFil WHERE adminId = @adminId";
            using (SqlConnection conn = OpenConnection())
            {
                SqlCommand cmd = new SqlCommand(SQL, conn);
                // For AdminInfo.Empty the query still runs, using the ID that Empty carries.
                cmd.Parameters.Add(new SqlParameter("adminId", adminInfo.ID));
                string retval = string.Empty;
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        // Only the first row is read; with no row the result stays an empty
                        // string.
                        retval = (string)r["groupIdFil"];
                    }
                }
                return retval;
            }
        }

        [Obsolete("Use Pridavex.SB.VSAInterop.Browser.GroupFilter.GetValidGroupIdFilterListForAdmin instead")]
        public static StringCollection GetValidGroupIdFilterListForAdmin(string sessionId)
        {
            // Resolves the session first, so a missing session yields AdminInfo.Empty and the
            // non-master path below.
            AdminInfo adminInfo = GetLoggedInAdminInfo(sessionId);
            // if the user is a master user or a normal user with group creation privileges then
            // the user can show all groups
            bool showAll = false;
            if (adminInfo.IsMaster)
                showAll = true;
            else
            {
                // TOP 1 without ORDER BY returns a single mapping row of the server's choosing,
                // and only that row is compared with "*".
                string SQL = "SELECT TOP 1 groupId FROM groupIdMap WHERE adminName = @adminName";
                using (SqlConnection conn = OpenConnection())
                {
                    SqlCommand cmdIDMap = new SqlCommand(SQL, conn);
                    cmdIDMap.Parameters.Add(new SqlParameter("adminName", adminInfo.Name));
                    using (SqlDataReader readerIDMap = cmdIDMap.ExecuteReader())
                    {
                        // HasRows plus a loop that ends in break reads at most that one row.
                        if (readerIDMap.HasRows)
                        {
                            while (readerIDMap.Read())
                            {
                                // The comparison is an exact, case-sensitive string match against
                                // "*".
                                if ("*" == (string)readerIDMap["groupId"])
                                {
                                    showAll = true;
                                }
                                break;
                            }
                        }
                    }
                }
            }

            // now get data from the database
            StringBuilder SQL2 = new StringBuilder("SELECT DISTINCT " +
											"g.groupId " +
											"FROM groupIdMap g " +
											"WHERE (g.groupId != '*') " +
											"AND (g.adminName = ");
            // A normal admin's rows are matched against the bound name. Rows whose groupId is '*'
            // are excluded in every case, so the marker never appears in the list, and DISTINCT
            // with ORDER BY lists each group once, sorted.
            if (!showAll)
            {
                SQL2.Append("@adminName");
            }
            else
            {
                // For show-all, every admin's rows match, so all mapped groups are listed once.
                SQL2.Append("g.adminName");
            }
            SQL2.Append(") ORDER BY g.groupId; ");
            using (SqlConnection conn = OpenConnection())
            {
                SqlCommand cmd = new SqlCommand(SQL2.ToString(), conn);
                // The parameter is added only when the text contains @adminName.
                if (!showAll)
                {
                    cmd.Parameters.Add(new SqlParameter("adminName", adminInfo.Name));
                }
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    // For example, an admin mapped to groups "b" and "a" gets "a" then "b"; an
                    // admin with no mappings, and no show-all, gets an empty collection.
                    StringCollection rows = new StringCollection();
                    while (reader.Read())
                    {
                        string id = (string)reader[0];
                        rows.Add(id);
                    }
                    return rows;
                }
            }
        }

        #region Function Access Functions

        [Obsolete("Use Pridavex.SB.Security.FunctionAccess.UserCanAccess class")]
        public static bool IsCapabilityAllowedForCurrentAdmin(string capabilityName, string sessionId)
        {
            // Chains session to admin ID to string ID; an unknown session falls through as the ID
            // of AdminInfo.Empty.
            return IsCapabilityAllowedForAdminId(capabilityName, GetLoggedInAdminId(sessionId));
        }

        [Obsolete("Use Pridavex.SB.Security.FunctionAccess.UserCanAccess class")]
        public static bool IsCapabilityAllowedForAdminId(string capabilityName, int adminId)
        {
            // The ID is passed on as text, to be bound as a string parameter.
            return IsCapabilityAllowedForAdminId(capabilityName, adminId.ToString());
        }

        [Obsolete("Use Pridavex.SB.Security.FunctionAccess.UserCanAccess class")]
        public static bool IsCapabilityAllowedForAdminId(string capabilityName, string adminId)
        {
            int numberOfGroupsDenied = 0;
            int numberOfGroupsAdminBelongsTo = 0;

            // The first column counts funcAccess rows for the capability's funcList id, taken from
            // one matching label via TOP 1, whose adminGroupId is one of the admin's groups. The
            // second column counts all of the admin's groups.
            string sql =
                @"SELECT COUNT(id) AS numberOfGroupsDenied, 
		(SELECT COUNT(*) FROM adminGroupAcl WHERE adminId = @adminId) AS numberOfGroupsAdminBelongsTo 
 FROM funcAccess WHERE id IN (SELECT TOP 1 id FROM funcList WHERE label = @capabilityName) 
				   AND adminGroupId IN (SELECT adminGroupId FROM adminGroupAcl WHERE adminId = @adminId);";

            // For example, an admin in 3 groups with funcAccess rows for 2 of them gives 2 < 3,
            // true, while rows for all 3 give false. An admin in no groups always gets 0 < 0,
            // false. A label absent from funcList gives 0 denials, so any admin with at least one
            // group gets true.
            using (SqlConnection conn = DatabaseUtilities.OpenConnection())
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                cmd.Parameters.Add(new SqlParameter("adminId", adminId));
                cmd.Parameters.Add(new SqlParameter("capabilityName", capabilityName));
                using (SqlDataReader sqlReader = cmd.ExecuteReader())
                {
                    // only if one row is returned, it contains correct data, otherwise ignore
                    if (sqlReader.Read())
                    {
                        // Convert.ToInt32 unboxes the count whatever numeric type the reader
                        // reports.
                        numberOfGroupsDenied = Convert.ToInt32(sqlReader["numberOfGroupsDenied"]);
                        numberOfGroupsAdminBelongsTo = Convert.ToInt32(sqlReader["numberOfGroupsAdminBelongsTo"]);
                    }
                }
            }

            // if the number of denied groups in the ACL is lower than the number of groups the user belongs to => some group must have access
            return (numberOfGroupsDenied < numberOfGroupsAdminBelongsTo);
        }
        #endregion

        #region Security Functions

        private static string ValidateTableName(string tableName)
        {
            // Table names cannot be SQL parameters, so callers concatenate them into the text.
            // This check admits only letters, digits, underscore, dot, square brackets and #, so
            // "dbo.[objSec]" passes. A name with a space, quote or semicolon throws
            // ArgumentException, as does null or empty.
            if (string.IsNullOrEmpty(tableName) || !Regex.IsMatch(tableName, @"^[A-Za-z0-9_\.\[\]#]+$"))
            {
                throw new ArgumentException("Invalid table name.", "tableName");
            }
            // Returned unchanged so the call can sit inline inside the string concatenation.
            return tableName;
        }

        [Obsolete("Use Pridavex.SB.VSAInterop.Security.ObjectAccess instead")]
        public static void DeleteSecurityEntriesForObject(string securityTable, int objectId, int objectType)
        {
            // Removes every row for this object and type, whichever admin or group each row names.
            string SQL = "DELETE FROM " + ValidateTableName(securityTable) + " WHERE (ID = @objectId AND ObjectType = @objectType)";

            using (SqlConnection conn = OpenConnection())
            {
                SqlCommand cmd = new SqlCommand(
                    SQL, conn);

                cmd.Parameters.Add(new SqlParameter("objectId", objectId));
                cmd.Parameters.Add(new SqlParameter("objectType", objectType));
                cmd.ExecuteNonQuery();
            }
        }

        [Obsolete("Use Pridavex.SB.VSAInterop.Security.ObjectAccess instead")]
        public static bool AdminHasAccessToObject(int objectId, int objectType, string securityTable, string adminId)
        {
            bool hasAccess = false;

            // Matches a row that names the admin directly or names one of the admin's groups,
            // since group IDs are stored in the same AdminID column.
            string SQL = "SELECT * FROM " + ValidateTableName(securityTable) + " WHERE ID = @objectId AND ObjectType = @objectType " + 
                " AND (AdminID = @adminId OR " +
                " AdminID IN (SELECT adminGroupId FROM adminGroupAcl WHERE adminId = @adminId))";

            using (SqlConnection conn = OpenConnection())
            {
                SqlCommand cmd = new SqlCommand(
                    SQL, conn);

                cmd.Parameters.Add(new SqlParameter("objectId", objectId));
                cmd.Parameters.Add(new SqlParameter("objectType", objectType));
                cmd.Parameters.Add(new SqlParameter("adminId", adminId));
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    // HasRows tests existence only; no row is read, so SELECT * returns columns
                    // that are never used.
                    hasAccess = reader.HasRows;
                }
            }
            return hasAccess;
        }

        [Obsolete("Use Pridavex.SB.VSAInterop.Security.ObjectAccess instead")]
        public static void RemoveTemporarySecurityEntries(string temporarySecurityTable, int tempId, int objectType)
        {
            // In the temporary table, ID holds the temporary key, which
            // TransferSecurityFromTempTable passes as the admin's numeric ID.
            string SQL = "DELETE FROM " + ValidateTableName(temporarySecurityTable) + " WHERE (ID = @tempId AND ObjectType = @objectType)";

            using (SqlConnection conn = OpenConnection())
            {
                SqlCommand cmd = new SqlCommand(SQL, conn);
                cmd.Parameters.Add(new SqlParameter("tempId", tempId));
                cmd.Parameters.Add(new SqlParameter("objectType", objectType));
                cmd.ExecuteNonQuery();
            }
        }

        [Obsolete("Use Pridavex.SB.VSAInterop.Security.ObjectAccess instead")]
        public static void TransferSecurityFromTempTable(string temporarySecurityTable, string actualSecurityTable, string objectTable, int objectType, int objectId, string adminId)
        {
            // The admin ID doubles as the key of that admin's rows in the temporary table.
            // Int32.Parse throws FormatException on non-numeric text before any connection opens.
            int tempId = Int32.Parse(adminId);
            using (SqlConnection conn = OpenConnection())
            {
                // The row flagged TempRowIsShareValues=1 carries the sharing settings; the rows
                // flagged 0 list admins or groups.
                string SQL = "SELECT ShareAll, ReadWrite FROM " + ValidateTableName(temporarySecurityTable) + " WHERE ID = @adminId AND ObjectType = @objectType AND TempRowIsShareValues=1";
                SqlCommand cmd = new SqlCommand(SQL, conn);
                cmd.Parameters.Add(new SqlParameter("adminId", tempId));
                cmd.Parameters.Add(new SqlParameter("objectType", objectType));
                // If no settings row exists, these defaults of false and 0 are still written to
                // the object below.
                bool ShareAll = false;
                int ReadWrite = 0;
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        // The bool cast expects a non-null bit column.
                        ShareAll = (bool)r["ShareAll"];
                        ReadWrite = Convert.ToInt32(r["ReadWrite"]);
                    }
                }

                //set correct permissions
                SQL = "UPDATE " + ValidateTableName(objectTable) + " SET ShareAll = @shareAll, ReadWrite = @readWrite WHERE ID = @objectId";
                // Overwrites ShareAll and ReadWrite on the object row whose ID is objectId.
                cmd = new SqlCommand(SQL, conn);
                cmd.Parameters.Add(new SqlParameter("shareAll", ShareAll));
                cmd.Parameters.Add(new SqlParameter("readWrite", ReadWrite));
                cmd.Parameters.Add(new SqlParameter("objectId", objectId));
                cmd.ExecuteNonQuery();

                //get admin list
                SQL = "SELECT AdminID from " + ValidateTableName(temporarySecurityTable) + " WHERE ID = @adminId AND ObjectType = @objectType AND TempRowIsShareValues=0";
                // Reuses the open connection; the earlier reader was disposed, so the next command
                // can run on it.
                cmd = new SqlCommand(SQL, conn);
                cmd.Parameters.Add(new SqlParameter("adminId", tempId));
                cmd.Parameters.Add(new SqlParameter("objectType", objectType));
                {
                    // All IDs are read into a list before any insert, because SqlConnection runs
                    // no other command while a reader is open on it unless MARS is enabled.
                    List<Int32> AdminIDs = new List<int>();
                    using (SqlDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            AdminIDs.Add(Convert.ToInt32(r["AdminID"]));
                        }
                    }
                    // Each listed ID becomes a row in actualSecurityTable keyed by objectId, and
                    // rows already there are left in place. After the loop,
                    // RemoveTemporarySecurityEntries deletes both kinds of temporary rows for
                    // tempId and objectType on a second connection while this one is still open.
                    for (int i = 0; i < AdminIDs.Count; i++)
                    {
                        // The name is validated and the same text rebuilt on each pass; only the
                        // adminID value changes.
                        SQL = "INSERT INTO " + ValidateTableName(actualSecurityTable) + " (ID, AdminID, ObjectType) VALUES ( @id, @adminID, @objectType)";
                        cmd = new SqlCommand(SQL, conn);
                        cmd.Parameters.Add(new SqlParameter("id", objectId));
                        cmd.Parameters.Add(new SqlParameter("adminID", AdminIDs[i]));
                        cmd.Parameters.Add(new SqlParameter("objectType", objectType));
                        cmd.ExecuteNonQuery();
                    }

                    //delete entries in temp table
                    RemoveTemporarySecurityEntries(temporarySecurityTable, tempId, objectType);
                }
            }
        }

		[Obsolete("Use Pridavex.SB.VSAInterop.Browser.ASPInterop.GetUserListWhereFromASP instead")]
        // Calls an ASP page and returns the result - result can contain a string covered userListWhere to filter objects
		public static string GetUserListWhereFromASP(string rootRelativePathToUserListWhereASP, ref Exception caughtException)
		{
			// The newer twin makes the same loopback call, with the certificate check on its own request.
			// Errors are not thrown to the caller; null plus a set caughtException signals failure, and
			// caughtException is left untouched on success.
			Exception fetchException = null;
			string retval = Pridavex.SB.VSAInterop.Browser.ASPInterop.GetUserListWhereFromASP(rootRelativePathToUserListWhereASP, ref fetchException);
			if (fetchException != null)
				caughtException = fetchException;
			return retval;
		}

        #endregion

        /// <summary>
        /// This is getting stale and should be deprecated in favor of more reliable ways of getting to the admin names.
        /// </summary>
        [Obsolete("Use Pridavex.SB.Log.AdminLog class")]
        public static void LogAdminActivity(string logEntry, AdminInfo info)
        {
            // eventTime comes from the database server's clock through CURRENT_TIMESTAMP, not from
            // this process; only info.Name is taken from the AdminInfo.
            string SQL = "INSERT INTO adminLog (adminName, eventTime, description) " +
                " VALUES (@adminName, CURRENT_TIMESTAMP, @description)";
            using (SqlConnection conn = OpenConnection())
            {
                SqlCommand cmd = new SqlCommand(SQL, conn);
                cmd.Parameters.Add(new SqlParameter("adminName", info.Name));
                cmd.Parameters.Add(new SqlParameter("description", logEntry));
                cmd.ExecuteNonQuery();
            }
        }

        [Obsolete("Use Pridavex.SB.Admin.AdminInfo.TimeZoneOffset")]
        public static int GetTimeZoneOffset(AdminInfo info)
        {
            // Reads the admin's offset in minutes from adminDefaults, matched by name rather than
            // by ID.
            string SQL = "SELECT tzMinOffset FROM adminDefaults WHERE adminName = @adminName";
            using (SqlConnection conn = OpenConnection())
            {
                SqlCommand cmd = new SqlCommand(SQL, conn);
                cmd.Parameters.Add(new SqlParameter("adminName", info.Name));
                int minOffset = 0;
                SqlDataReader r = cmd.ExecuteReader();
                // The break limits this to the first row; with no row the offset stays 0.
                while (r.Read())
                {
                    minOffset = (int)r["tzMinOffset"];
                    break;
                }
                r.Close();
                return minOffset;
            }
        }

        [Obsolete("Use Pridavex.SB.Agent.AgentCredentialUser")]
        public static string GetCredentialUser(string agentGuid, bool returnNullIfNotFound)
        {
            string SQL = "SELECT userName FROM credential WHERE agentGuid = @agentGuid";
            using (SqlConnection conn = OpenConnection())
            {
                SqlCommand cmd = new SqlCommand(SQL, conn);
                cmd.Parameters.Add(new SqlParameter("agentGuid", agentGuid));
                // The fallback is chosen up front: null or "System Account" when the agent has no
                // credential row.
                string retval = returnNullIfNotFound ? null : "System Account";
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        // Only the first credential row for the agent is used.
                        retval = (string)r["userName"];
                    }
                }
                return retval;
            }
        }

        [Obsolete("Use Pridavex.SB.VSAInterop.Agent.AgentOsInfo.IsWindows9x instead")]
        public static bool IsWindows9x(string agentGuid)
        {
            // Stays false when the agent has no userIpInfo row.
            bool retval = false;
            string SQL = @"SELECT osType FROM userIpInfo WHERE agentGuid = @agentGuid";
            using (SqlConnection conn = OpenConnection())
            {
                SqlCommand cmd = new SqlCommand(SQL, conn);
                cmd.Parameters.Add(new SqlParameter("agentGuid", agentGuid));
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        string osType = (string)r["osType"];

                        if (osType != null)
                        {
                            // "95" and "98" must match exactly, while "me" is compared after
                            // lower-casing, so "ME" and "Me" count but "98SE" does not.
                            if (osType == "95" || osType == "98" || osType.ToLower() == "me")
                            {
                                retval = true;
                            }
                        }
                    }
                }
                return retval;
            }
        }


        [Obsolete("Use Pridavex.SB.VSAInterop.AgentProcedures.Script and its callback instead")]
        public static void AddScriptDoneAction(int scriptId, string localWebPage)
        {
            // Defaults to Always; pass Success or Fail to restrict when the page is called.
            AddScriptDoneAction(scriptId, localWebPage, ScriptDoneActionExecCondition.Always);
        }

        [Obsolete("Use Pridavex.SB.VSAInterop.AgentProcedures.Script and its callback instead")]
        public static void AddScriptDoneAction(int scriptId, string localWebPage, ScriptDoneActionExecCondition execCondition)
        {
            // The method returns a command, so it binds to the CommandProvider overload and the
            // insert runs through a reader whose result is discarded.
            ExecuteSql(
                delegate(SqlConnection conn)
                {
                    // The enum is stored as its int value, so Success is written as 1, Fail as 2
                    // and Always as 3.
                    return 
                        new SqlCommand(
							@"INSERT INTO
					scriptDoneAction (scriptId, execCondition, localWebPage)
					VALUES		    (@scriptId, @execCondition, @localWebPage)", conn)
                		{
                    		Parameters = 
                    		{
                        		new SqlParameter("scriptId", scriptId),
                        		new SqlParameter("execCondition", (int)execCondition),
                        		new SqlParameter("localWebPage", localWebPage)
                    		}
                		}
                        ;
                }
            );
        }


        /// <summary>
        /// !! Deprecated !! Use Pridavex.SB.VSAInterop.Agent.AgentIPAddress !!
        /// Please note, that this function defaults the connection gateway to be equal to the agent ip, wheareas AgentIPAddress defaults it to 0.0.0.0
        /// </summary>
        [Obsolete("Use Pridavex.SB.VSAInterop.Agent.AgentIPAddress instead. Please note, that this function defaults the connection gateway to be equal to the agent ip, wheareas AgentIPAddress defaults it to 0.0.0.0")]
        public static void GetIPAndGatewayOfAgent(string agentGuid, out string ipAddress, out string ipGateway)
        {
            // Both outputs stay null when the agent has no userIpInfo row, which is how callers
            // can tell the missing-row case apart.
            ipAddress = null;
            ipGateway = null;
            string SQL = @"SELECT ISNULL(ipAddress, '0.0.0.0') AS ipAddress, ISNULL(connectionGatewayIp, ISNULL(ipAddress, '0.0.0.0')) AS connectionGatewayIp FROM userIpInfo WHERE agentGuid = @agentGuid";
            using (SqlConnection conn = OpenConnection())
            {
                SqlCommand cmd = new SqlCommand(SQL, conn);
                cmd.Parameters.Add(new SqlParameter("agentGuid", agentGuid));
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        ipAddress = (string)r["ipAddress"];
                        ipGateway = (string)r["connectionGatewayIp"];
                    }
                }
            }
        }

        [Obsolete("Use Pridavex.SB.VSAInterop.DBData.IPCountryInfo.GetCountryFromIp")]
        static public string GetCountryFromIp(string ipAddress)
        {
            // A null input returns null before any parsing or database work.
            if(ipAddress == null)
            {
                return null;
            }

            string[] ipParts = ipAddress.Split('.');

            int ip0, ip1, ip2, ip3;

            // Only dotted text with exactly four integer parts is converted; anything else, such
            // as "1.2.3" or IPv6 text, returns null without touching the database. The parts are
            // not range-checked.
            if (ipParts.Length == 4 && int.TryParse(ipParts[0], out ip0) && int.TryParse(ipParts[1], out ip1)
                && int.TryParse(ipParts[2], out ip2) && int.TryParse(ipParts[3], out ip3))
            {
                // Packs the parts in base 256; the 256L literals make the arithmetic 64-bit, since
                // the top part alone can exceed int.MaxValue. For example, parts 1, 2, 3, 4 give
                // 16777216 + 131072 + 768 + 4 = 16909060.
                long ipCombo = ip0 * 256L * 256L * 256L + ip1 * 256L * 256L + ip2 * 256L + ip3;
                using (SqlConnection conn = DatabaseUtilities.OpenConnection())
                {
                    // Finds the range row that contains the number, with both bounds inclusive.
                    string SQL = @"SELECT fullN FROM dlMaint WHERE lowIp <= @ipCombo AND highIp >= @ipCombo";
                    SqlCommand cmd = new SqlCommand(SQL, conn);
                    cmd.Parameters.Add(new SqlParameter("ipCombo", ipCombo));
                    // ExecuteScalar returns the first column of the first row, or null when no
                    // range matches.
                    string country = (string)cmd.ExecuteScalar();
                    if (country == null)
                    {
                        // With no matching range, the site's own country from siteParams is
                        // returned instead, on the same connection.
                        SQL = @"SELECT vsaCountry FROM siteParams";
                        cmd = new SqlCommand(SQL, conn);
                        country = (string)cmd.ExecuteScalar();
                    }
                    return country;
                }
            }
            return null;
        }

    #endregion
    }
}
