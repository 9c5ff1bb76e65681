using System;
using System.Data.SqlClient;

using Pridavex.SB.VSAInterop.DB;

namespace Pridavex.SB.VSAInterop.KServer
{
	/// <summary>
	/// Summary description for Params.
	/// </summary>
	public class Params
	{
		/// <summary>
		/// Cache of converted parameter values keyed by parameter name. It is created on first use
		/// and dropped wholesale by ClearCache, so a changed database value is only seen after the
		/// cache is cleared.
		/// </summary>
		protected static System.Collections.Hashtable s_cachedKServerParams;

		/// <summary>
		/// Gets the named param from the kserverParams table. If the param in the table
		/// does not exist, it will insert it into the table using the value passed in
		/// defaultValue. If the value is null, the contents will be inserted as a 
		/// zero-byte string. All values are inserted as strings, and returned as 
		/// strings.
		/// </summary>
		/// <param name="name">Name of the parameter</param>
		/// <param name="defaultValue">Default value to be inserted, if no value 
		/// exists in kserverParams table</param>
		/// <returns>Value of the parameter</returns>
		public static string GetValue( string name, object defaultValue ) 
		{
			// Returns the stored value when the row exists; otherwise it inserts the default and
			// returns that. The local variable is varchar(120), so a longer stored value or
			// default is cut to 120 characters in what is returned and inserted.
			string sql =
			@"
                DECLARE @paramValue varchar(120);

                SELECT @paramValue = @defaultValue;

                IF NOT EXISTS(
                    SELECT paramValue
                    FROM dbo.kserverparams
                    WHERE paramName = @name
                ) BEGIN
                    -- insert it into the db
                    INSERT INTO kserverParams
                    (paramName, paramValue)
                    VALUES
                    (@name, @paramValue)
                END
                ELSE BEGIN
                    -- use the existing value
                    SELECT @paramValue = paramValue
                    FROM kserverParams
                    WHERE paramName = @name
                END

                -- select the return value
                SELECT @paramValue
            ";

			// Explicitly create SQL parameters to avoid unnecessary calls to the database for metadata
			SqlCommand command = new SqlCommand(sql);
			// Parameter types come from the .NET values, so both are sent as strings; a null
			// default becomes an empty string through Convert.ToString.
			command.Parameters.AddRange(new SqlParameter[]
			{
				new SqlParameter("name", name),
				new SqlParameter("defaultValue", Convert.ToString(defaultValue))
			});
			
			// The SELECT always yields one row, so the scalar is the stored value or the default,
			// not a missing row.
			return (string)GenericClient.ExecuteScalar(command);
		}

		/// <summary>
		/// CacheParam
		/// </summary>
		/// <typeparam name="T">Generic Type of desired 'paramName'</typeparam>
		/// <param name="paramName">Name to store/retrieve the 'paramValue' cache item to/from.</param>
		/// <param name="defaultValue">Default value to be inserted, if no value 
		/// by 'paramName' exists in the kserverParams table</param>
		/// <returns>Typed (cast) KServerParams 'paramValue' item by 'paramName' key.</returns>
		protected static T CacheParam<T>(string paramName, T defaultValue)
		{
             // optimized, see http://stackoverflow.com/questions/1316135
            if (s_cachedKServerParams == null)
            {
                // Two requests can both see null here and each create a table; one of them is
                // lost, which only costs an extra database read.
                s_cachedKServerParams = new System.Collections.Hashtable();
            }

			// A cached entry is returned as stored, so a later call with a different default or
			// type for the same name gets the first result.
			if ( s_cachedKServerParams.ContainsKey( paramName ) )
				return (T)s_cachedKServerParams[paramName];

			// The default is written to the database as text, so it must round-trip through the
			// conversion below; for example 10.0 is stored as "10" and read back as 10.
			string pVal = GetValue( paramName, defaultValue );

			object val = null;

			// Figure out what type of value needs to be converted
			System.Type valType = typeof( T );

			// Only int, string, long, uint, double and bool are supported; any other T throws
			// before anything is cached.
			if ( valType ==  typeof( int  ) )
			{
				// Convert.ToInt32 on a null string gives 0 and on non-numeric text throws
				// FormatException.
				val = Convert.ToInt32( pVal );
			}
			else if ( valType == typeof( string ) )
			{
				val = pVal;
			}
			else if ( valType == typeof( long ) )
			{
				val = Convert.ToInt64( pVal ) ;
			}
			else if ( valType == typeof( uint ) )
			{
				// A negative stored value makes Convert.ToUInt32 throw OverflowException.
				val = Convert.ToUInt32( pVal );
			}
			else if ( valType == typeof( double ) )
			{
				val = Convert.ToDouble( pVal );
			}
			else if ( valType == typeof( bool ) )
			{
				// A null value reads as false rather than throwing.
				if ( pVal == null )
				{
					val = false;
				}
				else
				{
					pVal = pVal.ToLowerInvariant();
					// Only "true", "t" and "1", in any case, count as true; "yes" or "on" read as
					// false.
					val = pVal == "true" || pVal == "t" || pVal == "1";
				}
			}
			else
			{
				throw new InvalidOperationException( "Trying to cache a KServer param of unknown value" );
			}

			s_cachedKServerParams[paramName] = val;
			return ( T )val;
		}

