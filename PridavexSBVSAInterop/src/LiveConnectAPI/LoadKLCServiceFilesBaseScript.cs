/*
 * Adds file-write actions to an agent procedure for the relay and service files listed in
 * LiveConnectApplication.Services. Derived scripts set AgentOperatingSystem and UseRelay and then
 * call WriteRelay and WriteServices. Each of these takes the Windows list for Windows and the Mac
 * list for any other value, and passes every entry to AddWriteService, which turns it into a write
 * action for that OS.
 */
using System.Collections.Generic;
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.AgentProcedure;
using Pridavex.SB.VSAInterop.AgentProcedure.Action;

namespace Pridavex.SB.VSAInterop.LiveConnectAPI
{

    /* class derived from Script to create an agent procedure for loading the KLC
     * service from the VSAHiddenFiles directory on the KServer. */
    public abstract class LoadKLCServiceFilesBaseScript : Script
    {
        /// <summary>
        /// Must be set before WriteRelay, WriteServices or AddWriteService run, since each of them
        /// branches on it.
        /// </summary>
        public OperatingSystemType AgentOperatingSystem { get; set; }
        public bool UseRelay { get; set; }

        protected void WriteRelay()
        {
            List<ServiceResource> serviceResources;

            if ( this.AgentOperatingSystem == OperatingSystemType.Windows )
            {
                serviceResources = LiveConnectApplication.Services.WindowsRelay;
            }
            else
            {
                serviceResources = LiveConnectApplication.Services.MacRelay;
            }

            // A list left null in ServiceResourceList adds no actions instead of failing.
            if ( serviceResources != null )
            {
                foreach ( ServiceResource serviceResource in serviceResources )
                {
                    this.AddWriteService( serviceResource );
                }
            }
        }

        protected void WriteServices()
        {
            List<ServiceResource> serviceResources;

            if ( this.AgentOperatingSystem == OperatingSystemType.Windows )
            {
                serviceResources = LiveConnectApplication.Services.WindowsServices;
            }
            else
            {
                serviceResources = LiveConnectApplication.Services.MacServices;
            }

            if ( serviceResources != null )
            {
                foreach ( ServiceResource serviceResource in serviceResources )
                {
                    this.AddWriteService( serviceResource );
                }
            }
        }

        private void AddWriteService( ServiceResource service )
        {
            var action = new ScriptAction();
            // Path and Name are joined with no separator, so Path must end with one; Name alone is
            // passed as the target file name.
            string remoteFilePath = service.Path + service.Name;
            string dllName = service.Name;

            // Both platforms use SkipIfCurrent. For an OS that is neither Windows nor MacOSX, the
            // plain ScriptAction created above is what gets added.
            if ( this.AgentOperatingSystem == OperatingSystemType.Windows )
            {
                action = new WriteDLL( remoteFilePath, dllName,
                    WriteDLL.SaveFlagType.SkipIfCurrent );
            }
            else if ( this.AgentOperatingSystem == OperatingSystemType.MacOSX )
            {
                action = new WriteProcFile( remoteFilePath, dllName,
                    WriteProcFile.SaveFlagType.SkipIfCurrent );
            }

            this.AddAction( action, false );
        }
    }
}
