/*
 * Builds the agent procedure that copies the KLC files to an agent and starts them.
 * PrepareForCreate checks the required properties and names the script. It then adds relay file
 * writes when UseRelay is set, followed by service file writes. Last come a start command for the
 * Windows host and, with UseRelay, a start command for the relay service, whose arguments also
 * take STUN settings from the cached KServer params.
 */
using System;
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.AgentProcedure;
using Pridavex.SB.VSAInterop.AgentProcedure.Action;

namespace Pridavex.SB.VSAInterop.LiveConnectAPI
{
    /* class used to create an agent procedure for starting the
     * KLC VSA Service on the agent */
    public class StartKLCScript : LoadKLCServiceFilesBaseScript
    {
        public string AgentGuid { get; set; }
        public int AgentPort { get; set; }
        public string IPAddress { get; set; }
        public string ServiceIPAddressList { get; set; }
        public string SessionId { get; set; }
        public string SessionKey { get; set; }
        public string PortRange { get; set; }
        /// <summary>
        /// A format string with {0} for the agent display name and {1} for SessionId; null keeps
        /// the default name.
        /// </summary>
        public string NameOverrideFormat { get; set; }

	    protected override void PrepareForCreate()
	    {
            // AgentPort, ServiceIPAddressList and NameOverrideFormat are not checked, so an unset
            // AgentPort goes into the relay arguments as 0.
            if ( string.IsNullOrEmpty( this.AgentGuid ) ||
                string.IsNullOrEmpty( this.IPAddress ) ||
				string.IsNullOrEmpty( this.SessionId ) ||
				string.IsNullOrEmpty( this.SessionKey ) ||
                string.IsNullOrEmpty( this.PortRange ) || 
                this.AgentOperatingSystem == OperatingSystemType.Unknown )
            {
                throw new ArgumentException( "Must specify all properties before creating the Start KLC Script" );
            }

            var machineName = new Agent.AgentName( AgentGuid );
            this.Name = string.Format(NameOverrideFormat ?? "Start KLC on {0} - {1}", machineName.DisplayNameWithDefault, SessionId) ;

            // The write actions are added before any run command, which keeps the file copies
            // ahead of the starts in the procedure.
            if ( this.UseRelay )
            {
                this.WriteRelay();
            }

            this.WriteServices();

            /* add a run command to 1) start the KLC service on the agent */
            if ( this.AgentOperatingSystem == OperatingSystemType.Windows )
            {
                // Only Windows gets the host start command; on Mac, the relay command is the only
                // run command, and only when UseRelay is set.
                string startKLCArgs = string.Format( "-s {0} -p {1} -k {2} -i {3}",
                    this.IPAddress, this.PortRange, this.SessionKey, this.SessionId );
                this.AddRunCommand( "DllLiveConnectHost", startKLCArgs );
            }


            /* add a run command to 2) start the VSA relay service */
            if ( this.UseRelay )
            {
                string klcRelayArgs = string.Format( "-s {0} -p {1} -l {2} -d {3} -k {4}",
                    this.ServiceIPAddressList, this.AgentPort,
                    this.SessionId, this.PortRange, this.SessionKey );

                // An empty stunServerOverrideIp param adds no -u option. PrimaryStunServerAddress
                // has a non-empty default, so -m is added unless the stored value is empty.
                if ( Pridavex.SB.VSAInterop.KServer.Params.StunServerOverrideIP.Length > 0 )
                {
                    klcRelayArgs += string.Format(" -u {0}", KServer.Params.StunServerOverrideIP);
                }

                if (KServer.Params.PrimaryStunServerAddress.Length > 0)
                {
                    klcRelayArgs += string.Format( " -m {0}", KServer.Params.PrimaryStunServerAddress );
                }

                this.AddRunCommand( "LiveConnectRelayService", klcRelayArgs );
            }
	    }

        private void AddRunCommand( string commandNameNoExtension, string commandLine )
        {
            ScriptAction action = new ScriptAction();

            if ( this.AgentOperatingSystem == OperatingSystemType.Windows )
            {
                // Windows runs the named DLL with .dll appended, and Mac runs the name as is with
                // RunOnce. Other OS values fall back to the plain ScriptAction created above,
                // though PrepareForCreate already rejects Unknown.
                action = new RunDLLCommand( commandNameNoExtension + ".dll",
                    commandLine, true, false );
            }
            else if ( this.AgentOperatingSystem == OperatingSystemType.MacOSX )
            {
                action = new RunProcCommand( commandNameNoExtension,
                    commandLine, RunProcCommand.RunFlagType.RunOnce );
            }

            this.AddAction( action, false );
        }
    }
}
