/*
 * Loads one agent's backup settings from the backupParams table and serves them for either a
 * volume or a folder backup. The constructor runs a parameterized query by agent GUID and copies
 * the first returned row into fields. If no row matches, every field keeps its default of zero or
 * null. Most settings are stored twice, once for each kind of backup, and the paired properties
 * choose one by the type passed to SetType. Those properties throw a BackupException until SetType
 * has been called, so callers must set the type first. Id, PostScriptId, PostScriptCondition and
 * BackupPassword need no type.
 */
namespace BudrLib
{
    using Pridavex.SB.VSAInterop.DB;
    using System;
    using System.Data;
    using System.Data.SqlClient;

    public class BackupParameters
    {
        public BackupParameters(string agentGuid)
        {
            // ISNULL gives each nullable column a default, so the conversions below never meet
            // DBNull. imageLoc and ftpPath get no default, and Convert.ToString turns a DBNull in
            // them into an empty string.
            string sql = @"SELECT backupParamsId, ISNULL(incDiff, 0) AS incDiff, ISNULL(incDiffFldr, 0) AS incDiffFldr, 
                ISNULL(autoVerifyVol, 0) AS autoVerifyVol, ISNULL(autoVerifyFldr, 0) AS autoVerifyFldr, 
                imageLoc, ftpPath, ISNULL(afterVolScriptId, 0) AS afterVolScriptId, 
                ISNULL(postCondition, -1) AS postCondition, ISNULL(diffCleanId, 0) AS diffCleanId,  
                ISNULL(diffFldrId, 0) AS diffFldrId, ISNULL(backupPass, '') AS backupPass, 
                ISNULL(shouldStitchVolume, 0) AS shouldStitchVolume, 
                ISNULL(shouldStitchFolder, 0) AS shouldStitchFolder FROM backupParams 
                WHERE agentGuid = @agentGuid";
            SqlCommand command = new SqlCommand(sql)
            {
                Parameters =
                {
                    new SqlParameter("agentGuid", agentGuid)
                }
            };
            DataTable table = GenericClient.ExecuteDataTable(command);
            // Only the first row is read; any further rows for the same agent are ignored.
            if (table.Rows.Count > 0)
            {
                m_backupParamsId = Convert.ToInt32(table.Rows[0]["backupParamsId"]);
                m_incDiff = Convert.ToInt32(table.Rows[0]["incDiff"]);
                m_incDiffFldr = Convert.ToInt32(table.Rows[0]["incDiffFldr"]);
                m_autoVerifyVol = Convert.ToInt32(table.Rows[0]["autoVerifyVol"]);
                m_autoVerifyFldr = Convert.ToInt32(table.Rows[0]["autoVerifyFldr"]);
                m_imageLoc = Convert.ToString(table.Rows[0]["imageLoc"]);
                m_ftpPath = Convert.ToString(table.Rows[0]["ftpPath"]);
                m_afterVolScriptId = Convert.ToInt32(table.Rows[0]["afterVolScriptId"]);
                // A null postCondition has already become -1 through ISNULL, and this cast carries
                // that -1 into the enum unchanged.
                m_postCondition = (BackupPostScriptCondition)table.Rows[0]["postCondition"];
                m_diffCleanId = Convert.ToInt32(table.Rows[0]["diffCleanId"]);
                m_diffFldrId = Convert.ToInt32(table.Rows[0]["diffFldrId"]);
                m_backupPass = Convert.ToString(table.Rows[0]["backupPass"]);
                // The stitch columns go through a byte before the enum cast, so a stored 1 becomes
                // the SyntheticFullOption with value 1.
                m_syntheticFullOptionVolume = (SyntheticFullOption)Convert.ToByte(table.Rows[0]["shouldStitchVolume"]);
                m_syntheticFullOptionFolder = (SyntheticFullOption)Convert.ToByte(table.Rows[0]["shouldStitchFolder"]);
            }
        }

        private int m_backupParamsId;
        public int Id
        {
            get { return m_backupParamsId; }
        }

        /// <summary>
        /// Stays null until SetType is called. Every type-dependent getter checks it before
        /// choosing the volume or folder field.
        /// </summary>
        private BackupType? m_type;
        public void SetType(BackupType type)
        {
            m_type = type;
        }

        private int m_incDiff;
        private int m_incDiffFldr;
        public BackupPartialType IncrementalOrDifferential
        {
            get
            {
                if (!m_type.HasValue)
                {
                    throw new BackupException("You must call SetType before getting this field");
                }

                // Volume reads the volume column, and any other backup type reads the folder
                // column. The stored number is cast to BackupPartialType without a range check.
                if (m_type == BackupType.Volume)
                {
                    return (BackupPartialType)m_incDiff;
                }
                else
                {
                    return (BackupPartialType)m_incDiffFldr;
                }
            }
        }

        private int m_autoVerifyVol;
        private int m_autoVerifyFldr;
        public bool AutoVerify
        {
            get
            {
                if (!m_type.HasValue)
                {
                    throw new BackupException("You must call SetType before getting this field");
                }

                if (m_type == BackupType.Volume)
                {
                    // Only a stored 1 counts as enabled. A 0, a null that ISNULL turned into 0, or
                    // any other number gives false.
                    return m_autoVerifyVol == 1;
                }
                else
                {
                    return m_autoVerifyFldr == 1;
                }
            }
        }

        private string m_imageLoc;
        private string m_ftpPath;
        public string ImageLocation
        {
            get
            {
                if (!m_type.HasValue)
                {
                    throw new BackupException("You must call SetType before getting this field");
                }

                if (m_type == BackupType.Volume)
                {
                    // Volume backups report imageLoc as their location, and every other type
                    // reports ftpPath.
                    return m_imageLoc;
                }
                else
                {
                    return m_ftpPath;
                }
            }
        }

        /// <summary>
        /// Unlike the paired settings, only the volume-named column is read here, and it is
        /// returned for every backup type.
        /// </summary>
        private int m_afterVolScriptId;
        public int PostScriptId
        {
            get { return m_afterVolScriptId; }
        }

        private BackupPostScriptCondition m_postCondition;
        public BackupPostScriptCondition PostScriptCondition
        {
            get { return m_postCondition; }
        }

        private int m_diffCleanId;
        private int m_diffFldrId;
        public int DifferentialCleanupScriptId
        {
            get
            {
                if (!m_type.HasValue)
                {
                    throw new BackupException("You must call SetType before getting this field");
                }

                // A null column was turned into 0 by ISNULL, so callers get 0 here when no script
                // is set for the chosen type.
                if (m_type == BackupType.Volume)
                {
                    return m_diffCleanId;
                }
                else
                {
                    return m_diffFldrId;
                }
            }
        }

        private string m_backupPass;
        public string BackupPassword
        {
            get { return m_backupPass; }
        }

        private SyntheticFullOption m_syntheticFullOptionVolume;
        private SyntheticFullOption m_syntheticFullOptionFolder;
        public SyntheticFullOption SyntheticFullOption
        {
            get
            {
                if (!m_type.HasValue)
                {
                    throw new BackupException("You must call SetType before getting this field");
                }

                // Volume returns the value from shouldStitchVolume, and any other type returns the
                // value from shouldStitchFolder.
                if (m_type == BackupType.Volume)
                {
                    return m_syntheticFullOptionVolume;
                }
                else
                {
                    return m_syntheticFullOptionFolder;
                }
            }
        }
    }
}
