/*
 * Opens a new connection through ConnectionFactory for each call and builds the command with
 * Command. The connection is disposed once the command has run. Table reads the whole result
 * before the connection closes. The assembly attribute makes the test classes run one at a time,
 * because they all share the same database rows and HttpContext.Current.
 */
using System.Data;
using System.Data.SqlClient;
using Pridavex.Utility.ConnectionString;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pridavex.Tests
{
    /// <summary>
    /// Seeds and reads back rows in the database stand-in that the tests run against.
    /// Parameters are given as name, value pairs.
    /// </summary>
    internal static class Db
    {
        private static SqlCommand Command(SqlConnection conn, string sql, object[] nameValues)
        {
            SqlCommand cmd = new SqlCommand(sql, conn);
            // Parameters are read as name, value pairs. A trailing name with no value is skipped,
            // so ("a", 5, "b") adds only a = 5.
            for (int i = 0; i + 1 < nameValues.Length; i += 2)
            {
                // A null value is sent as DBNull.Value.
                cmd.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1] ?? System.DBNull.Value);
            }
            return cmd;
        }

        public static int Execute(string sql, params object[] nameValues)
        {
            using (SqlConnection conn = (SqlConnection)ConnectionFactory.OpenDbConnection())
            {
                return Command(conn, sql, nameValues).ExecuteNonQuery();
            }
        }

        public static object Scalar(string sql, params object[] nameValues)
        {
            using (SqlConnection conn = (SqlConnection)ConnectionFactory.OpenDbConnection())
            {
                return Command(conn, sql, nameValues).ExecuteScalar();
            }
        }

        public static DataTable Table(string sql, params object[] nameValues)
        {
            using (SqlConnection conn = (SqlConnection)ConnectionFactory.OpenDbConnection())
            using (SqlDataReader reader = Command(conn, sql, nameValues).ExecuteReader())
            {
                DataTable table = new DataTable();
                // Load reads the reader to its end, so the table stays usable after the reader and
                // the connection are disposed.
                table.Load(reader);
                return table;
            }
        }
    }
}
