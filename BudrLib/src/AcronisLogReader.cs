/*
 * Turns an XML backup log into a BackupLogEntry result. The constructor loads the log once and
 * keeps a null document when the file is missing or is not well-formed XML. ReadBackupLog and
 * ReadVerifyLog then scan the event messages that ReadLines yields in order, and match lowercase
 * phrases to choose a status and to collect failure text and details. Both read methods handle the
 * null document themselves, but GetVersion and ReadLines dereference it directly, so they need a
 * log that loaded.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using Pridavex.SB.VSAInterop.Agent;
using System.Text;
using System.Globalization;

namespace BudrLib
{
    public class AcronisLogReader
    {
        /// <summary>
        /// EntryText used when the log could not be read: the first by ReadBackupLog, the second by
        /// ReadVerifyLog, each set from the result of Xlate.Translate.
        /// </summary>
        protected static readonly string c_backupProcessInterrupted;
        protected static readonly string c_verifyProcessInterrupted;

        static AcronisLogReader()
        {
            c_backupProcessInterrupted = Pridavex.Utility.Globalization.Xlate.Translate("Backup process was interrupted and did not complete");
            c_verifyProcessInterrupted = Pridavex.Utility.Globalization.Xlate.Translate("Backup completed but the verify process was interrupted and did not complete");
        }

        /// <summary>
        /// Set only when the log file does not exist; an unparsable file leaves it false, so
        /// ReadBackupLog reports that case as an interrupted backup rather than a missing log.
        /// </summary>
        bool m_noLogFile ;
        string m_agentGuid;
        XmlDocument m_logXml;

        public AcronisLogReader(string agentGuid, string logPath)
        {
            m_agentGuid = agentGuid;

            if(File.Exists(logPath))
            {
                m_logXml = new XmlDocument();
                try
                {
                    // Only XmlException is caught; other exceptions from loading, such as I/O
                    // errors, propagate out of the constructor.
                    m_logXml.Load(logPath);
                }
                catch (XmlException)
                {
                    m_logXml = null;
                }
            }
            else
            {
                m_logXml = null;
                m_noLogFile = true;
            }
        }

        /// <summary>
        /// Needs a loaded log, because m_logXml is dereferenced without a null check. GetAttribute
        /// returns an empty string, not null, for a missing attribute, so the build is added only
        /// when both attributes have a value.
        /// </summary>
        public string GetVersion(bool includeBuildNumber)
        {
            string version = m_logXml.DocumentElement.GetAttribute("version");
            if (includeBuildNumber && !String.IsNullOrEmpty(version))
            {
                string build = m_logXml.DocumentElement.GetAttribute("build");
                if (!String.IsNullOrEmpty(build))
                {
                    // For example, version "9.1" and build "3718" give "9.1-3718".
                    version = version + "-" + build;
                }
            }
            return version;
        }

        /// <summary>
        /// Lazily yields the message attribute of each event element directly under the root, in
        /// document order; an event without the attribute yields an empty string. Everything up to
        /// and including the first " === " (five characters) is dropped, so "x === Backup
        /// succeeded" yields "Backup succeeded".
        /// </summary>
        protected IEnumerable<string> ReadLines()
        {
            XmlNodeList eventNodes = m_logXml.DocumentElement.SelectNodes("event");
            foreach (XmlElement eventNode in eventNodes)
            {
                string message = eventNode.GetAttribute("message");
                if (message != null)
                {
                    int idx = message.IndexOf(" === ");
                    if (idx >= 0)
                        message = message.Substring(idx + 5);
                }
                yield return message;
            }
        }

        /// <summary>
        /// Starts from Failed with archiveIndex -1, and only a line containing "succeeded" raises
        /// the status, while every other phrase only records text. The first such line ends the
        /// scan, so later lines are ignored. The incremental-ran-as-full warning takes precedence
        /// over the differential one when both came earlier.
        /// </summary>
        public void ReadBackupLog(out BackupLogEntry entry, out int archiveIndex)
        {
            entry = new BackupLogEntry();
            entry.Status = BackupStatus.Failed;
            archiveIndex = -1;

            // With no document, a missing file sets only NoLogFile and leaves EntryText unset,
            // while an unparsable file gets the interrupted-backup text.
            if (m_logXml == null)
            {
                if (m_noLogFile)
                {
                    entry.NoLogFile = m_noLogFile;
                    return;
                }

                entry.EntryText = c_backupProcessInterrupted;
                return;
            }

            bool inaccessibleNetworkPath = false;

            bool diskFullError = false;
            string lastLine = null;
            string lastFailureLine = null;
            string lastReadErrorLine = null;
            string lastWriteErrorLine = null;
            string lastVssErrorLine = null;

            bool incrRanAsFull = false;
            bool diffRanAsFull = false;
            foreach(string line in ReadLines())
            {
                // Phrases are matched on a lowercase copy so case does not matter, while every
                // stored text keeps the original line's case.
                string lowerInvariantLine = line.ToLowerInvariant();
                
                if(lowerInvariantLine.IndexOf("succeeded")>=0)
                {
                    if (incrRanAsFull)
                    {
                        entry.Status = BackupStatus.SucceededButIncrementalRanAsFull;
                        break;
                    }
                    if (diffRanAsFull)
                    {
                        entry.Status = BackupStatus.SucceededButDifferentialRanAsFull;
                        break;
                    }
                    entry.Status = BackupStatus.Succeeded;
                    break;
                }

                // These branches are exclusive: each line feeds only the first phrase it matches,
                // so a disk-full line is never parsed for an archive index.
                if(lowerInvariantLine.IndexOf("disk is full") >=0 )
                {
                    // A later disk-full line replaces this text. After the loop this flag forces
                    // Failed and returns with this line as EntryText, even when a success line
                    // followed.
                    diskFullError = true;
                    entry.EntryText = line;
                }
                else if (lowerInvariantLine.IndexOf("archive index") >= 0 || lowerInvariantLine.IndexOf("pit number") >= 0)
                {
                    // Parses the text after the last colon, so "Archive index: 3" gives 3. If the
                    // parse fails, archiveIndex keeps its earlier value.
                    int index;
                    if (Int32.TryParse(line.Substring(line.LastIndexOf(":") + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out index))
                        archiveIndex = index;
                }
                else if (lowerInvariantLine.IndexOf("not found") >= 0)
                {
                    AgentCredentialUser credentialUser = new AgentCredentialUser(m_agentGuid);
                    // The path is the text after the phrase, wherever it occurs in the line.
                    string path = line.Substring(lowerInvariantLine.IndexOf("not found") + "not found".Length);
                    entry.AddDetailsText(Pridavex.Utility.Globalization.Xlate.Format("Path not found or {0} does not have rights to the path - {1}", credentialUser.CredentialUserName, path));
                }
                else if (lowerInvariantLine.IndexOf("user name or password for the remote resource") >= 0 &&
                        lowerInvariantLine.IndexOf("is incorrect. please check user name and password and type it again") >= 0)
                {
                    // The credentials detail is added once per log, however many lines repeat it.
                    if (!inaccessibleNetworkPath)
                    {
                        entry.AddDetailsText(line.Replace(" and type it again", ""));
                        inaccessibleNetworkPath = true;
                    }
                }
                else if (lowerInvariantLine.IndexOf("failed to backup file or folder") >= 0)
                {
                    // The replace ignores case, so "Click Retry" also becomes "try again".
                    string details = new Regex("click retry", RegexOptions.IgnoreCase).Replace(line, "try again");
                    entry.AddDetailsText(Pridavex.Utility.Globalization.Xlate.Format("{0} -- Consider running chkdsk.exe on this disk", details));
                }
                else if (lowerInvariantLine.IndexOf("warning: full backup creation is started instead of incremental") >= 0)
                {
                    incrRanAsFull = true;
                }
                else if (lowerInvariantLine.IndexOf("warning: full backup creation is started instead of differential") >= 0)
                {
                    diffRanAsFull = true;
                }
               
                // The trackers below run for every line that gets here, independent of the branch
                // above. A line containing "failed at attempt" never becomes the failure line, and
                // read, write and snapshot error lines are kept apart from it.
                lastLine = line;

                if (lowerInvariantLine.IndexOf("read error") >= 0)
                {
                    lastReadErrorLine = line;
                }
                else if (lowerInvariantLine.IndexOf("write error") >= 0)
                {
                    lastWriteErrorLine = line;
                }
                else if (lowerInvariantLine.IndexOf("unable to create volume snapshot") >= 0)
                {
                    lastVssErrorLine = line;
                }
                else if ( lowerInvariantLine.IndexOf("failed") >= 0 && lowerInvariantLine.IndexOf("failed at attempt") < 0 )
                {
                    lastFailureLine = line;
                }
            }

            if (diskFullError)
            {
                entry.Status = BackupStatus.Failed;
                return;
            }

            // The failure text is the last general failure line, else the last line read. The last
            // read, write and snapshot error lines are prefixed in that order, each followed by "
            // - ", unless one equals that text. For example, read error R and failure F give "R -
            // F". With no event lines entryText is null, Append adds nothing, and EntryText is
            // empty.
            if (entry.Status == BackupStatus.Failed)
            {
                string entryText = lastFailureLine == null ? lastLine : lastFailureLine;

                StringBuilder sb = new StringBuilder();
                if (lastReadErrorLine != null && lastReadErrorLine != entryText)
                {
                    sb.Append(lastReadErrorLine);
                    sb.Append(" - ");
                }
                if (lastWriteErrorLine != null && lastWriteErrorLine != entryText)
                {
                    sb.Append(lastWriteErrorLine);
                    sb.Append(" - ");
                }
                if (lastVssErrorLine != null && lastVssErrorLine != entryText)
                {
                    sb.Append(lastVssErrorLine);
                    sb.Append(" - ");
                }
                sb.Append(entryText);
                entry.EntryText = sb.ToString();
            }
        }

        /// <summary>
        /// Uses the same scan for a verify log: the first line containing "successfully verified"
        /// gives Succeeded and stops the scan. Otherwise EntryText is the last "verification
        /// failed" line, else the last line. A missing file and an unparsable file both get the
        /// interrupted-verify text, and NoLogFile is never set.
        /// </summary>
        public void ReadVerifyLog(out BackupLogEntry entry)
        {
            entry = new BackupLogEntry();
            entry.Status = BackupStatus.Failed;

            if (m_logXml == null)
            {
                entry.EntryText = c_verifyProcessInterrupted;
                return;
            }

            string lastLine = null;
            string lastFailureLine = null;

            foreach (string line in ReadLines())
            {
                string lowerInvariantLine = line.ToLowerInvariant();

                if (lowerInvariantLine.IndexOf("successfully verified") >= 0)
                {
                    entry.Status = BackupStatus.Succeeded;
                    break;
                }

                if (lowerInvariantLine.IndexOf("verification failed") >= 0)
                {
                    // The line is stored in its original case, like the lastLine fallback.
                    lastFailureLine = line;
                }

                lastLine = line;
            }

            if (entry.Status == BackupStatus.Failed)
            {
                entry.EntryText = lastFailureLine == null ? lastLine : lastFailureLine;
            }
        }
    }
}
