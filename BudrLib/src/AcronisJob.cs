using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

using Pridavex.SB.ServerInclude;
using Pridavex.SB.VSAInterop;
using Pridavex.SB.VSAInterop.DB;

using Pridavex.Utility.Globalization;

namespace BudrLib
{
	public class AcronisJob
	{
		protected string m_agentGuid;
		protected BackupParameters m_parameters;
		protected BackupLogEntry m_logEntry;
		private string m_auditDirectory;

		//these members are filled by ReadLatestBackupInformation()
		protected BackupType m_type = BackupType.Unknown;
		protected BackupFullOrPartial m_fullOrPartial = BackupFullOrPartial.Unknown;
		protected DateTime m_startTime = DateTime.MinValue;
		protected DateTime m_completeTime = DateTime.MinValue;
		//these members might be unused due to a failed backup
		protected int m_acronisArchiveIndex = -1;
		protected int m_lastTibIndex = -1;

		/// <summary>
		/// Lazy constructor, does not read the backup parameters.
		/// </summary>
		protected AcronisJob(string agentGuid, BackupLogEntry entry)
		{
			m_agentGuid = agentGuid;
			m_logEntry = entry;
		}

		/// <summary>
		/// Constructor that reads backup parameters from the database.
		/// </summary>
		protected AcronisJob(string agentGuid)
		{
			m_agentGuid = agentGuid;
			m_parameters = new BackupParameters(m_agentGuid);
			// Id 0 from the parameters means no backup is installed for the agent, so the job
			// cannot be built.
			if (m_parameters.Id == 0)
			{
				throw new BackupException("Reading backup job for agent that does not have backup installed");
			}
		}

		public bool Succeeded
		{
			get
			{
				// A job with no log entry never counts as succeeded.
				if (m_logEntry == null)
				{
					return false;
				}
				return m_logEntry.Status == BackupStatus.Succeeded
					|| m_logEntry.Status == BackupStatus.SucceededButIncrementalRanAsFull
					|| m_logEntry.Status == BackupStatus.SucceededButDifferentialRanAsFull;
			}
		}

		protected string AuditDirectory
		{
			get
			{
				if (m_auditDirectory == null)
				{
					// The audit path is looked up once on first use and cached for the life of the
					// job.
					Pridavex.SB.VSAInterop.Agent.AgentPath path = new Pridavex.SB.VSAInterop.Agent.AgentPath(m_agentGuid);
					m_auditDirectory = path.UserProfileAuditPath;
				}
				return m_auditDirectory;
			}
		}

		public string LogDetails
		{
			get
			{
				if (m_logEntry != null)
				{
					return m_logEntry.EntryText + " - " + m_logEntry.DetailsText;
				}
				else
				{
					return Xlate.Translate("No log details");
				}
			}
		}

		protected virtual void ReadLatestBackupInformation()
		{
			// Only status types 0 and 2 are read, and the newest completion wins; the type found
			// here also sets the backup type on the parameters.
			string sql = @"SELECT TOP 1 archiveIndex, statusType, startTime, completeTime, backupType  FROM backupStatus WHERE backupParamsId = @backupParamsId  AND (statusType=0 OR statusType=2) ORDER BY completeTime DESC";
			DataTable table = GenericClient.ExecuteDataTable(new SqlCommand(sql) { Parameters = { new SqlParameter("backupParamsId", m_parameters.Id) } });
			if (table.Rows.Count > 0)
			{
				// Any status type other than 0 counts as a folder backup.
				m_type = Convert.ToInt32(table.Rows[0]["statusType"]) == 0 ? BackupType.Volume : BackupType.Folder;
				m_parameters.SetType(m_type);
				m_startTime = Convert.ToDateTime(table.Rows[0]["startTime"]);
				m_completeTime = Convert.ToDateTime(table.Rows[0]["completeTime"]);

                switch (Convert.ToString(table.Rows[0]["backupType"]))
				{
					case "ful":
						m_fullOrPartial = BackupFullOrPartial.Full;
						break;
					case "inc":
						m_fullOrPartial = BackupFullOrPartial.Incremental;
						break;
					case "dif":
						m_fullOrPartial = BackupFullOrPartial.Differential;
						break;
					case "syn":
						m_fullOrPartial = BackupFullOrPartial.SyntheticFull;
						break;
					default:
						m_fullOrPartial = BackupFullOrPartial.Unknown;
						break;
				}
			}
			else
			{
				// Callers must expect this when no volume or folder backup has completed yet for
				// these parameters.
				throw new BackupException("Trying to read information about the last completed backup, but no backups have been completed");
			}
		}

