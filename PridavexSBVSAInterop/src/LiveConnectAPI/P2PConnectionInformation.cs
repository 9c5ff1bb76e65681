using System;
using System.Text;
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.KServer;

namespace Pridavex.SB.VSAInterop.LiveConnectAPI
{
	public class P2PConnectionInformation
	{
		/// <summary>
		/// Session ids stay within this range, so every id has nine digits.
		/// </summary>
		private const int SESSION_MIN_VALUE = 100000000;
		private const int SESSION_MAX_VALUE = 999999999;
		
		private int m_agentPort = 0;
		private string m_relayIpAddress = null;
		private string m_sessionKey = null;
		private string m_portRange = null;
		private string m_kserverIpAddress = null;
		private string m_serviceIpAddressList = null;

		public P2PConnectionInformation
			(
			string agentGuid
			)
		{
			AgentGuid = agentGuid;
			AgentIPAddress agentIP = new AgentIPAddress( AgentGuid );
			AgentIP = agentIP.IPAddress;
			
			// Seeded from a new GUID, so two objects built close together do not share a seed.
			System.Random r = new Random( Guid.NewGuid().GetHashCode() );
			// Random.Next excludes its upper bound, so SESSION_MAX_VALUE itself is never chosen.
			SessionId = Convert.ToUInt32( r.Next( SESSION_MIN_VALUE, SESSION_MAX_VALUE ) );
		}
		
		public uint SessionId { get; set; }
		public string AgentIP { get; set; }
		public string AgentGuid { get; set; }
		
		/// <summary>
		/// Each read builds a new AgentPort and overwrites the stored value, so the value is never
		/// cached.
		/// </summary>
		public int AgentPort
		{
			get
			{
				AgentPort p = new AgentPort();
				m_agentPort = p.Port;
				
				return m_agentPort;
			}
		}
	
		public string AgentConnectionIP
		{
			get
			{
				// Over a relay the agent is reached through a local endpoint, so the address is
				// loopback.
				if (Params.P2PUseRelay)
				{
					return "localhost";
				}
				else
				{
					return AgentIP;
				}
			}
		}
		
		public string RelayIPAddress
		{
			get
			{
				// Looked up once and cached. The server's own GUID uses the server address; any
				// other agent uses its check-in address.
				if( m_relayIpAddress == null )
				{
					if( AgentGuid == KServerGuid.Value )
					{
						KServerIPAddress serverIP = new KServerIPAddress();
						m_relayIpAddress = serverIP.IPAddress;
					}
					else
					{
						AgentCheckinIPAddress agentIP = new AgentCheckinIPAddress( AgentGuid );
						m_relayIpAddress = agentIP.IPAddress;
					}
				}
				
				return m_relayIpAddress;
			}
		}
		
		public string SessionKey
		{
			get
			{
				if( m_sessionKey == null )
				{
					//
					//	Build a session key from Guids.
					//
					m_sessionKey = BuildSessionKey();
					// Each GUID adds 32 hex characters. Example: length 40 joins two GUIDs (64
					// chars) and cuts the result to 40.
					while( m_sessionKey.Length < DefaultSessionKeyLength )
					{
						m_sessionKey += BuildSessionKey();
					}
					
					//
					//	Trim the session key to the default length.
					//
					m_sessionKey = m_sessionKey.Substring( 0, Convert.ToInt32( DefaultSessionKeyLength ) );
				}
				
				return m_sessionKey;
			}
		}
		
		private string BuildSessionKey()
		{
			return Guid.NewGuid().ToString( "N" );
		}
		
		public string PortRange
		{
			get
			{
				if( m_portRange == null )
				{
					uint portRangeBegin = Params.P2PDefaultPort;
					// Both ends are included. Example: port 5000 with a range of 10 gives
					// "5000-5010".
					m_portRange = String.Format( "{0}-{1}", portRangeBegin, portRangeBegin + DllHostPortRange );
				}
				
				return m_portRange;
			}
		}
		
		public string KServerIPAddress
		{
			get
			{
				if( m_kserverIpAddress == null )
				{
					KServerIPAddress k = new KServerIPAddress();
					m_kserverIpAddress = k.IPAddress;
				}
				
				return m_kserverIpAddress;
			}
		}
		
		public uint DefaultSessionKeyLength
		{
			get { return Params.P2PDefaultSessionKeyLength; }
		}
		
		public uint DllHostPortRange
		{
			get { return Params.P2PDefaultPortAttemptRange; }
		}

		public uint PluginReadyPollingIntervalMsecs
		{
			get { return Params.P2PPluginReadyPollingInterval; }
		}
		
		public string StunServerOverrideIp
		{
			get { return Params.StunServerOverrideIP; }
		}
		
		public string PrimaryStunServerAddress
		{
			get { return Params.PrimaryStunServerAddress; }
		}

		public string ServiceIPAddressList
		{
			get
			{
				// Testing IsNullOrEmpty means an empty result is rebuilt on every read.
				if( String.IsNullOrEmpty( m_serviceIpAddressList ) )
				{
					StringBuilder list = new StringBuilder();
					
					if( AgentGuid == KServerGuid.Value )
					{
						//
						// If the debug agent helper is connecting to this machine, add loopback as the first address
						// in the list.
						//
						list.Append( "localhost:" + AgentPort + "," + KServerIPAddress + ":" + AgentPort );
					}
					else
					{
						AgentCheckinIPAddress agentIP = new AgentCheckinIPAddress( AgentGuid );
						
						//
						//	Add the first service IP address for the agent to the list as the first address.
						//
						list.Append( agentIP.PrimaryKServerCheckInIPAddress + ":" + AgentPort );
				
						//
						//	Add the second service IP address for the agent to the list as the second address if it
						//	is unique.
						//
						if( agentIP.PrimaryKServerCheckInIPAddress != agentIP.SecondaryKServerCheckInIPAddress )
						{
							list.Append( "," + agentIP.SecondaryKServerCheckInIPAddress + ":" + AgentPort );
						}

						//
						//	Add the VSA's local IP address, if available, to the list as the third address if it is
						//	unique.
						//
						if( agentIP.PrimaryKServerCheckInIPAddress != KServerIPAddress
							&& agentIP.SecondaryKServerCheckInIPAddress != KServerIPAddress )
						{
							list.Append( "," + KServerIPAddress + ":" + AgentPort );
						}
					}
					
					m_serviceIpAddressList = list.ToString();
				}
				
				return m_serviceIpAddressList;
			}
		}
	} // P2PConnectionInformation class.
} // Pridavex.SB.VSAInterop.LiveConnectAPI namespace.
