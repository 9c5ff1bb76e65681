/*
 * Raises a low-free-space alert for an agent's image destination when a configured threshold is
 * above the current free space. The constructor stores the agent, byte count, location and backup
 * type. ShouldAlert converts bytes to megabytes and queries alertBackup, and AlertParameters
 * reports the location together with that same megabyte figure.
 */
using System;
using System.Collections.Specialized;
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop.Alert;
using Pridavex.SB.VSAInterop.DB;
using System.Globalization;

namespace BudrLib.Alerts
{
    /// <summary>
    /// Low free space alert for the image destination. freeSpace is in bytes.
    /// </summary>
    public class FreeSpaceAlert : AlertBase
    {
        private string m_agentGuid;
        /// <summary>
        /// Free space is held in bytes and divided by 1,000,000 (decimal megabytes, not 1,048,576)
        /// wherever it is used.
        /// </summary>
        private long m_freeSpace;
        private string m_imageLocation;
        private BackupType m_type;

        public FreeSpaceAlert(string agentGuid, long freeSpace, string imageLocation, BackupType type)
        {
            m_agentGuid = agentGuid;
            m_freeSpace = freeSpace;
            m_imageLocation = imageLocation;
            m_type = type;
        }

        protected override bool ShouldAlert
        {
            get
            {
                // Alerts when a configured imageLocFreeSpaceBelow threshold is greater than the
                // current free megabytes.
                string s = "SELECT COUNT(*) FROM alertBackup " +
                                            " WHERE agentGuid = @agentGuid AND imageLocFreeSpaceBelow > @freeSpaceInMB";

                SqlCommand cmd = new SqlCommand(s)
                {
                    Parameters = { new SqlParameter("agentGuid", m_agentGuid), new SqlParameter("freeSpaceInMB",m_freeSpace / (1000 * 1000)) }
                };

                // Any single matching row is enough to alert, and zero rows means no alert.
                int count = Convert.ToInt32(GenericClient.ExecuteScalar(cmd));
                return count > 0;
            }
        }

        protected override int AlertId
        {
            get
            {
                return (int)AlertId2.BackupStatus;
            }
        }

        protected override System.Collections.Specialized.StringDictionary AlertParameters
        {
            get
            {
                // The reported free space uses the same truncated megabyte figure as the threshold
                // check.
                return new System.Collections.Specialized.StringDictionary() {
                    { "alertType", ((int)BackupAlertType.ImageDestinationLowFreeSpace).ToString(CultureInfo.InvariantCulture)},
                    { "agentGuid", m_agentGuid },
                    { "imageLoc", m_imageLocation },
                    { "imageLocFreeSpace", (m_freeSpace / (1000 * 1000)).ToString(CultureInfo.InvariantCulture)},
                    { "backupType", m_type == BackupType.Volume ? "volume" : "folder"}};
            }
        }
    }
}