        /// <summary>
        /// Clears the parameter cache
        /// </summary>
        public static void ClearCache() 
        {
            s_cachedKServerParams = null; // optimized, see http://stackoverflow.com/questions/1316135
        }

		// 
		// It is necessary to not have Setters for these properties so they will be serialized
		// on the client and sent to the VSA::KServer object
		//
		public static double AgentIsInAdminScopeTimeout 
		{
			get 
			{ 
				// Each property reads through CacheParam and inserts its default into the table on
				// first read when no row exists.
				return CacheParam( "agentIsInAdminScopeTimeout", 10.0 ); 
			}
		}
		 

		public static bool ClassesRootEnabled 
		{
			get 
			{ 
				return CacheParam( "classesRootEnabled", false ); 
			}
		}
		 
		public static uint MaxRelayWaitDurationSeconds 
		{
			get 
			{ 
				return CacheParam( "maxRelayWaitDurationSeconds", (uint)60 ); 
			}
		}
		 
		public static bool MacSupportEnabled 
		{
			get 
			{ 
				return CacheParam( "macSupportEnabled", false );
			}
		}
		 

		public static uint P2PAgentProcedureTimeout 
		{
			get 
			{ 
				return CacheParam( "p2pAgentProcedureTimeout", (uint)120000 ); 
			}
		}
		 
		public static uint P2PAgentProcedureCompletePollingInterval 
		{
			get 
			{ 
				return CacheParam( "p2pAgentProcedureCompletePollingInterval", (uint)1500 ); 
			}
		}
		 
		public static uint P2PAgentProcedureCompletePollingTimeout 
		{
			get 
			{ 
				return CacheParam( "p2pAgentProcedureCompletePollingTimeout", (uint)30000 ); 
			}
		}
		 

		public static uint P2PDefaultPort 
		{
			get 
			{ 
				return CacheParam( "p2pDefaultPort", (uint)5250 ); 
			}
		}
		 
		public static uint P2PDefaultPortAttemptRange 
		{
			get 
			{ 
				return CacheParam( "p2pDefaultPortAttemptRange", (uint)16 ); 
			}
		}
		 
		public static uint P2PDefaultSessionKeyLength 
		{
			get 
			{ 
				return CacheParam( "p2pDefaultSessionKeyLength", (uint)32 ); 
			}
		}
		 

		public static uint P2PDesktopThumbnailImageHeight 
		{
			get 
			{ 
				return CacheParam( "p2pDesktopThumbnailImageHeight", (uint)160 ); 
			}
		}
		 
		public static uint P2PDesktopThumbnailImageWidth 
		{
			get 
			{ 
				return CacheParam( "p2pDesktopThumbnailImageWidth", (uint)200 ); 
			}
		}
		 
