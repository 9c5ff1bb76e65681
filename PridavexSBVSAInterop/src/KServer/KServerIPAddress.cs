using System;
using System.Data.SqlClient;
using System.Net;
using Pridavex.SB.VSAInterop.DB;

namespace Pridavex.SB.VSAInterop.KServer
{
	/// <summary>
	/// Summary description for GetKServerIPAddress.
	/// </summary>
	public class KServerIPAddress
	{
		private string m_ipAddressString;

		/// <summary>
		/// Must check for successful context return value.
		/// </summary>
		public KServerIPAddress() 
		{
			// Any failure, including an empty result, surfaces as GetKServerIPAddressFailed; an
			// existing one is rethrown without wrapping.
			try
			{
				m_ipAddressString = GetKServerIpInfo();
				if(null == m_ipAddressString || 0 == m_ipAddressString.Length)
				{
					throw new GetKServerIPAddressFailed();
				}
			}
			catch(GetKServerIPAddressFailed)
			{
				throw;
			}
			catch(System.Exception e)
			{
				throw new GetKServerIPAddressFailed(e);
			}
		}

		public string IPAddress
		{
            get { return m_ipAddressString; }
		}

		// GetKServerIpInfo Returns the Server IP as a source
		//  identity between client and the server, in the case
		//  that we are working behind a NAT.
		// Return value is the KServer IP Address. 
		public string GetKServerIpInfo()
		{
			const string commandText = 
				@"SELECT serverIp
					FROM serverInfo
					WHERE serverName IN 
						(SELECT servername FROM siteparams)";

			// Convert.ToString turns a missing row or NULL into an empty string, which the
			// constructor treats as failure.
			m_ipAddressString = Convert.ToString( GenericClient.ExecuteScalar(new SqlCommand(commandText)) );

			return m_ipAddressString;
		}
	}

	public class GetKServerIPAddressFailed : System.ApplicationException
	{
		public GetKServerIPAddressFailed() : base() {}
		public GetKServerIPAddressFailed( System.Exception nested ) : base( "KServerIPAddress Failed", nested ) {}
	}

	public class InvalidKServerIPAddress : System.ApplicationException
	{
		public InvalidKServerIPAddress( string ipAddressString ) : base( "IP address = '" + ipAddressString + "'" ) {}
	}
}