		/// <summary>
		/// Moves the current log into the audit directory under a name stamped with the completion
		/// time, then deletes archived logs older than the oldest tib still kept.
		/// </summary>
		protected void CleanupOldLog(string backupLogFile, string logInfix)
		{
			//move the log file
			string logFileNamePrefix = m_type == BackupType.Volume ? "vol" : "folder";
			string dateFormatString = "yyyy.MM.dd_HH.mm.ss";
			string archivedLogFileName;
			if (File.Exists(backupLogFile))
			{
				archivedLogFileName = String.Format("{0}{1}Log", logFileNamePrefix, logInfix);
				// The invariant culture keeps the date stamp the same on any server locale, so the
				// regex below can read it back; the move throws if a file with that name already
				// exists.
				File.Move(backupLogFile, Path.Combine(AuditDirectory, archivedLogFileName + m_completeTime.ToString(dateFormatString, CultureInfo.InvariantCulture) + ".xml"));
			}

			//clean up logfiles from oldest tib
			DateTime dt = BackupUtilities.GetOldestTibCompleteTime(m_parameters.Id, m_type);
			if (dt > DateTime.MinValue)
			{
				//make a number of YYYYMMDDHHmmss from a DateTime
				string unformattedDateTime = dt.ToString(dateFormatString, CultureInfo.InvariantCulture);
				unformattedDateTime = unformattedDateTime.Replace(".", "");
				unformattedDateTime = unformattedDateTime.Replace("_", "");

				long oldestTibCompleteTime = 0;
				// If parsing fails the value stays 0, and then no file compares as older, so
				// nothing is deleted.
				long.TryParse(unformattedDateTime, out oldestTibCompleteTime);

				Regex regEx = new Regex(String.Format(@"{0}{1}Log(?<datepart>[\d._]+)\.xml", logFileNamePrefix, logInfix));
				List<string> logFilesToDelete = new List<string>();

				foreach (string file in Directory.GetFiles(AuditDirectory, String.Format("{0}{1}Log*.xml", logFileNamePrefix, logInfix)))
				{
					Match match = regEx.Match(Path.GetFileName(file));
					if (match.Success)
					{
						string datepart = match.Groups["datepart"].Value;
						datepart = datepart.Replace(".", "");
						datepart = datepart.Replace("_", "");

						long fileDate = 0;
						// A stamp that fails to parse gives 0, which is older than any real tib
						// time, so such a file is deleted.
						long.TryParse(datepart, out fileDate);

						// Files stamped at exactly the oldest tib time are kept.
						if (fileDate < oldestTibCompleteTime)
						{
							logFilesToDelete.Add(file);
						}
					}
				}

				// Deletion happens after the directory scan so the file list is not changed while
				// it is being built.
				foreach (string file in logFilesToDelete)
				{
					try
					{
						File.Delete(file);
					}
					catch (Exception)
					{
						//ignore deletion erros
					}
				}
			}
		}

