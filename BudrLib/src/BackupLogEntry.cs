/*
 * Holds one backup log record: a status, a main text, a NoLogFile flag, and detail strings that
 * are added one at a time and read back as one joined string.
 */
namespace BudrLib
{
    using System.Collections.Generic;

    public class BackupLogEntry
    {
        private bool m_noLogFile;
        public bool NoLogFile
        {
            get { return m_noLogFile; }
            set { m_noLogFile = value; }
        }

        private string m_entryText;
        public string EntryText
        {
            get { return m_entryText; }
            set { m_entryText = value; }
        }

        List<string> m_detailsText = new List<string>();
        public void AddDetailsText(string detailsText)
        {
            m_detailsText.Add(detailsText);
        }
        public string DetailsText
        {
            // Details come back in the order they were added, joined by " - ". For example, "disk
            // full" and then "retry failed" give "disk full - retry failed". With no details the
            // result is an empty string.
            get { return string.Join(" - ", m_detailsText.ToArray()); }
        }

        private BackupStatus m_status;
        public BackupStatus Status
        {
            get { return m_status; }
            set { m_status = value; }
        }

        public BackupLogEntry()
        {
        }

        public BackupLogEntry(BackupStatus status, string entryText)
        {
            m_status = status;
            m_entryText = entryText;
        }
    }
}
