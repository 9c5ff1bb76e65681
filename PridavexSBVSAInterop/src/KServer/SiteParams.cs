using System;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

using Pridavex.SB.VSAInterop.DB;


namespace Pridavex.SB.VSAInterop.KServer
{
	/// <summary>
	/// Summary description for SiteParams.
	/// </summary>
    public class SiteParams 
    {

        /// <summary>
        /// Accesses the siteparam table for a site-specific value.
        /// The column argument is stripped of every character other than
        ///   letters, digits and underscores before it is used in the query.
        /// </summary>
        public static string GetValue( string column )
        {
            // Removing every character outside letters, digits and underscore limits the
            // concatenated column name to an identifier; for example "web-Server Addr" becomes
            // "webServerAddr".
            Regex safetyFirst = new  Regex("[^a-z0-9_]",RegexOptions.IgnoreCase);

            var qcolumn = safetyFirst.Replace(column, "");
            String retval = ""; 

            // Only the first row is read. A missing row leaves the result as an empty string, and
            // a NULL column makes GetString throw.
            GenericClient.ExecuteSql( "SELECT " + qcolumn + " from siteparams", delegate(SqlDataReader r)
            {
                if ( r.Read() )
                {
                    retval = r.GetString( 0 );
                }
            }
            );
            return retval;
        }


        public static string WebServerAddress
        {
            get
            {
                return SiteParams.GetValue( "webServerAddr" );
            }
        }

    }
}