		/// <summary>
		/// Moves the synthetic full option on after a backup: a real full re-enables it, a pending
		/// option means this run was a synthetic full and starts a new set, and anything else
		/// re-enables it.
		/// </summary>
		protected void HandleSyntheticFull()
		{
			if (m_parameters.SyntheticFullOption == SyntheticFullOption.Disabled)
			{
				//nothing to do here
				return;
			}

			// While a synthetic full is still wanted, only a real full clears the request; other
			// backup kinds leave the option unchanged.
			if (m_parameters.SyntheticFullOption == SyntheticFullOption.NextFullShouldBeSynthetic)
			{
				//this can only happen if a full or an incremental running a full ran
				if (m_fullOrPartial == BackupFullOrPartial.Full)
				{
					BackupUtilities.SetSyntheticFullOption(m_agentGuid, m_type, SyntheticFullOption.Enabled);
				}
				return;
			}

			if (m_fullOrPartial == BackupFullOrPartial.Full)
			{
				//a synthetic full should probably always be followed by an incremental, but ok, set status to enabled just in case to avoid races with active backup pairings
				BackupUtilities.SetSyntheticFullOption(m_agentGuid, m_type, SyntheticFullOption.Enabled);
				return;
			}

			//ok, it wasn't a full - maybe this was a synthetic full
			if (m_parameters.SyntheticFullOption == SyntheticFullOption.Pending)
			{
				//it was a synthetic full
				string backupSetSubDirectory = BackupUtilities.GetBackupSetSubDirectory(m_type);
				string backupLocationPath = Path.Combine(m_agentGuid, backupSetSubDirectory);
				string backupSetPath = Path.Combine(m_parameters.ImageLocation, backupLocationPath);

				// Index 1 maps to an empty suffix, so the first tib uses the bare file name
				// format; any later index is put into the name as a number.
				string oldBackupTibName = String.Format(BackupUtilities.GetBackupFileNameFormat(m_type), m_lastTibIndex == 1 ? String.Empty : (object)m_lastTibIndex);
				string oldBackupSetName = BackupUtilities.GetLatestBackupSetFolderName(m_agentGuid, m_type);

				// The new set is named from the server's local time at the moment of handling, not
				// from the backup's completion time.
				string newBackupSetName = DateTime.Now.ToString("yyyyMMdd HH.mm.ss", CultureInfo.InvariantCulture);
				string newBackupTibName = String.Format(BackupUtilities.GetBackupFileNameFormat(m_type), String.Empty);

				//we will not support adding to a tib set with an existing synthesized full because of the complexity - instead we just start a new set
				BackupUtilities.CreateNewVolBackup(m_agentGuid, newBackupSetName, m_type);

				// The delete runs first so that only one pending synthetic full row exists per
				// agent and backup type.
				string sql = "DELETE FROM backupSyntheticOptions WHERE agentGuid = @agentGuid AND bakType = @bakType";
				SqlCommand cmd = new SqlCommand(sql);
				cmd.Parameters.Add(new SqlParameter("agentGuid", m_agentGuid));
				cmd.Parameters.Add(new SqlParameter("bakType", m_type));
				GenericClient.ExecuteNonQuery(cmd);

				sql = "INSERT INTO backupSyntheticOptions (agentGuid, bakType, pathToBackups, oldSetName, oldTibName, newSetName, newTibName, pitsToInclude)  VALUES (@agentGuid, @bakType, @pathToBackups, @oldSetName, @oldTibName, @newSetName, @newTibName, @pitsToInclude)";
				cmd = new SqlCommand(sql);
				cmd.Parameters.Add(new SqlParameter("agentGuid", m_agentGuid));
				cmd.Parameters.Add(new SqlParameter("bakType", m_type));
				cmd.Parameters.Add(new SqlParameter("pathToBackups", backupSetPath));
				cmd.Parameters.Add(new SqlParameter("oldSetName", oldBackupSetName));
				cmd.Parameters.Add(new SqlParameter("oldTibName", oldBackupTibName));
				cmd.Parameters.Add(new SqlParameter("newSetName", newBackupSetName));
				cmd.Parameters.Add(new SqlParameter("newTibName", newBackupTibName));
				// The archive index read for the last backup is stored as the number of points in
				// time the synthetic full must include.
				cmd.Parameters.Add(new SqlParameter("pitsToInclude", m_acronisArchiveIndex));
				GenericClient.ExecuteNonQuery(cmd);

				//make sure old tibs are not downloaded to offsite server/client
				Dictionary<string /* clientGuid */, string /* serverGuid */> clientServerList;
				BackupUtilities.GetOffsiteServersAndClients(m_agentGuid, m_type, out clientServerList);

				foreach (KeyValuePair<string, string> kvp in clientServerList)
				{
					string clientGuid = kvp.Key;
					string serverGuid = kvp.Value;

					//does the server support synthetic fulls?
					bool offsiteServerSupportsSyntheticFulls = false;
					// Only an offsite server that reports a version matching the dotted, dashed
					// pattern, and not the placeholder version, counts as able to build synthetic
					// fulls.
					sql = "SELECT COUNT(*) FROM offsiteSrvr WHERE agentGuid = @agentGuidOfOffsiteServer AND acronisVersion LIKE '%.%-%%%%' AND acronisVersion <> '0.0-0000'";
					cmd = new SqlCommand(sql);
					cmd.Parameters.Add(new SqlParameter("agentGuidOfOffsiteServer", serverGuid));
					offsiteServerSupportsSyntheticFulls = Convert.ToInt32(GenericClient.ExecuteScalar(cmd)) >= 1;
					if (offsiteServerSupportsSyntheticFulls)
					{
						//now get an offsitytibName that is valid, i.e. not downloaded yet and not invalidated (often a synthetic full failure)
						List<string> backupSetTibNamesList = BackupUtilities.GetValidBackupSets(m_agentGuid);
						//this list contains the oldest backup set first - walk the list backwards because we want to work from the youngest set
						string offsiteBackupPathFromClientDir = null;
						// The walk stops at the first set that has a valid offsite tib, so only
						// the youngest such set decides where the offsite copy lives.
						for (int i = backupSetTibNamesList.Count - 1; i >= 0; i--)
						{
							sql = @"	SELECT TOP 1 fileName FROM offsiteContents
											WHERE
												clientAgentGuid = @clientAgentGuid
													AND
												fileName LIKE '%' + @tibFileName + '\%.tib'
													AND
												fileName NOT IN (SELECT fileName FROM invalidatedOffsiteContents)";
							cmd = new SqlCommand(sql);
							cmd.Parameters.Add(new SqlParameter("clientAgentGuid", clientGuid));
							cmd.Parameters.Add(new SqlParameter("tibFileName", backupSetTibNamesList[i]));
							string offsiteBackupSetTibFilePath = Convert.ToString(GenericClient.ExecuteScalar(cmd));
							if (!String.IsNullOrEmpty(offsiteBackupSetTibFilePath))
							{
								//this path is in form ${client}/${backuptype}/${backup server agent guid}/${backup pair agent guid}/${setname}/${tibname}
								offsiteBackupPathFromClientDir = Path.GetDirectoryName(Path.GetDirectoryName(offsiteBackupSetTibFilePath));
								// Each step is guarded because a short path runs out of parents
								// and GetDirectoryName then yields an empty string.
								if (!offsiteBackupPathFromClientDir.Equals(String.Empty))
								{
									offsiteBackupPathFromClientDir = Path.GetDirectoryName(offsiteBackupPathFromClientDir);
								}
								if (!offsiteBackupPathFromClientDir.Equals(String.Empty))
								{
									offsiteBackupPathFromClientDir = Path.GetDirectoryName(offsiteBackupPathFromClientDir);
								}
								//backup set is same place
								if (offsiteBackupPathFromClientDir == clientGuid)
								{
									offsiteBackupPathFromClientDir = String.Empty;
									break;
								}
								//backup set is elsewhere (not a subdir of the client)
								if (!offsiteBackupPathFromClientDir.StartsWith(clientGuid))
								{
									break;
								}
								// Only the part after the client guid is kept, with leading
								// separators trimmed, so it can be joined as a relative path.
								offsiteBackupPathFromClientDir = offsiteBackupPathFromClientDir.Substring(clientGuid.Length);
								offsiteBackupPathFromClientDir = offsiteBackupPathFromClientDir.TrimStart(new char[] { '\\', '/' });
								break;
							}
						}
						// Null means no offsite set was found for this client, so nothing is
						// queued for it.
						if (offsiteBackupPathFromClientDir != null)
						{
							//these are relative to the client's archive dir and should not include any guid
							string offsiteBackupPathRelativeToBackupsDir = BackupUtilities.GetOffsiteRelativeBackupSetPath(clientGuid, m_agentGuid, m_type);

							//custom offset - put this backup somewhere else than under this server
							if (offsiteBackupPathFromClientDir != String.Empty)
							{
								offsiteBackupPathRelativeToBackupsDir = Path.Combine(offsiteBackupPathFromClientDir, offsiteBackupPathRelativeToBackupsDir);
							}

							string offsiteBackupPathToNewSet = Path.Combine(offsiteBackupPathRelativeToBackupsDir, newBackupSetName);

							string missingContentsPathFromPairDir = BackupUtilities.getMissingOffsiteContentsPathFromDirectoryPath(clientGuid, m_agentGuid);
							// The same ignore list script is built and scheduled on both the
							// offsite server and the client; the flag tells each copy which side
							// it runs on.
							foreach (string agentGuidToScheduleScript in new string[] { serverGuid, clientGuid })
							{
								BudrLib.Scripts.AddToIgnoreListScript ignoreListScript = new BudrLib.Scripts.AddToIgnoreListScript(agentGuidToScheduleScript, agentGuidToScheduleScript == serverGuid, offsiteBackupPathToNewSet, null, m_agentGuid, backupSetTibNamesList, missingContentsPathFromPairDir);
								ignoreListScript.CreateScript();
								ignoreListScript.ScheduleOn(agentGuidToScheduleScript);
							}

							//note - this will trigger before the synthetic full tib is made offsite since that script doesn't run until the server uploads (in 30 seconds or so) - so the output phase either completes first or simply fails gracefully
							sql = "INSERT INTO offsiteSyntheticFullQueue (serverAgentGuid, clientAgentGuid, backupClientAgentGuid, relativePathToBackups, oldSetName, oldBackupTibName, oldBackupTibIndex, oldBackupSetPassword, newSetName, newBackupTibBaseName)  VALUES (@serverAgentGuid, @clientAgentGuid, @backupClientAgentGuid, @relativePathToBackups, @oldSetName, @oldBackupTibName, @oldBackupTibIndex, @oldBackupSetPassword, @newSetName, @newBackupTibBaseName)";
							cmd = new SqlCommand(sql);
							cmd.Parameters.Add(new SqlParameter("serverAgentGuid", serverGuid));
							cmd.Parameters.Add(new SqlParameter("clientAgentGuid", clientGuid));
							cmd.Parameters.Add(new SqlParameter("backupClientAgentGuid", m_agentGuid));
							cmd.Parameters.Add(new SqlParameter("relativePathToBackups", offsiteBackupPathRelativeToBackupsDir));
							cmd.Parameters.Add(new SqlParameter("oldSetName", oldBackupSetName));
							cmd.Parameters.Add(new SqlParameter("oldBackupTibName", oldBackupTibName));
							cmd.Parameters.Add(new SqlParameter("oldBackupTibIndex", m_acronisArchiveIndex));
							cmd.Parameters.Add(new SqlParameter("oldBackupSetPassword", m_parameters.BackupPassword));
							cmd.Parameters.Add(new SqlParameter("newSetName", newBackupSetName));
							cmd.Parameters.Add(new SqlParameter("newBackupTibBaseName", newBackupTibName));
							GenericClient.ExecuteNonQuery(cmd);
						}
					}
				}

				// The script id depends only on whether this is a volume or a folder backup.
				int budrScriptId = (int)((m_type == BackupType.Volume) ? BackupScriptIds.SyntheticFullVolumeBackup : BackupScriptIds.SyntheticFullFolderBackup);
				Pridavex.SB.VSAInterop.Scheduler.ClassicScheduler.ScheduleScript(budrScriptId, m_agentGuid, DateTime.Now);

				return;
			}

			//ok, it wasn't synthetic, and we hadn't planned a new one - go re-enable
			if (m_parameters.SyntheticFullOption != SyntheticFullOption.Enabled)
			{
				BackupUtilities.SetSyntheticFullOption(m_agentGuid, m_type, SyntheticFullOption.Enabled);
			}
		}

