using System;
using System.IO;
using System.Web;
using Newtonsoft.Json;
using Pridavex.SB.VSAInterop.LiveConnectAPI;

namespace Example
{
    /// <summary>
    /// The site as a LiveConnect application: plugins.json and services.json are loaded at start, the
    /// plugins again when their file changes; .aspx requests other than the sign-in need a valid session.
    /// </summary>
    public class Global : LiveConnectApplication
    {
        protected override string PluginsJSONFile
        {
            get { return Path.Combine(HttpRuntime.AppDomainAppPath, "plugins.json"); }
        }

        public override ServiceResourceList LoadServices()
        {
            return JsonConvert.DeserializeObject<ServiceResourceList>(File.ReadAllText(Path.Combine(HttpRuntime.AppDomainAppPath, "services.json")));
        }

        protected override bool PageRequiresSession(string filePath)
        {
            return !filePath.EndsWith("SignIn.aspx", StringComparison.OrdinalIgnoreCase);
        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {
            CheckForUpdatedPlugins();
        }
    }
}
