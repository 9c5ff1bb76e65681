/*
 * Inserts one row into adminHistory for the signed-in administrator, naming the tab and function
 * visited and stamping the time of the visit.
 */
using System;
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.DB;


namespace Pridavex.SB.VSAInterop.Log
{
	/// <summary>
	/// The pages that the signed-in administrator has visited (adminHistory), newest last.
	/// </summary>
	public class AdminHistory
	{
		public static void AddEntry
			(
			string tabName,
			string functionName,
			long functionId
			)
		{
			SqlCommand cmd = new SqlCommand(
				@"INSERT INTO adminHistory
							 (adminName, tabName, functionName, functionId, eventTime)
							 VALUES
							 (@adminName, @tabName, @functionName, @functionId, @eventTime)" );
			// The name comes from the logged-in admin's record, not from a parameter, so callers
			// pass only what was visited.
			cmd.Parameters.AddWithValue( "adminName", AdminInfo.GetLoggedInAdminInfo().Name );
			cmd.Parameters.AddWithValue( "tabName", tabName );
			cmd.Parameters.AddWithValue( "functionName", functionName );
			cmd.Parameters.AddWithValue( "functionId", functionId );
			// DateTime.Now is the server's local time, not UTC.
			cmd.Parameters.AddWithValue( "eventTime", DateTime.Now );

			GenericClient.ExecuteNonQuery( cmd );
		}
	}
}
