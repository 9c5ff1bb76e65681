using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.AgentProcedure;
using Pridavex.SB.VSAInterop.AgentProcedure.Action;

namespace Pridavex.SB.VSAInterop.LiveConnectAPI
{
    /////////////////////////////////////////////////////////////////////////
    /// Clean old log files from KLC
    /// Create a procedure get the variable agentinstallDir
    /// script write VSAHiddenFiles/KLC/LogFileCleaner.exe using "agentinstallDir"
    /// script execute "#agentinstallDir#/LogFileCleaner.exe -n 14" without waiting ("Delete all but the 14 newest files")
    /////////////////////////////////////////////////////////////////////////
    public class CleanKLCLogsScript : Script
    {
        public CleanKLCLogsScript( string agentGuid )
        {
            // The cleaner keeps the 14 newest log files.
            string numLogsToKeep = "-n 14";
            var machineName = new AgentName( agentGuid );
            this.Name = string.Format( "Clean old KLC Logs from {0}", machineName.DisplayNameWithDefault );

            // The directory variable must be defined first, because the later actions expand
            // #agentinstallDir#.
            AddAction( new DefineAgentInstallDirectoryPath( "agentinstallDir" ) );
            AddAction( new WriteFile( @"VSAHiddenFiles\KLC\LogFileCleaner.exe", "#agentinstallDir#\\LogFileCleaner.exe" ) );
            // The procedure does not wait for the cleaner to finish.
            AddAction( new ExecuteFile( @"#agentinstallDir#\LogFileCleaner.exe", numLogsToKeep,
                RunAs.System, Continue.WithoutWaiting ) );
        }
    }
}
