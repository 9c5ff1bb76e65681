/*
 * Adds one named, expiring row to tempData, first cutting its value to at most MaxValueLength
 * characters.
 */
using System;
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop.DB;

namespace Pridavex.SB.VSAInterop.DBData
{
    /// <summary>
    /// Named values kept in the tempData table until they expire.
    /// </summary>
    public class TempData
    {
        public const int MaxValueLength = 4000;

        public static void InsertTempData(string name, string value, DateTime expires)
        {
            SqlCommand cmd = new SqlCommand(
                "INSERT INTO tempData (tempName, tempValue, expireTemp) VALUES (@tempName, @newValue, @expireTemp)");
            cmd.Parameters.Add(new SqlParameter("tempName", name));
            // Example: a 5000-character value is stored as its first 4000 characters. A null value
            // throws here, before any insert. Each call adds a new row, and this method does not
            // check for duplicate names.
            cmd.Parameters.Add(new SqlParameter("newValue", value.Substring(0, Math.Min(MaxValueLength, value.Length))));
            cmd.Parameters.Add(new SqlParameter("expireTemp", expires));
            GenericClient.ExecuteNonQuery(cmd);
        }
    }
}