		/// <summary>
		/// Removes the .1 tib from the backup set, shielding any evidence from the user that a synthetic full was ever attempted.
		/// </summary>
		protected void CleanupLastBackupVolume()
		{
			//update backup volumes
			string sql = @"	DELETE FROM
									backupVol
								WHERE
									agentGuid = @agentGuid
										AND
									bakType = @bakType
										AND
									fullBakIndex = 1";
			SqlCommand cmd = new SqlCommand(sql);
			cmd.Parameters.Add(new SqlParameter("agentGuid", m_agentGuid));
			// backupVol codes a volume backup as 0 and a folder backup as 1, unlike backupStatus,
			// which uses 0 and 2.
			cmd.Parameters.Add(new SqlParameter("bakType", m_type == BackupType.Volume ? 0 : 1));
			GenericClient.ExecuteNonQuery(cmd);

			// Run after the delete, this shifts every remaining index down by one so the set again
			// starts right after index 0; index 0 itself is never changed.
			sql = @"	UPDATE
							backupVol
						SET
							fullBakIndex = fullBakIndex - 1
						WHERE
							fullBakIndex > 0
								AND
							agentGuid = @agentGuid
								AND
							bakType = @bakType";
			cmd = new SqlCommand(sql);
			cmd.Parameters.Add(new SqlParameter("agentGuid", m_agentGuid));
			cmd.Parameters.Add(new SqlParameter("bakType", m_type == BackupType.Volume ? 0 : 1));
			GenericClient.ExecuteNonQuery(cmd);

			CleanupLastBackupVolumeStatus();
		}

