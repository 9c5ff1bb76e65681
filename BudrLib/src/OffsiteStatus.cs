using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Pridavex.Utility;
using Pridavex.Utility.Globalization;
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.DB;
using Pridavex.SB.VSAInterop.Security;
using Pridavex.SB.ServerInclude;
using BudrLib.Scripts;

namespace BudrLib
{
	public class OffsiteStatus
	{
		/// <summary>
		/// Set only after both ALTERs succeed. A failure is swallowed and retried on the next call.
		/// </summary>
		private static bool s_checkedColumns = false;
		// This checks to make sure all of the columns that got added since the first release
		// have already been updated.  It doesn't look at the versions.xml, since it'll be already
		// updated if the user is running the side by side, and the first release didn't have
		// version information in the versions.xml.
		static void CheckForColumns()
		{
			if (!s_checkedColumns)
			{
				try
				{
					string sqlCode = @"IF N'backupClientAgentGuid' NOT IN 
									(SELECT name FROM syscolumns where id = object_id(N'offsiteContents')) 
									BEGIN 
										ALTER TABLE offsiteContents ADD backupClientAgentGuid numeric(26,0) NULL 
									END";
					SqlCommand sqlQueryObj = new SqlCommand(sqlCode);
					GenericClient.ExecuteNonQuery(sqlQueryObj);

					sqlCode = @"IF N'fileType' NOT IN 
							(SELECT name FROM syscolumns where id = object_id(N'offsiteContents')) 
							BEGIN 
								ALTER TABLE offsiteContents ADD fileType nvarchar(5) NULL
							END";
					sqlQueryObj = new SqlCommand(sqlCode);
					GenericClient.ExecuteNonQuery(sqlQueryObj);

					s_checkedColumns = true;
				}
				catch (Exception)
				{
				}
			}
		}

		#region Upload & Processing

		public static string UpdateStatus(System.Web.HttpRequest request)
		{
			CheckForColumns();

			// Exactly one uploaded file is required. None or several are rejected.
			if (request.Files.Count != 1)
			{
				return "No status was uploaded";
			}

			// CURL 7.15.0 sends "curl" in it's header generically - have to accept anything that starts with that
			// rather than an exact match, which would normally be a better action.
			if (request.UserAgent == null || request.UserAgent.IndexOf("curl") < 0)
			{
				// This should never happen under normal circumstances.
				return "Status not updated due to invalid access";
			}

			string clientAgentGuidStr = request.QueryString["AgentGuid"];
			AgentIPAddress agentIpAddress = new AgentIPAddress(clientAgentGuidStr);
			//If this ip address doesn't match what we're expecting, chuck it.
			//again not where we're actually expecting the normal user to ever hit this.
			if (agentIpAddress.IPAddress != request.ServerVariables["REMOTE_ADDR"]
				&& agentIpAddress.ConnectionGatewayIp != request.ServerVariables["REMOTE_ADDR"])
			{
				return String.Format("Status not updated due to invalid sources - For agent {3} expected {0} or {1} but got {2}",
					agentIpAddress.IPAddress, agentIpAddress.ConnectionGatewayIp, request.ServerVariables["REMOTE_ADDR"], 
					clientAgentGuidStr);
			}

			string serverAgentGuidStr = BackupUtilities.GetOffsiteServerGuidFromOffsiteClientGuid(clientAgentGuidStr);
			// Empty (no offsiteClient row) means this client has no offsite server on record, so there
			// is nowhere to file its contents.
			if (String.IsNullOrEmpty(serverAgentGuidStr))
			{
				return "Status not updated since client has no associated server";
			}

			UpdateStatusOfAgent(serverAgentGuidStr, clientAgentGuidStr, request.Files[0].InputStream);

			return "Status has been updated";
		}

