/*
 * Reads an agent's network details from the userIpInfo table and checks its IP address when the
 * object is built. The constructor calls GetAgentIpInfo, which fills the MAC, IP, subnet, default
 * gateway and connection gateway fields from the first matching row and returns the IP string. The
 * read-only properties then only expose those fields. If there is no row, or the address does not
 * parse, the constructor throws GetAgentIPAddressFailed.
 */
using System;
using System.Data;
using System.Net;
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop.DB;

namespace Pridavex.SB.VSAInterop.Agent
{
    public class AgentIPAddress
    {
        public AgentIPAddress(string agentGuid)
        {
            try
            {
                this.m_ipAddressString = GetAgentIpInfo(agentGuid);
                if (m_ipAddressString == null || m_ipAddressString.Length == 0)            
                    throw new GetAgentIPAddressFailed(agentGuid); 
            
                // TryParse is used only to check the format and its parsed value is discarded.
                // IPAddress returns the string as read, so a value such as 'host01' fails here.
                System.Net.IPAddress unusedVariable;
                if (!System.Net.IPAddress.TryParse(m_ipAddressString,out unusedVariable))
                    throw new InvalidAgentIPAddress(agentGuid, m_ipAddressString);
                
            }
            catch (GetAgentIPAddressFailed)
            {
                // This rethrows as is, so the failure raised above is not wrapped a second time by
                // the general catch below.
                throw;
            }
            catch (Exception e)
            {
                // Everything else is wrapped so callers only need to catch
                // GetAgentIPAddressFailed, with the original kept as InnerException. This includes
                // InvalidAgentIPAddress and database errors.
                throw new GetAgentIPAddressFailed(agentGuid, e);
            }
        }
        
        public string MACAddress { get {return this.m_macAddressString;} }
        public string IPAddress { get { return this.m_ipAddressString; } }
        public string SubnetMask { get { return this.m_subnetMaskString; } }
        public string DefaultGateway { get { return this.m_defaultGatewayString; } }
        public string ConnectionGatewayIp { get { return this.m_connectionGatewayIp; } }

        /// <summary>
        /// This method is public, so it can run again on an existing instance. A later call that
        /// finds no row leaves all five fields unchanged and returns the earlier IP.
        /// </summary>
        public string GetAgentIpInfo(string agentGuid)
        {
            String sqlSelectAgentIpInfo = @"	SELECT 
													ISNULL(macAddr, '00-00-00-00-00-00') AS macAddress,
													ISNULL(ipAddress, '0.0.0.0') AS ipAddress,
													ISNULL(subnetMask, '0.0.0.0') AS subnetMask,
													ISNULL(defaultGateway, '0.0.0.0') AS defaultGateway,
													ISNULL(connectionGatewayIp, '0.0.0.0') AS connectionGatewayIp
												FROM userIpInfo
												WHERE agentGuid = @agentGuid";

            SqlCommand selectAgentIpInfo = new SqlCommand(sqlSelectAgentIpInfo);
            selectAgentIpInfo.Parameters.Add(new SqlParameter("agentGuid", agentGuid));
            DataTable ipInfo = GenericClient.ExecuteDataTable(selectAgentIpInfo);

            // If more than one row matches the agent, only the first is used.
            if (ipInfo.Rows.Count > 0)
            {
                DataRow ipRow = ipInfo.Rows[0];
                this.m_macAddressString = Convert.ToString(ipRow["macAddress"]);
                this.m_ipAddressString = Convert.ToString(ipRow["ipaddress"]);
                this.m_subnetMaskString = Convert.ToString(ipRow["subnetMask"]);
                this.m_defaultGatewayString = Convert.ToString(ipRow["defaultGateway"]);
                this.m_connectionGatewayIp = Convert.ToString(ipRow["connectionGatewayIp"]);
            }
            return this.m_ipAddressString;
        }

        #region Constants
        public const string LoopbackAddress = "localhost";
        #endregion

        string m_macAddressString;
        string m_ipAddressString;
        string m_subnetMaskString;
        string m_defaultGatewayString;
        string m_connectionGatewayIp;
    }

    public class GetAgentIPAddressFailed : System.ApplicationException
    {
        public GetAgentIPAddressFailed(string agentGuid)
            : base("GetAgentIPAddressFailed failed for AgentGUID = " + agentGuid)
        { }
        public GetAgentIPAddressFailed(string agentGuid, Exception nested)
            : base("GetAgentIPAddressFailed failed for AgentGUID = " + agentGuid + ": " + nested.Message, nested)
        { }
    }

    public class InvalidAgentIPAddress : System.ApplicationException
    {
        public InvalidAgentIPAddress(string agentGuid, string ipAddressString)
            : base("InvalidAgentIPAddress IP address for AgentGuid " + agentGuid + "; IP = " + ipAddressString)
        { }
    }
}