		/// <summary>
		/// Removes the .1 tib from the total backup set, but not from individual status entries for each pair (normally run by CleanupLastBackupVolume())
		/// </summary>
		protected void CleanupLastBackupVolumeStatus()
		{
			//update backup status
			string sql = @"	UPDATE
										backupStatus
									SET
										fullBakIndex = fullBakIndex - 1
									WHERE
										fullBakIndex > 0
											AND
										statusType = @statusType
											AND
										backupParamsId = @backupParamsId";
			// Here a folder backup is status type 2, matching the query in
			// ReadLatestBackupInformation.
			GenericClient.ExecuteNonQuery(new SqlCommand(sql) { Parameters = { new SqlParameter("backupParamsId", m_parameters.Id), new SqlParameter("statusType", m_type == BackupType.Volume ? 0 : 2) } });
		}

		/// <summary>
		/// Rewrites or adds to the log entry text to explain a failure; m_logEntry must not be
		/// null, and a reboot found later overwrites the rights message.
		/// </summary>
		protected void AnalyseFailure(DateTime startTime, DateTime completeTime, string acronisError)
		{
			if (acronisError.IndexOf("Failed to find hard disk") >= 0 || acronisError.IndexOf("Failed to find partition") >= 0)
			{

				//check for admin user - note that this just means not in users group - there may be additional rights required
				string adminUserCheckFile = Path.Combine(AuditDirectory, "adminUserCheck.txt");
				if (File.Exists(adminUserCheckFile))
				{
					using (StreamReader reader = new StreamReader(adminUserCheckFile))
					{
						string value;
						if ((value = reader.ReadLine()) != null)
						{
	                        short isAdmin;
							// Only a first line that parses as exactly 0 means the user is not an
							// admin; a missing file or any other value leaves the text as it was.
							if (short.TryParse(value, out isAdmin) && isAdmin == 0)
							{
								m_logEntry.EntryText = Xlate.Translate("User does not belong to a group allowed to run backups.");
							}
						}
					}
				}
			}

			//check for reboot
			string sql = @"SELECT COUNT(*) FROM lastReboot WHERE rebootTime > @startTime  AND rebootTime < @completeTime AND agentGuid = @agentGuid";
			SqlCommand cmd = new SqlCommand(sql);
			cmd.Parameters.Add(new SqlParameter("startTime", startTime));
			cmd.Parameters.Add(new SqlParameter("completeTime", completeTime));
			cmd.Parameters.Add(new SqlParameter("agentGuid", m_agentGuid));
			int numReboots = Convert.ToInt32(GenericClient.ExecuteScalar(cmd));
			if (numReboots >= 1)
			{
				m_logEntry.EntryText = Xlate.Translate("The machine was rebooted during the backup process.");
				return;
			}

			//log info about trueimagecrashes - 7050  (only acronis 9 and 10 send crash dumps), 7047 (acronis 11 sends crash dumps)
			sql = @"	DECLARE @TimeDiff int;
						SET @TimeDiff = DATEDIFF(hh, GETUTCDATE(), GETDATE()); 
						SELECT
							COUNT(*)
						FROM
							vNtEventLog 
						WHERE
							DATEADD(hh, @TimeDiff, eventTime) > @startTime 
								AND
							DATEADD(hh, @TimeDiff, eventTime) < @completeTime
								AND
							agentGuid = @agentGuid 
								AND
							EventMessage LIKE '%Faulting application trueimagecmd.exe%'";
			cmd = new SqlCommand(sql);
			cmd.Parameters.Add(new SqlParameter("startTime", startTime));
			cmd.Parameters.Add(new SqlParameter("completeTime", completeTime));
			cmd.Parameters.Add(new SqlParameter("agentGuid", m_agentGuid));
			int numCrashes;
			try
			{
				numCrashes = Convert.ToInt32(GenericClient.ExecuteScalar(cmd));
			}
			catch (DBException)
			{
				//this is essentially for unit tests which may not have populated the ntEventLog table with type info
				numCrashes = 0;
			}
			if (numCrashes >= 1)
			{
				m_logEntry.AddDetailsText(Xlate.Translate("The Acronis process encountered a fatal error."));
			}
		}
	}
}
