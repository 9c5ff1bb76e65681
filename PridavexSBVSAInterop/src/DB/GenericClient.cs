/*
 * Routes every command through one of two paths. ExecuteNonQuery, ExecuteScalar and
 * ExecuteDataTable pass the caller's command and a run delegate to Execute, which lends it a
 * connection only when it has none and tidies up in finally. The ExecuteSql overloads always open
 * their own connection, build the command on it and hand the live reader to a callback.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Pridavex.Utility.ConnectionString;

namespace Pridavex.SB.VSAInterop.DB
{
    /// <summary>
    /// Runs commands on the server's database. A command without a connection gets a new open
    /// connection for the call; a command that already has one (for example inside a transaction)
    /// runs on it. The parameters are detached afterwards, so the same SqlParameter objects can be
    /// handed to another command. A database error is thrown as a DBException.
    /// </summary>
    public class GenericClient
    {
        public static DataTable ExecuteDataTable(SqlCommand cmd)
        {
            // The table is filled inside the delegate, so the reader is read and closed before
            // Execute's finally disposes any connection it opened.
            return Execute(cmd, delegate
            {
                DataTable table = new DataTable();
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    table.Load(reader);
                }
                return table;
            });
        }

        public static int ExecuteNonQuery(SqlCommand cmd)
        {
            return Execute(cmd, cmd.ExecuteNonQuery);
        }

        public static object ExecuteScalar(SqlCommand cmd)
        {
            return Execute(cmd, cmd.ExecuteScalar);
        }

        public static void ExecuteSql(Func<SqlConnection, SqlCommand> cmdProvider, Action<SqlDataReader> readerUser)
        {
            try
            {
                // The reader is valid only inside readerUser, since the connection closes on
                // return; with a null readerUser the command still runs.
                using (SqlConnection conn = (SqlConnection)ConnectionFactory.OpenDbConnection())
                using (SqlCommand cmd = cmdProvider(conn))
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    if (readerUser != null)
                    {
                        readerUser(reader);
                    }
                }
            }
            catch (SqlException ex)
            {
                throw new DBException(ex.Message, ex);
            }
        }

        public static void ExecuteSql(string command, Action<SqlDataReader> readerUser)
        {
            ExecuteSql(command, new SqlParameter[0], readerUser);
        }

        public static void ExecuteSql(string command, SqlParameter[] parameters, Action<SqlDataReader> readerUser)
        {
            // This path does not clear the parameters; the command is disposed with them still
            // attached.
            ExecuteSql(delegate(SqlConnection conn)
            {
                SqlCommand cmd = new SqlCommand(command, conn);
                cmd.Parameters.AddRange(parameters);
                return cmd;
            }, readerUser);
        }

        private static T Execute<T>(SqlCommand cmd, Func<T> run)
        {
            SqlConnection ownConnection = null;
            try
            {
                // A command that already has a connection is run on it as is, so that connection
                // must already be open.
                if (cmd.Connection == null)
                {
                    ownConnection = (SqlConnection)ConnectionFactory.OpenDbConnection();
                    cmd.Connection = ownConnection;
                }
                return run();
            }
            catch (SqlException ex)
            {
                // Only SqlException is wrapped; other exceptions propagate unchanged.
                throw new DBException(ex.Message, ex);
            }
            finally
            {
                // Resetting Connection to null lets the same command go through Execute again and
                // get a fresh connection.
                cmd.Parameters.Clear();
                if (ownConnection != null)
                {
                    cmd.Connection = null;
                    ownConnection.Dispose();
                }
            }
        }
    }
}