		private static void UpdateStatusOfAgent(string serverAgentGuid, string clientAgentGuid, System.IO.Stream updateStream)
		{
			System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
			// With no resolver, external DTDs and entities in the uploaded XML are not fetched.
			xmlDoc.XmlResolver = null;
			xmlDoc.Load(updateStream);

			List<ReplicatedFile> completedFiles;
			List<ReplicatedFile> incompleteFiles;
			Nullable<int> errorCode;
			ParseFileList(xmlDoc, clientAgentGuid, out completedFiles, out incompleteFiles, out errorCode);

			using (SqlConnection sqlconn = DatabaseUtilities.OpenConnection())
			{
				using (SqlTransaction txn = sqlconn.BeginTransaction())
				{
					string sqlCode;
					SqlCommand sqlobj;

					// If the status update checkin had an error code (other than locked files that still came with a listing),
					// it's an error - so record it directly and bail out.
					if (errorCode != null
						&& (errorCode != (int)OffsiteReplicationErrors.LockedFile || (completedFiles.Count == 0 && incompleteFiles.Count == 0)))
					{
						// Error trying to determine the remaining bytes; set bytes remaining to that error code.
						sqlCode = "UPDATE offsiteClient SET bytesRemaining = @errorCode, lastRemainingCheck = CURRENT_TIMESTAMP WHERE agentGuid = @clientAgentGuid";
						sqlobj = new SqlCommand(sqlCode, sqlconn, txn);
						sqlobj.Parameters.Add(new SqlParameter("errorCode", errorCode.Value));
						sqlobj.Parameters.Add(new SqlParameter("clientAgentGuid", clientAgentGuid));
						sqlobj.ExecuteNonQuery();
						txn.Commit();
						return;
					}

					//ingest the file listing
					sqlCode = @"
								DELETE
									FROM
									offsiteContents
									WHERE
										clientAgentGuid = @clientAgentGuid
											AND
										((fileName NOT LIKE '%volBackup.tib'
											AND
										fileName NOT LIKE '%folderBackup.tib')
											OR
										bytesRemainingToUpload IS NOT NULL)";
					sqlobj = new SqlCommand(sqlCode, sqlconn, txn);
					sqlobj.Parameters.Add(new SqlParameter("clientAgentGuid", clientAgentGuid));
					sqlobj.ExecuteNonQuery();

					foreach (ReplicatedFile r in completedFiles)
					{
						sqlCode = @"INSERT INTO offsiteContents (serverAgentGuid, clientAgentGuid, backupClientAgentGuid, fileName, bytesRemainingToUpload, fileType)
									  VALUES (@serverAgentGuid, @clientAgentGuid, @backupClientAgentGuid, @fileName, 0, @fileType)";
						sqlobj = new SqlCommand(sqlCode, sqlconn, txn);
						sqlobj.Parameters.Add(new SqlParameter("serverAgentGuid", serverAgentGuid));
						sqlobj.Parameters.Add(new SqlParameter("clientAgentGuid", clientAgentGuid));
						sqlobj.Parameters.Add(new SqlParameter("backupClientAgentGuid", r.backupClientAgentGuid ?? (object)DBNull.Value));
						sqlobj.Parameters.Add(new SqlParameter("fileName", r.filePath));
						sqlobj.Parameters.Add(new SqlParameter("fileType", r.fileType ?? (object)DBNull.Value));
						sqlobj.ExecuteNonQuery();
					}

					long totalBytesRemaining = 0;
					foreach (ReplicatedFile r in incompleteFiles)
					{
						sqlCode = @"INSERT INTO offsiteContents (serverAgentGuid, clientAgentGuid, backupClientAgentGuid, fileName, bytesRemainingToUpload, fileType)
									  VALUES (@serverAgentGuid, @clientAgentGuid, @backupClientAgentGuid, @fileName, @bytesRemainingToUpload, @fileType)";
						sqlobj = new SqlCommand(sqlCode, sqlconn, txn);
						sqlobj.Parameters.Add(new SqlParameter("serverAgentGuid", serverAgentGuid));
						sqlobj.Parameters.Add(new SqlParameter("clientAgentGuid", clientAgentGuid));
						sqlobj.Parameters.Add(new SqlParameter("backupClientAgentGuid", r.backupClientAgentGuid ?? (object)DBNull.Value));
						sqlobj.Parameters.Add(new SqlParameter("fileName", r.filePath));
						sqlobj.Parameters.Add(new SqlParameter("bytesRemainingToUpload", r.fileSize));
						sqlobj.Parameters.Add(new SqlParameter("fileType", r.fileType ?? (object)DBNull.Value));
						totalBytesRemaining += r.fileSize;
						sqlobj.ExecuteNonQuery();
					}

					sqlCode = "UPDATE offsiteClient SET bytesRemaining = @totalBytesRemaining, lastRemainingCheck = CURRENT_TIMESTAMP WHERE agentGuid = @clientAgentGuid";
					sqlobj = new SqlCommand(sqlCode, sqlconn, txn);
					sqlobj.Parameters.Add(new SqlParameter("totalBytesRemaining", totalBytesRemaining));
					sqlobj.Parameters.Add(new SqlParameter("clientAgentGuid", clientAgentGuid));
					sqlobj.ExecuteNonQuery();

					// Runs after the inserts so that it compares against the new listing. Any
					// invalidated name this client no longer reports is dropped.
					sqlCode = @"DELETE FROM invalidatedOffsiteContents WHERE serverAgentGuid = @serverAgentGuid
								  AND clientAgentGuid = @clientAgentGuid AND fileName NOT IN
								  (SELECT oc.fileName FROM offsiteContents oc
									WHERE oc.serverAgentGuid = @serverAgentGuid
									AND   oc.clientAgentGuid = @clientAgentGuid)";
					sqlobj = new SqlCommand(sqlCode, sqlconn, txn);
					sqlobj.Parameters.Add(new SqlParameter("serverAgentGuid", serverAgentGuid));
					sqlobj.Parameters.Add(new SqlParameter("clientAgentGuid", clientAgentGuid));
					sqlobj.ExecuteNonQuery();

					txn.Commit();

					//Sometimes we get caught in a situation where the server that back us up is deleted, or one of the local computers
					//is deleted, but no cleanup gets done, because the restore code doesn't know that the client is deleted
					//since fileaccess doesn't have been called, because to be called it needs the client.
					//Putting this here, so it'll take care of deleting it from the database, if necessery.
					sqlCode = @"DELETE FROM offsiteContents WHERE
									serverAgentGuid NOT IN (SELECT agentGuid FROM users)
									OR
									clientAgentGuid NOT IN (SELECT agentGuid FROM users)";
					sqlobj = new SqlCommand(sqlCode);
					GenericClient.ExecuteNonQuery(sqlobj);
				}
			}
			// Both calls read the committed offsiteContents rows, so they must stay after the
			// transaction. Stale queue items are removed before readiness is judged.
			CleanupLocallyDeletedQueuedItems(serverAgentGuid, clientAgentGuid);
			CheckIfOffsiteSyntheticFullIsReady(serverAgentGuid, clientAgentGuid);
		}

