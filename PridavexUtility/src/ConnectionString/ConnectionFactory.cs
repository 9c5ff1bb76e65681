using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace Pridavex.Utility.ConnectionString
{
    /// <summary>
    /// Connections to the server's database. The connection string is the setting "VSA" of the
    /// application's configuration (connectionStrings); the environment variable
    /// VSA_CONNECTION_STRING, when set, takes its place.
    /// </summary>
    public class ConnectionFactory
    {
        public const string SettingName = "VSA";

        public static string ConnectionString
        {
            get
            {
                string fromEnvironment = Environment.GetEnvironmentVariable("VSA_CONNECTION_STRING");
                if (!String.IsNullOrEmpty(fromEnvironment))
                {
                    return fromEnvironment;
                }
                ConnectionStringSettings setting = ConfigurationManager.ConnectionStrings[SettingName];
                if (setting == null)
                {
                    throw new ConfigurationErrorsException("The connection string setting '" + SettingName + "' is missing.");
                }
                return setting.ConnectionString;
            }
        }

        /// <summary>
        /// Opens a new connection to the database; the caller disposes it.
        /// </summary>
        public static IDbConnection OpenDbConnection()
        {
            SqlConnection conn = new SqlConnection(ConnectionString);
            conn.Open();
            return conn;
        }
    }
}
