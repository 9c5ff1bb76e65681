/*
 * Data holders for the files the KLC scripts write: Name is the file, Path is its folder prefix,
 * and the lists group relay and service files for Windows and Mac.
 */
using System.Collections.Generic;

namespace Pridavex.SB.VSAInterop.LiveConnectAPI
{
    public class ServiceResource
    {
        public string Name;
        public string Path;
    }

    public class ServiceResourceList
    {
        public List<ServiceResource> WindowsRelay { get; set; }
        public List<ServiceResource> MacRelay { get; set; }
        public List<ServiceResource> WindowsServices { get; set; }
        public List<ServiceResource> MacServices { get; set; }
    }
}