		protected static void FindBackupClientAndFileType(
			string filePath, 
			string offsiteClientAgentGuid,
			out string backupClientAgentGuid,
			out string fileType)
		{
			fileType = null;
			backupClientAgentGuid = null;
			try
			{
				// The extension is stored without its dot, lowercased and cut to 5 characters to
				// fit the nvarchar(5) column, e.g. ".TIBX12" gives "tibx1". Callers compare
				// against lowercase "tib", "vhd" and "vmdk".
				fileType = System.IO.Path.GetExtension(filePath);
				if (fileType != null)
				{
					fileType = fileType.TrimStart('.');
					if (fileType.Length > 5)
						fileType = fileType.Substring(0, 5);
					fileType = fileType.ToLowerInvariant();
				}

				System.Text.RegularExpressions.Regex regSimpleNumberOnly = new System.Text.RegularExpressions.Regex("^\\d+$");

				if (fileType == "tib")
				{
					// If the path is <guid>\FldrBackup\<backupset>\x.tib or <guid>\FldrBackup\<backupset>\synthfulls\x.tib (or VolBackup), we know what guid is being backed up.
					string parentPath = System.IO.Path.GetDirectoryName(filePath);

					if (parentPath != null)
					{
						string grandParentPath = System.IO.Path.GetDirectoryName(parentPath);
						if (grandParentPath != null &&
							(grandParentPath.EndsWith("VolBackup") || grandParentPath.EndsWith("FldrBackup")))
						{
							// the backup set sits below a VolBackup/FldrBackup directory, so the guid is one more level up.
							grandParentPath = System.IO.Path.GetDirectoryName(grandParentPath);

							if (grandParentPath != null)
							{
								string greatGrandParentPath = System.IO.Path.GetDirectoryName(grandParentPath);
								string grandParentDirName = System.IO.Path.GetFileName(grandParentPath);
								// The guid is taken only when a numeric folder sits directly under
								// another numeric folder. For example,
								// "D:\off\345\678\VolBackup\set1\f.tib" gives 678.
								if (regSimpleNumberOnly.IsMatch(grandParentDirName)
									&& greatGrandParentPath != null
									&& regSimpleNumberOnly.IsMatch(System.IO.Path.GetFileName(greatGrandParentPath)))
								{
									// so if the directory is a number below another number, then we can just grab the guid from the directory name.
									backupClientAgentGuid = grandParentDirName;
								}

								// If the grandparent directory is just a number, then we probably have a physical transition (i.e, the system
								// backed up is now somewhere else).  Let's see if we can find the agentGuid in the server that this system
								// is backing up, that's in a chain with this one, and determine its agent guid from that.
								else if (regSimpleNumberOnly.IsMatch(grandParentDirName))
								{
									string backupSet = System.IO.Path.Combine(System.IO.Path.GetFileName(parentPath), System.IO.Path.GetFileName(filePath));
									// The lookup returns "" when no row matches, which is why the
									// folder name is used as the fallback.
									backupClientAgentGuid = GetBackupClientAgentGuidFromLocalServer(backupSet, System.IO.Path.GetFileName(parentPath), grandParentDirName);

									// If we can't find it on the other server, we can use the directory itself to name it.
									if(backupClientAgentGuid == "")
										backupClientAgentGuid = grandParentDirName;
								}
							}
						}
						else
						{
							string grandParentDirName = System.IO.Path.GetFileName(grandParentPath);
							if (regSimpleNumberOnly.IsMatch(grandParentDirName))
							{
								string backupSet = System.IO.Path.Combine(System.IO.Path.GetFileName(parentPath), System.IO.Path.GetFileName(filePath));
								backupClientAgentGuid = GetBackupClientAgentGuidFromLocalServer(backupSet, System.IO.Path.GetFileName(parentPath), grandParentDirName);

								// If we can't find it on the other server, we can use the directory itself to name it.
								if(backupClientAgentGuid == "")
									backupClientAgentGuid = grandParentDirName;
							}
						}
					}

				}
				else if (fileType == "vhd" || fileType == "vmdk")
				{
					string parentDirName = System.IO.Path.GetDirectoryName(filePath);
					// For .vhd/.vmdk files the guid is taken only from a numeric folder directly
					// above a VirtHardDisk folder.
					if (parentDirName != null && parentDirName.EndsWith("VirtHardDisk")) 
					{
						string grandParentDirName = System.IO.Path.GetDirectoryName(parentDirName);
						if(grandParentDirName != null)
						{
							string grandPGuid = System.IO.Path.GetFileName(grandParentDirName);
							if (regSimpleNumberOnly.IsMatch(grandPGuid))
							{
								backupClientAgentGuid = grandPGuid;
							}
						}

					}

				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		///		In rare circumstances the UI was deleting the physical files off the local server when a PHT failed and was overwritten, this
		///		would cause a situation where the synthetic full were never completing because it was waiting on the file it deleted, but 
		///		the online offsite server thought that should exist.   This also happens when the fulls/diffs are deleted locally but not through
		///		the UI (i.e. rm previous/replaceme).   This makes sure this stuff is properly ignored, and removed from the syn-full queue
		/// </summary>
		protected static void CleanupLocallyDeletedQueuedItems(string offsiteServerAgentGuid, string offsiteClientAgentGuid)
		{
			//Find an item of the syn-queue without corresponding file entries on the offsite transfer
			string sqlCode = @"	SELECT backupClientAgentGuid, oldSetName, newSetName
								FROM offsiteSyntheticFullQueue o 
								WHERE
								serverAgentGuid = @serverAgentGuid AND
								clientAgentGuid = @clientAgentGuid AND
								'X' NOT IN (
									SELECT TOP 1 'X' FROM offsiteContents
									WHERE
									serverAgentGuid = @serverAgentGuid AND
									clientAgentGuid = @clientAgentGuid AND
									fileName LIKE '%' + o.relativePathToBackups + '%' + o.oldSetName + '%')
								ORDER BY o.dateQueuedUp";

			SqlCommand sqlCommand = new SqlCommand(sqlCode);
			sqlCommand.Parameters.AddRange(new[]
			{
				new SqlParameter("serverAgentGuid", offsiteServerAgentGuid), 
				new SqlParameter("clientAgentGuid", offsiteClientAgentGuid), 
			});

			List<SqlCommand> sqlCommandsToBeExecuted = new List<SqlCommand>();

			AddToIgnoreListScript scriptForServer = null;
			AddToIgnoreListScript scriptForClient = null;

			DataTable sqlResult = GenericClient.ExecuteDataTable(sqlCommand);
			foreach (DataRow row in sqlResult.Rows)
			{
				string backupClientAgentGuid = Convert.ToString(row["backupClientAgentGuid"]);
				string oldSetName = Convert.ToString(row["oldSetName"]);
				string newSetName = Convert.ToString(row["newSetName"]);

				// Find all file sets that it can retain
				var validBackupSets = BackupUtilities.GetValidBackupSets(backupClientAgentGuid);
				// The sets being replaced are taken out of the retainable list before the
				// ignore-list scripts are built from it.
				validBackupSets.Remove(oldSetName);
				validBackupSets.Remove(newSetName);
				string missingPathOffsite = BackupUtilities.getMissingOffsiteContentsPathFromDirectoryPath(offsiteClientAgentGuid, backupClientAgentGuid);

				// Create the script for the agents to add to their ignore list
				foreach (string current in new[] { offsiteServerAgentGuid, offsiteClientAgentGuid })
				{
					// One script per machine, with the flag true only for the offsite server.
					AddToIgnoreListScript scriptForCurrentMachine = new AddToIgnoreListScript(current, current == offsiteServerAgentGuid, null,
						null, backupClientAgentGuid, validBackupSets, missingPathOffsite);

					if (current == offsiteServerAgentGuid)
						scriptForServer = scriptForCurrentMachine;
					else
						scriptForClient = scriptForCurrentMachine;
				}

				sqlCode = @"DELETE FROM offsiteSyntheticFullQueue WHERE 
										serverAgentGuid = @serverAgentGuid AND
										clientAgentGuid = @clientAgentGuid AND
										backupClientAgentGuid = @backupClientAgentGuid AND
										oldSetName = @oldSetName AND
										newSetName = @newSetName";

				SqlCommand deleteQueuedItem = new SqlCommand(sqlCode);
				deleteQueuedItem.Parameters.AddRange(new[]
				{
					new SqlParameter("serverAgentGuid", offsiteServerAgentGuid), 
					new SqlParameter("clientAgentGuid", offsiteClientAgentGuid), 
					new SqlParameter("backupClientAgentGuid", backupClientAgentGuid),
					new SqlParameter("oldSetName", oldSetName),
					new SqlParameter("newSetName", newSetName)
				});
				sqlCommandsToBeExecuted.Add(deleteQueuedItem);
			}

			// The queue deletions run before any script is created or scheduled. A failure while
			// scheduling still leaves the rows removed.
			foreach (var command in sqlCommandsToBeExecuted)
			{
				GenericClient.ExecuteNonQuery(command);
			}

			if (scriptForServer != null)
			{
				scriptForServer.CreateScript();
				scriptForServer.ScheduleOn(offsiteServerAgentGuid);
			}

			if (scriptForClient != null)
			{
				scriptForClient.CreateScript();
				scriptForClient.ScheduleOn(offsiteClientAgentGuid);
			}
		}

		/// <summary>
		///		This assumes the file status has been updated before being called
		/// </summary>
		public static string CheckIfOffsiteSyntheticFullIsReady(string serverAgentGuid, string clientAgentGuid)
		{
			CheckForColumns();

			var errorMsgs = new List<string>();
			var incompleteBackups = new List<string>();
			var completedBackups = new List<string>();

			// Query the off site for the backup stuff that's still being uploaded (incomplete) and
			// the stuff that has been completely uploaded
			string sqlCode = @"SELECT fileName, CASE WHEN ISNULL(bytesRemainingToUpload, 0) = 0 THEN 1 ELSE 0 END AS completed " +
									@" FROM offsiteContents " +
									@" WHERE serverAgentGuid = @serverAgentGuid AND clientAgentGuid = @clientAgentGuid";

			SqlCommand sqlCommand = new SqlCommand(sqlCode);
			sqlCommand.Parameters.Add(new SqlParameter("serverAgentGuid", serverAgentGuid));
			sqlCommand.Parameters.Add(new SqlParameter("clientAgentGuid", clientAgentGuid));
			DataTable dt = GenericClient.ExecuteDataTable(sqlCommand);
			foreach (DataRow row in dt.Rows)
			{
				if (Convert.ToInt32(row["completed"]) == 0)
				{
					incompleteBackups.Add(Convert.ToString(row["fileName"]));
				}
				else
				{
					completedBackups.Add(Convert.ToString(row["fileName"]));
				}
			}

			sqlCode = @"SELECT relativePathToBackups, oldSetName, oldBackupTibName, newBackupTibBaseName, needsFull
					  FROM offsiteSyntheticFullQueue WHERE 
					  serverAgentGuid = @serverAgentGuid AND 
					  clientAgentGuid = @clientAgentGuid AND 
					  readyToGo = 0";
			sqlCommand = new SqlCommand(sqlCode);
			sqlCommand.Parameters.Add(new SqlParameter("serverAgentGuid", serverAgentGuid));
			sqlCommand.Parameters.Add(new SqlParameter("clientAgentGuid", clientAgentGuid));
			dt = GenericClient.ExecuteDataTable(sqlCommand);
			var proceed = new List<string>();
			foreach (DataRow row in dt.Rows)
			{
				var oldSetName = Convert.ToString(row["oldSetName"]);
				var oldSetPath = System.IO.Path.Combine(Convert.ToString(row["relativePathToBackups"]), oldSetName);
				var oldTibName = Convert.ToString(row["oldBackupTibName"]);
				var tibName = Convert.ToString(row["newBackupTibBaseName"]);
				// The uploaded full gets a "1" before the extension, e.g. "set.tib" becomes
				// "set1.tib".
				var newUploadedFull = Convert.ToString(row["newBackupTibBaseName"]).Replace(".tib", "1.tib");

				bool needsFull = Convert.ToBoolean(row["needsFull"]);

				bool hadIncomplete = false;
				// Go through the entire list anyway to show the UI the reason the synthetic full is being deferred.
				// Checked in the incomplete pieces first since it's faster to work around those
				foreach(var filePath in incompleteBackups)
				{
					// This is a plain substring match on the old set path. Any incomplete file
					// whose path contains it defers the whole item, and only the first such file
					// is reported.
					if (filePath.IndexOf(oldSetPath) >= 0)
					{
						errorMsgs.Add(String.Format("{0} not running since {1} is incomplete", oldSetPath, filePath));
						hadIncomplete = true;
						break;
					}
				}

				if (!hadIncomplete)
				{
					bool foundManifest = false;
					bool foundTib = !needsFull;

					foreach (var fileName in completedBackups)
					{
						//Use this to bail on the other list, when the remaining parts don't depend on this.
						if (!foundManifest && fileName.IndexOf(oldSetPath) >= 0 && fileName.EndsWith(oldTibName))
						{
							foundManifest = true;
						}

						if (!foundTib && fileName.IndexOf(oldSetPath) >= 0 
							&& (fileName.EndsWith(tibName) || fileName.EndsWith(newUploadedFull)))
						{
							foundTib = true;
						}

						if(foundManifest && foundTib)
							break;
					}

					// An item moves to readyToGo only when a completed file under the old set path
					// ends with the old tib name.
					if (!foundManifest)
					{
						errorMsgs.Add(String.Format("{0} not running since we cannot find the last tib file ({1})", oldSetPath, oldTibName));
					}
					else
					{
						proceed.Add(oldSetName);
					}

				}
			}

			// Mark processed items as ready
			foreach (var proceedItem in proceed)
			{
				// This marks by oldSetName alone within the server/client pair, so every queued
				// row sharing that set name is flagged together.
				sqlCode = @"UPDATE offsiteSyntheticFullQueue SET readyToGo = 1 WHERE 
						   serverAgentGuid = @serverAgentGuid AND 
						   clientAgentGuid = @clientAgentGuid AND 
						   oldSetName = @oldSetName";
				sqlCommand = new SqlCommand(sqlCode);
				sqlCommand.Parameters.Add(new SqlParameter("serverAgentGuid", serverAgentGuid));
				sqlCommand.Parameters.Add(new SqlParameter("clientAgentGuid", clientAgentGuid));
				sqlCommand.Parameters.Add(new SqlParameter("oldSetName", proceedItem));
				GenericClient.ExecuteNonQuery(sqlCommand);
			}

			// Re-Schedule the synthetic full for those that are now ready.
			if (proceed.Count > 0)
			{
				// Scheduling happens only when at least one item became ready during this call.
				BackupUtilities.ScheduleOffsiteSyntheticFullIfNecessary(serverAgentGuid);
			}

			// Returns the deferral reasons one per line, or an empty string when nothing was
			// deferred.
			return String.Join("\n", errorMsgs.ToArray());
		}

		/// <summary>
		///		Parses the files recieved from the status update - populates the supplied completed and incomplete
		///		status lists with filepaths and filesizes.
		/// </summary>
		private static void ParseFileList(
			System.Xml.XmlDocument updateXml, 
			string clientAgentGuid, 
			out List<ReplicatedFile> completedFiles,
			out List<ReplicatedFile> incompleteFiles,
			out Nullable<int> errorCode)
		{
			completedFiles = new List<ReplicatedFile>();
			incompleteFiles = new List<ReplicatedFile>();
			errorCode = null;
			string localServerPath = GetLocalServerPath(clientAgentGuid);
			string sqlCode = @"SELECT licenseCode FROM serverInfo WHERE serverName IN (SELECT serverName FROM siteParams)";
			SqlCommand sqlobj = new SqlCommand(sqlCode);
            string licenseCode = Convert.ToString(GenericClient.ExecuteScalar(sqlobj));
            // When the license code starts with one of these prefixes, only .tib entries are kept
            // from either list. Every other file type is left out of offsiteContents.
            bool queueTibOnly = licenseCode.StartsWith("DTPRS9") || licenseCode.StartsWith("CNTFLR") || licenseCode.StartsWith("TESTNL");

			foreach (System.Xml.XmlElement element in updateXml.DocumentElement.SelectNodes("/files/completed/file"))
			{
				ReplicatedFile replicatedFile;
				replicatedFile.filePath = element.GetAttribute("name");
				//filter for the requested client
				if (replicatedFile.filePath.StartsWith(clientAgentGuid + @"\"))
				{
					replicatedFile.fileSize = 0;
					// Convert it to be relative: used to be hard coded with clientAgentGuid.Length+3, but
					// fixed to clientAgentGuid.Length+1 to keep both \\ and \ consistent.
					replicatedFile.filePath = replicatedFile.filePath.Substring(clientAgentGuid.Length + 1);
					FindBackupClientAndFileType(System.IO.Path.Combine(localServerPath, replicatedFile.filePath), 
						clientAgentGuid, 
						out replicatedFile.backupClientAgentGuid, 
						out replicatedFile.fileType);

                    if (!queueTibOnly || replicatedFile.fileType == "tib")
                    {
                        completedFiles.Add(replicatedFile);
                    }
				}
			}

			foreach (System.Xml.XmlElement element in updateXml.DocumentElement.SelectNodes("/files/remaining/file"))
			{
				ReplicatedFile replicatedFile;
				replicatedFile.filePath = element.GetAttribute("name");
				//filter for the requested client
				if (replicatedFile.filePath.StartsWith(clientAgentGuid + @"\"))
				{
					replicatedFile.fileSize = 0;
					// A missing or non-numeric size leaves 0. Readers treat 0 as fully uploaded,
					// so such a file counts as complete even though it sits in the incomplete
					// list.
					long.TryParse(element.GetAttribute("size"), out replicatedFile.fileSize);
					// Convert it to be relative: used to be hard coded with clientAgentGuid.Length+3, but
					// fixed to clientAgentGuid.Length+1 to keep both \\ and \ consistent.
					replicatedFile.filePath = replicatedFile.filePath.Substring(clientAgentGuid.Length + 1);
					FindBackupClientAndFileType(System.IO.Path.Combine(localServerPath, replicatedFile.filePath), 
						clientAgentGuid, 
						out replicatedFile.backupClientAgentGuid, 
						out replicatedFile.fileType);

                    if (!queueTibOnly || replicatedFile.fileType == "tib")
                    {
    					incompleteFiles.Add(replicatedFile);
                    }
				}
			}

			System.Xml.XmlNode errorNode;
			// Absolute XPath, so an error element counts only when it is the document root. A
			// non-numeric code attribute leaves errorCode null.
			if (((errorNode = updateXml.DocumentElement.SelectSingleNode("/error")) != null))
			{
				int errorCodeTmp;
				if (int.TryParse(((System.Xml.XmlElement)errorNode).GetAttribute("code"), out errorCodeTmp))
				{
					errorCode = errorCodeTmp;
				}
			}
		}

		protected struct ReplicatedFile
		{
			public string filePath;
			public string fileType;
			public string backupClientAgentGuid;
			public long fileSize;
		}



		#endregion

		#region Retrieve Status To/monitor/files.aspx

		public class StatusListing
		{
			// json field name is "file"
			public string file;
			public string status;
			public string fullPath;
			public string cls;
			public string iconCls;
			// json field name is "leaf"
			public bool leaf { get { return children.Count == 0; } }
			public string uiProvider = "col";
			public bool expanded;
			public List<StatusListing> children = new List<StatusListing>();
		}

		// Used internally to differentiate between physical transfers (and .VHD's) and VSA installs.
		protected class BackupClient : IComparable
		{
			public string agentGuid;
			public string displayName;
			public SortedDictionary<string, BackupSet> volumeBackups = new SortedDictionary<string, BackupSet>();
			public SortedDictionary<string, BackupSet> folderBackups = new SortedDictionary<string, BackupSet>();
			public List<StatusListing> virtualHardDrives = new List<StatusListing>();

			public BackupClient(string agentGuid)
			{
				this.agentGuid = agentGuid;
				AgentName agentName = new AgentName(agentGuid);
				this.displayName = agentName.DisplayName;
			}

			public StatusListing ToListing()
			{
				StatusListing l = new StatusListing();
				l.file = Xlate.Format("Backups for {0}", displayName);
				l.expanded = true;
				// A machine with no backups of any kind still gets a single placeholder child, so
				// it never shows as a leaf.
				if (volumeBackups.Count == 0 && folderBackups.Count == 0 && virtualHardDrives.Count == 0)
				{
					StatusListing empty = new StatusListing();
					empty.file = Xlate.Translate("No backups for this machine");
					l.children.Add(empty);
				}
				else
				{
					if (volumeBackups.Count > 0)
					{
						StatusListing volBackups = new StatusListing();
						volBackups.file = Xlate.Translate("Volume Backups");
						l.children.Add(volBackups);
						foreach (BackupSet backupSet in volumeBackups.Values)
						{
							volBackups.children.Add(backupSet.ToListing());
						}
					}

					if (folderBackups.Count > 0)
					{
						StatusListing folderBackupsListing = new StatusListing();
						folderBackupsListing.file = Xlate.Translate("Folder Backups");
						l.children.Add(folderBackupsListing);
						foreach (BackupSet backupSet in folderBackups.Values)
						{
							folderBackupsListing.children.Add(backupSet.ToListing());
						}
					} 

					if (virtualHardDrives.Count > 0)
					{
						StatusListing virtDrive = new StatusListing();
						virtDrive.file = Xlate.Translate("Virtual Hard Disks");
						l.children.Add(virtDrive);
						virtDrive.children.AddRange(virtualHardDrives);
					}
				}
				return l;
			}

			/// <summary>
			/// Anything that is not a BackupClient sorts before this one.
			/// </summary>
			public int CompareTo(object compareTo)
			{
				if (compareTo == null || !(compareTo is BackupClient))
				{
					return -1;
				}

				return displayName.CompareTo(((BackupClient)compareTo).displayName);
			}
		}

		protected class BackupSet : IComparable
		{
			public string setName;
			public List<StatusListing> tibFiles = new List<StatusListing>();

			public BackupSet(string setName)
			{
				this.setName = setName;
			}

			public StatusListing ToListing()
			{
				StatusListing l = new StatusListing();
				l.file = setName;
				l.children.AddRange(tibFiles);
				return l;
			}

			public int CompareTo(object compareTo)
			{
				if (compareTo == null || !(compareTo is BackupSet))
				{
					return -1;
				}

				return setName.CompareTo(((BackupSet)compareTo).setName);
			}
		}

		public static List<StatusListing> RetreiveOffsiteServerStatus(string agentGuid)
		{
			CheckForColumns();
			//Populated with a StatusListing for each local server.
			var listings = new List<StatusListing>();

			//Retrieve all agentGuids of local servers that utilize the selected offsite server.
			Dictionary<string, string> localServers = new Dictionary<string, string>();

			// get the clients:
			string clientsSqlCode = @"SELECT DISTINCT m.agentGuidStr, m.displayName FROM offsiteContents oc 
                                INNER JOIN machNameTab m ON oc.clientAgentGuid = m.agentGuid 
                                WHERE oc.serverAgentGuid = @agentGuid 
                                ORDER BY m.displayName";
			SqlCommand clientsQuery = new SqlCommand(clientsSqlCode);
			clientsQuery.Parameters.Add(new SqlParameter("agentGuid", agentGuid));
			DataTable dt = GenericClient.ExecuteDataTable(clientsQuery);
			foreach (DataRow row in dt.Rows)
			{
				string clientGuid = Convert.ToString(row["agentGuidStr"]);
				string clientName = Convert.ToString(row["displayName"]);

				localServers[clientGuid] = clientName;
			}

			string sqlCode = @"SELECT dirPath FROM offsiteSrvr WHERE agentGuid = @agentGuid";
			SqlCommand sqlobj = new SqlCommand(sqlCode);
			sqlobj.Parameters.Add(new SqlParameter("agentGuid", agentGuid));
			string dirPath = Convert.ToString(GenericClient.ExecuteScalar(sqlobj));

			// Put each local server in its own section in the ui			
			foreach (KeyValuePair<string, string> localserver in localServers)
			{
				StatusListing localServerListing = new StatusListing();
				localServerListing.expanded = true;
				localServerListing.file = Xlate.Format("Contents from Local Server {0}", localserver.Value);
				localServerListing.children = RetreiveLocalServerStatusHelper(localserver.Key, System.IO.Path.Combine(dirPath, localserver.Key));
				listings.Add(localServerListing);
			}

			return listings;
		}
		#endregion

		#region Update Files

		public static string GetLocalServerPath(string clientAgentGuid)
		{
			string sqlCode = @"SELECT dirPath FROM offsiteClient WHERE agentGuid = @agentGuid";
			SqlCommand cmd = new SqlCommand(sqlCode);
			cmd.Parameters.Add(new SqlParameter("agentGuid", clientAgentGuid));
			return Convert.ToString(GenericClient.ExecuteScalar(cmd));
		}

		public static void GetOtherLocalServerPath(String offsiteClientAgentGuid, String backupClientAgentGuid, out String path, out String otherBackupClientAgentGuid)
		{
			path = "";
			otherBackupClientAgentGuid = "";
			string sqlCode = @"
				SELECT
					dirPath, agentGuid 
				FROM
					offsiteClient 
				WHERE agentGuid IN
				(	
					SELECT
						clientagentGuid
					FROM
						offsiteContents
					WHERE
						clientAgentGuid <> @offsiteClientAgentGuid
							AND
						backupClientAgentGuid = @backupClientAgentGuid
				)";
			SqlCommand cmd = new SqlCommand(sqlCode);
			cmd.Parameters.Add(new SqlParameter("offsiteClientAgentGuid", offsiteClientAgentGuid));
			cmd.Parameters.Add(new SqlParameter("backupClientAgentGuid", backupClientAgentGuid));
		
			DataTable dt = GenericClient.ExecuteDataTable(cmd);
			// With several matching clients, the first row returned is used. Both outputs stay ""
			// when none match.
			if (dt.Rows.Count > 0)
			{
				path = Convert.ToString(dt.Rows[0]["dirPath"]);
				otherBackupClientAgentGuid = Convert.ToString(dt.Rows[0]["agentGuid"]);
			}
		}

		public static string GetBackupClientAgentGuidFromLocalServer(string tibFileName, string backupSet, string clientAgentGuid)
		{
			string result = "";
			string sqlCode = @"	
					SELECT
						o.backupClientAgentGuid
					FROM
						offsiteContents o
					WHERE
						filename LIKE '%'+@tibFileName+'%'
							AND
						clientAgentGuid = @clientAgentGuid
							AND
						backupClientAgentGuid IS NOT NULL
							AND
						backupClientAgentGuid <> clientAgentGuid
							AND
						1 = (	SELECT 
									COUNT(agentGuid)
								FROM
									backupVol
								WHERE
									volFldrName = @backupSet
										AND
									(agentGuid = @clientAgentGuid
											OR
									agentGuid = o.backupClientAgentGuid))";

			// Convert.ToString turns a null or DBNull scalar into "", which callers test for.
			result = Convert.ToString(GenericClient.ExecuteScalar(new SqlCommand(sqlCode) { Parameters = {
					new SqlParameter("tibFileName", tibFileName),
					new SqlParameter("clientAgentGuid", clientAgentGuid),
					new SqlParameter("backupSet", backupSet)} }));
			return result;
		}


		#endregion

		#region Update /monitor/localservers.aspx

		public struct LocalServer
		{
			public string agentGuid;
			public string displayName;
			public string statusColor;
			public string HTMLMessage;
		}

		public static List<StatusListing> RetreiveLocalServerStatus(string agentGuid)
		{
			CheckForColumns();
			//Get the file path prefix of this local servers files in the offsite server.
			string filePathPrefix = GetLocalServerPath(agentGuid);

			//Query all files connected in that path prefix, in the database, and generate status messages from the file sizes.
			return RetreiveLocalServerStatusHelper(agentGuid, filePathPrefix);
		}


		protected static List<StatusListing> RetreiveLocalServerStatusHelper(string agentGuid, string filePrefix)
		{
			var list = new List<StatusListing>();

			var files = new List<ReplicatedFile>();
			string sqlCode = @"
					SELECT
						fileName, fileType, backupClientAgentGuid, bytesRemainingToUpload 
					FROM
						offsiteContents
					WHERE 
						clientAgentGuid = @agentGuid
							AND
						fileName NOT LIKE '%readme.txt'";

			SqlCommand sqlCommand = new SqlCommand(sqlCode);
			sqlCommand.Parameters.Add(new SqlParameter("agentGuid", agentGuid));
			DataTable sqlResult = GenericClient.ExecuteDataTable(sqlCommand);

			foreach (DataRow row in sqlResult.Rows)
			{
				ReplicatedFile r;
				r.filePath = Convert.ToString(row["fileName"]);
				r.fileType = Convert.ToString(row["fileType"]);
				r.backupClientAgentGuid = Convert.ToString(row["backupClientAgentGuid"]);
				object result = row["bytesRemainingToUpload"];
				// The unboxing cast requires the column to come back as a boxed long (bigint).
				// NULL is shown as 0, meaning complete.
				long? size = ((result is DBNull) ? (long?)null : (long?)result);
				if (size == null)
					r.fileSize = 0;
				else
					r.fileSize = size.Value;

				files.Add(r);
			}

			// No files - this VSA had nothing on the offsite - direct it accordingly.
			if (files.Count == 0)
			{
				StatusListing l = new StatusListing();
				l.file = Xlate.Translate("No Files");
				list.Add(l);
				return list;
			}

			var backupsPerMachine = new Dictionary<string, BackupClient>();
			var outside = new List<StatusListing>();

			System.Text.RegularExpressions.Regex regSimpleNumberOnly = new System.Text.RegularExpressions.Regex("^\\d+$");

			foreach (ReplicatedFile r in files)
			{
				bool handled = false;

				if (r.fileType == "tib")
				{
					string status = r.fileSize == 0 ? Xlate.Translate("complete") : Xlate.Format("{0} remaining", BackupUtilities.GetFileSizeString(r.fileSize));
					handled = AddTibToBackupsPerMachine(agentGuid, r.backupClientAgentGuid, r.filePath, filePrefix, backupsPerMachine, status);
				}
				else if (r.fileType == "vhd" || r.fileType == "vmdk")
				{
					string fileName = System.IO.Path.GetFileName(r.filePath);
					string parentDirName = System.IO.Path.GetDirectoryName(r.filePath);

					if (!String.IsNullOrEmpty(parentDirName))
					{
						string grandParentDirName = System.IO.Path.GetDirectoryName(parentDirName);

						if (!String.IsNullOrEmpty(grandParentDirName))
						{
							string grandPGuid = System.IO.Path.GetFileName(grandParentDirName);
							if (regSimpleNumberOnly.IsMatch(grandPGuid))
							{
								handled = true;
								BackupClient c;
								if (backupsPerMachine.ContainsKey(grandPGuid))
								{
									c = backupsPerMachine[grandPGuid];
								}
								else
								{
									c = new BackupClient(grandPGuid);
									backupsPerMachine[grandPGuid] = c;
								}


								StatusListing item = new StatusListing();
								item.file = fileName;
								item.status = r.fileSize == 0 ? Xlate.Translate("complete") : Xlate.Format("{0} remaining", BackupUtilities.GetFileSizeString(r.fileSize));
								item.fullPath = System.IO.Path.Combine(filePrefix, r.filePath);
								c.virtualHardDrives.Add(item);
							}
						}
					}
				}
				

				if (!handled)
				{

					StatusListing item = new StatusListing();
					// Strips a leading "<guid>\" for display. The full path still uses the stored
					// relative path.
					item.file = r.filePath.StartsWith(agentGuid + @"\") ?
						r.filePath.Substring(agentGuid.Length + 1) :
						r.filePath;
					item.status = r.fileSize == 0 ? Xlate.Translate("complete") : Xlate.Format("{0} remaining", BackupUtilities.GetFileSizeString(r.fileSize));
					item.fullPath = System.IO.Path.Combine(filePrefix, r.filePath);
					outside.Add(item);
				}
			}

			// Check for synthetic fulls:
			string queueSqlCode = @"SELECT backupClientAgentGuid, relativePathToBackups, newSetName, newBackupTibBaseName, inProcess FROM offsiteSyntheticFullQueue 
					 WHERE clientAgentGuid = @agentGuid";
			SqlCommand queueQuery = new SqlCommand(queueSqlCode);
			queueQuery.Parameters.Add(new SqlParameter("agentGuid", agentGuid));
			DataTable queueTable = GenericClient.ExecuteDataTable(queueQuery);
			foreach (DataRow row in queueTable.Rows)
			{
				string backupClientAgentGuid = Convert.ToString(row["backupClientAgentGuid"]);
				string relativePath = Convert.ToString(row["relativePathToBackups"]);
				string setName = Convert.ToString(row["newSetName"]);
				string baseTibName = Convert.ToString(row["newBackupTibBaseName"]);
				bool isInProcess = Convert.ToBoolean(row["inProcess"]);

				// filePath must be relative to the offsite machine guid
				string filePath = System.IO.Path.Combine(System.IO.Path.Combine(relativePath, setName), String.Format(baseTibName, ""));

				string status = isInProcess ? Xlate.Translate("Synthetic Full in process") :
					Xlate.Translate("Synthetic Full queued");

				// filePrefix still needs to be added to fullPath
				AddTibToBackupsPerMachine(agentGuid, backupClientAgentGuid, filePath,
					filePrefix, backupsPerMachine, status);
			}

			// Sort
			var sortMachines = new List<KeyValuePair<string, OffsiteStatus.BackupClient>>(backupsPerMachine);
			// Machines are ordered by display name through BackupClient.CompareTo.
			sortMachines.Sort(delegate(KeyValuePair<string, OffsiteStatus.BackupClient> firstPair,
					KeyValuePair<string, OffsiteStatus.BackupClient> nextPair)
			{
				return firstPair.Value.CompareTo(nextPair.Value);
			}
			);
			foreach (var backup in sortMachines)
			{
				list.Add(backup.Value.ToListing());
			}

			StatusListing all = new StatusListing();
			all.file = Xlate.Translate("Other Replicated Files");
			all.children.AddRange(outside);
			list.Add(all);

			return list;
		}

		private static bool AddTibToBackupsPerMachine(string offsiteClientAgentGuid, string backupAgentGuid, 
			string relativePathToTib, string filePrefix,
			Dictionary<string, BackupClient> backupsPerMachine, string status)
		{
			string bset;
			string fileName;
			string directoryType;
			try
			{
				fileName = System.IO.Path.GetFileName(relativePathToTib);
				bset = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(relativePathToTib));
				// The folder two levels above the tib decides whether it is listed as a volume or
				// folder backup. Any other name is replaced by the last segment of the
				// missing-contents path.
				directoryType = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(relativePathToTib)));
				//At one point a clientguid was showing up under the localguid directory (something about previous/replaceme)
				//Having to operate on the premise that this may happen again.  in such a situation the bset should be "roaming"/"synthfulls"
				//if it's not, there's something wrong, but operate regardless.
				if (directoryType != BackupUtilities.GetBackupSetSubDirectory(BackupType.Volume) && 
					directoryType != BackupUtilities.GetBackupSetSubDirectory(BackupType.Folder))
				{
					string path = BudrLib.BackupUtilities.getMissingOffsiteContentsPathFromDirectoryPath(offsiteClientAgentGuid, backupAgentGuid);
					directoryType = path.Substring(path.LastIndexOf("\\") + 1);
				}
			}
			catch (ArgumentException)
			{
				// The file didnt' fit into the guid\FldrBackup\bset\tibname structure, so we
				// can't really handle it - leave it outside for now.
				return false;
			}

			bool handled = false;
			System.Text.RegularExpressions.Regex regSimpleNumberOnly = new System.Text.RegularExpressions.Regex("^\\d+$");

			// Only a numeric backup guid gets a machine node. Empty or non-numeric guids return
			// false and are listed as other files.
			if (regSimpleNumberOnly.IsMatch(backupAgentGuid))
			{
				handled = true;
				// If this machine's guid hasn't been found yet, add it
				BackupClient backupClient;

				if (backupsPerMachine.ContainsKey(backupAgentGuid))
				{
					backupClient = backupsPerMachine[backupAgentGuid];
				}
				else
				{
					backupClient = new BackupClient(backupAgentGuid);
					backupsPerMachine[backupAgentGuid] = backupClient;
				}

				BackupSet set;
				// Only the literal "VolBackup" counts as volume. Every other directory type is
				// filed under folder backups.
				bool volume = (directoryType == "VolBackup");

				if (volume)
				{
					if (backupClient.volumeBackups.ContainsKey(bset))
					{
						set = backupClient.volumeBackups[bset];
					}
					else
					{
						set = new BackupSet(bset);
						backupClient.volumeBackups[bset] = set;
					}
				}
				else
				{
					if (backupClient.folderBackups.ContainsKey(bset))
					{
						set = backupClient.folderBackups[bset];
					}
					else
					{
						set = new BackupSet(bset);
						backupClient.folderBackups[bset] = set;
					}
				}

				StatusListing item = new StatusListing();
				item.file = fileName;
				item.status = status;
				item.fullPath = System.IO.Path.Combine(filePrefix, relativePathToTib);

				set.tibFiles.Add(item);		
			}

			return handled;
		}
		#endregion

		#region	Update /monitor/LocalServers.aspx

		/// <summary>
		/// Gets listing of all local servers that are replicating to this offsite server, including a colored status bar
		/// </summary>
		/// <param name="offsiteServerGuid">the guid of the offsite server to get local server listings for</param>
		/// <returns>A list of local servers with their status color and status message</returns>
		public static List<LocalServer> getAssociatedLocalservers(string offsiteServerGuid, string sessionId)
		{
			List<LocalServer> list = new List<LocalServer>();

            string viewName;
            SqlParameter[] viewNameParams;
			// The access sub-select and its parameters are spliced in together, so the listing
			// covers only agents this user can reach.
			AgentGuidAccess.GetSubSelectForAgentGuidsUserCanAccess(out viewName, out viewNameParams);

			string sqlCode = @"
							SELECT DISTINCT * FROM 
								offsiteClient oc
									INNER JOIN
								vAgentLabel aLbl
									ON oc.agentGuid = aLbl.agentGuid
							WHERE
								oc.offsiteMachGuid = @offsiteMachGuid 
									AND
								oc.agentGuid IN "+viewName+@"
							ORDER BY aLbl.displayName";
			SqlCommand sqlobj = new SqlCommand(sqlCode);
			sqlobj.Parameters.Add(new SqlParameter("offsiteMachGuid", offsiteServerGuid));
			sqlobj.Parameters.AddRange(viewNameParams);

			DataTable result = GenericClient.ExecuteDataTable(sqlobj);

			foreach (DataRow row in result.Rows)
			{
				string status = "green";
				LocalServer local;
				local.agentGuid = Convert.ToString(row["agentGuidStr"]);
				local.displayName = Convert.ToString(row["displayName"]);

				int[] startTimeMin = { Convert.ToInt32(row["sunStartMin"]),
									   Convert.ToInt32(row["monStartMin"]),
									   Convert.ToInt32(row["tueStartMin"]),
									   Convert.ToInt32(row["wedStartMin"]),
									   Convert.ToInt32(row["thuStartMin"]),
									   Convert.ToInt32(row["friStartMin"]),
									   Convert.ToInt32(row["satStartMin"])};

				int[] endTimeMin = { Convert.ToInt32(row["sunEndMin"]),
									 Convert.ToInt32(row["monEndMin"]),
									 Convert.ToInt32(row["tueEndMin"]),
									 Convert.ToInt32(row["wedEndMin"]),
									 Convert.ToInt32(row["thuEndMin"]),
									 Convert.ToInt32(row["friEndMin"]),
									 Convert.ToInt32(row["satEndMin"])};

				DateTime now = DateTime.Now;
				// DayOfWeek numbers Sunday as 0, which matches the sun..sat order of both arrays.
				// Minutes since midnight range from 0 to 1439.
				int dow = (int)(now.DayOfWeek);
				int minSinceMn = now.Minute + now.Hour * 60;

				bool processActive;
				// Start time of -1 means there is no time window - not active
				if (startTimeMin[dow] < 0)
				{
					processActive = false;
				}
				// 0-24 range - always active, including the boundaries - midnight and noon
				else if (startTimeMin[dow] == endTimeMin[dow])
				{
					processActive = true;
				}
				// Standard operation - if the time is between the two times, active
				else if(startTimeMin[dow] < endTimeMin[dow] && minSinceMn >= startTimeMin[dow] && minSinceMn < endTimeMin[dow])
				{
					processActive = true;
				}
				// If the end time is less than the start time, the running over night, so either they're over
				// the start time (but), or they're less than the end time.
				else if (startTimeMin[dow] > endTimeMin[dow] && (minSinceMn >= startTimeMin[dow] || minSinceMn < endTimeMin[dow]))
				{
					processActive = true;
				}
				else
				{
					processActive = false;
				}

                // A negative bytesRemaining holds an error code written by the status upload, not
                // a size.
                long bytesRemaining = long.Parse(Convert.ToString(row["bytesRemaining"]));
                int online = Convert.ToInt32(row["online"]);
                
                // Red (offline, or a negative error code) takes priority over yellow (outside the
                // window). Otherwise the status is green.
                if(online == 0 || bytesRemaining < 0)
				{
					status = "red";
				}
				else if (!processActive)
				{
					status = "yellow";
				}
				
				local.statusColor = status;
				local.HTMLMessage = getStatusMessageHTML(bytesRemaining, processActive, online != 0);

				list.Add(local);
			}

			return list;
		}

		protected static string getStatusMessageHTML(long statusCode, bool processActive, bool machOnline)
		{
			string status = "";
            string active = "";
			string offlineString = "";

            if (!machOnline)
            {
                status = "<i>" + Xlate.Translate("Offline") + "</i>";
            }
            else
            {
                if (!processActive)
                {
                    offlineString = Xlate.Translate("Suspended") + "<br />";
                }
                else
                {
                    offlineString = Xlate.Translate("Active") + "<br />";
                }

                // Negative values are upload error codes and 0 means complete. Positive values are
                // bytes still to push.
                switch (statusCode)
                {
                    case -999:
                        status = "<i>" + Xlate.Translate("checking") + "</i>";
                        break;
                    case -99:
                        status = "<i>" + Xlate.Translate("Unexpected Windows error") + "</i>";
                        break;
                    case -100:
                        status = "<i>" + Xlate.Translate("Unable to get Windows socket") + "</i>";
                        break;
                    case -101:
                        status = "<i>" + Xlate.Translate("Offsite Server not found") + "</i>";
                        break;
                    case -102:
                        status = "<i>" + Xlate.Translate("Authentication failed") + "</i>";
                        break;
                    case -103:
                        status = "<i>" + Xlate.Translate("Failed to set the working directory on the offsite server") + "</i>";
                        break;
                    case -104:
                        status = "<i>" + Xlate.Translate("Connection to offsite server dropped") + "</i>";
                        break;
                    case -105:
                        status = "<i>" + Xlate.Translate("Communication with the offsite server was unexpectedly broken") + "</i>";
                        break;
                    case -106:
                        status = "<i>" + Xlate.Translate("Local server directory not found") + "</i>";
                        break;
                    case (int)OffsiteReplicationErrors.LockedFile:
                        status = "<i>" + Xlate.Translate("Unable to check files status as files were locked") + "</i>";
                        break;
                    case 0:
                        status = @"<img src='/images/checkMark.gif' width='12' height='12'>" + Xlate.Translate("complete");
                        break;
                    default:
                        if (statusCode < 0)
                        {
                            status = "<i>" + Xlate.Translate("Unknown error. Error code:") + statusCode + "</i>";
                        }
                        else if (statusCode > 0)
                        {
                            active = Xlate.Translate("Data left on the local server still needs to be pushed to the offsite server");
                            active += "<br />";
                            status = BackupUtilities.GetFileSizeString(statusCode) + "&nbsp;" + Xlate.Translate("left");
                        }
                        break;
                }
            }
			return offlineString + active + status;
		}

		#endregion
	}
}
