/*
 * Reports the Live Connect plugin names joined by commas, when plugins were loaded in round-trip
 * ("o") date form, and how many Windows services are listed.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Pridavex.SB.VSAInterop.LiveConnectAPI;

namespace Example
{
    public partial class JobsHandler
    {
        static partial void AddLiveConnectJobs(Dictionary<string, Func<HttpContext, string>> jobs)
        {
            jobs["plugins"] = context => "plugins=" + String.Join(",", new List<string>(LiveConnectApplication.Plugins.PluginsCollection.Keys).ToArray())
                + " loaded=" + LiveConnectApplication.PluginsLoaded.ToString("o")
                + " windowsServices=" + LiveConnectApplication.Services.WindowsServices.Count;
        }
    }
}
