using System;
using System.Data.SqlClient;
using System.Web;
using Pridavex.SB.VSAInterop.DB;

namespace Pridavex.SB.VSAInterop.KServer
{
	/// <summary>
	/// Chooses http or https for agent and plugin calls back to the server.
	/// </summary>
	public class KServerScheme
	{
		/// <summary>
		/// Agent web service scheme enumeration.
		/// </summary>
		public enum Schemes
		{
			HTTP,
			HTTPS
		};
		
		private static readonly string SQL_SELECT_FORCE_HTTPS_REDIRECT =
			"SELECT * FROM tempData WHERE tempName='forceHttpsRedirect'";

		private KServerScheme() { }
		
		/// <summary>
		/// This method allows the plugin and agent to determine the web service scheme
		/// to use when making HTTP service calls to the VSA.
		/// 
		/// The VSA web service will respect the plugin and agent scheme when processing
		/// web service calls. This is necessary because the VSA can serve as a man-in-the-middle
		/// proxy for all web browser HTTP connections, amongst other functions controlled
		/// by setting the "Force HTTP->HTTPS redirection" setting.
		/// </summary>
		public static Schemes GetScheme()
		{
			//
			//	Check if the current request is on a secure connection.
			//
			bool isSecureConnection = false;
			
			// Outside a web request there is no context, so only the database setting decides.
			if (HttpContext.Current != null && HttpContext.Current.Request != null)
			{
				isSecureConnection = HttpContext.Current.Request.IsSecureConnection;
			}
			
			//
			//	If not secured on IIS web site, check if agent proxy force HTTP->HTTPS redirect is set.
			//
			if( !isSecureConnection )
			{
				// Any row named forceHttpsRedirect turns on HTTPS, whatever its stored value.
				SqlCommand cmd = new SqlCommand( SQL_SELECT_FORCE_HTTPS_REDIRECT );
				object result = GenericClient.ExecuteScalar( cmd );
				isSecureConnection = (result != null);
			}

			if( !isSecureConnection )
			{
				return Schemes.HTTP;
			}
			else
			{
				return Schemes.HTTPS;
			}
		}
		
		/// <summary>
		/// Every read may query the database.
		/// </summary>
		public static bool IsSecureConnection
		{
			get { return GetScheme() == Schemes.HTTPS; }
		}
		
		public static string GetSchemeString( Schemes scheme )
		{
			string schemeString = "";
			
			switch( scheme )
			{
				case Schemes.HTTP:
					schemeString = "http";
					break;
				case Schemes.HTTPS:
					schemeString = "https";
					break;
				default:
					// Reached only for enum values cast from integers outside HTTP and HTTPS.
					throw new InvalidKServerSchemeException( String.Format( "Unsupported scheme: {0}", scheme ) );
			}

			return schemeString;
		}

		protected class InvalidKServerSchemeException : Exception
		{
			public InvalidKServerSchemeException() { }
			public InvalidKServerSchemeException( string message ) : base( message ) { }
		}
	} // End KServerScheme class.
}