		public static uint P2PPluginReadyPollingInterval 
		{
			get 
			{ 
				return CacheParam( "p2pPluginReadyPollingInterval", (uint)500 ); 
			}
		}
		 
		public static uint P2PPluginPollingMaxAttempts 
		{
			get 
			{ 
				return CacheParam( "p2pPluginPollingMaxAttempts", (uint)10 ); 
			}
		}
		 
		public static uint P2PPluginRefreshIntervalLong 
		{
			get 
			{ 
				return CacheParam( "p2pPluginRefreshIntervalLong", (uint)5000 ); 
			}
		}
		 
		public static uint P2PPluginRefreshIntervalShort 
		{
			get 
			{ 
				return CacheParam( "p2pPluginRefreshIntervalShort", (uint)1000 ); 
			}
		}
		 
		public static bool P2PUseRelay 
		{
			get 
			{ 
				return CacheParam( "p2pUseRelay", true );
			}
		}
		 

		public static string PrimaryStunServerAddress 
		{
			get 
			{ 
				return CacheParam( "primaryStunServerAddress", "stun.relay.example" ); 
			}
		}
		 

		public static uint RealPageLoadTimeoutMsecs 
		{
			get 
			{ 
				// The key spelling differs from the property name; the stored row is named
				// realOnPageLoadTimeoutMsecs.
				return CacheParam<uint>( "realOnPageLoadTimeoutMsecs", 500 ); 
			}
		}
		 

		public static uint StatsMaxScriptComplete 
		{
			get 
			{ 
				return CacheParam( "statsMaxScriptComplete", (uint)60 ); 
			}
		}
		 
		public static uint StatsMaxRelayLoaded 
		{
			get 
			{ 
				return CacheParam( "statsMaxRelayLoaded", (uint)80 ); 
			}
		}
		 
		public static uint StatsMaxRlyConn 
		{
			get 
			{ 
				return CacheParam( "statsMaxRlyConn", (uint)40 ); 
			}
		}
		 
		public static uint StatsMaxUdtConn 
		{
			get 
			{ 
				return CacheParam( "statsMaxUdtConn", (uint)60 ); 
			}
		}
		 
		public static uint StatsMaxStun 
		{
			get 
			{ 
				return CacheParam( "statsMaxStun", (uint)10 ); 
			}
		}
		 

		public static string StunServerOverrideIP
		{
			get 
			{ 
				// An empty default means no override; callers test Length, so an empty stored
				// value turns the override off.
				return CacheParam( "stunServerOverrideIp", string.Empty ); 
			}
		}
		 
		public static uint RemoteControlPort 
		{
			get 
			{
                return CacheParam("remoteControlPort", (uint)3389); 
			}
		}

		public static bool UseDebugExtLibrary
		{
			get
			{
                return CacheParam("useDebugExtLibrary", false); 
			}
		}

		public static uint VncPort 
		{
			get 
			{ 
				return CacheParam( "vncPort", (uint)5900 ); 
			}
		}

		/// <summary>
		/// Master only setting on the System > Configure Page
		/// </summary>
		public static bool NewDesktopAccessEnabled
		{
			get
			{
				return CacheParam( "newDesktopAccessEnabled", false );
			}
		} 
			
		/// <summary>
		/// Only master administrators can write; for anyone else the call returns without error.
		/// Only existing rows are updated, and no row is inserted for an unknown name. The cache is
		/// cleared, so the next read sees the new value.
		/// </summary>
		public static void SetKServerParam( string paramName, object paramValue )
        {
            if ( Admin.AdminInfo.GetLoggedInAdminInfo().IsMaster )
            {
                string sql = "UPDATE kserverparams SET paramValue = " +
                                "@paramValue WHERE paramName = @paramName";
                SqlCommand command = new SqlCommand( sql );
                command.Parameters.AddWithValue( "paramValue", paramValue );
                command.Parameters.AddWithValue( "paramName", paramName );

                GenericClient.ExecuteNonQuery( command );
                ClearCache();
            }
        }
    }
}
