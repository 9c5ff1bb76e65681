using System;
using Newtonsoft.Json;
using Pridavex.SB.ServerInclude;
using Pridavex.SB.VSAInterop.LiveConnectAPI;

namespace Example
{
    /// <summary>
    /// A script page: the request's script includes (script=) and initialization code (init=), the tag of the
    /// Live Connect plugin named by plugin=, and the service resources that services.json loaded.
    /// </summary>
    public class ScriptPage : KJSPage
    {
        protected JSManager JSManager { get; } = new JSManager();

        protected string PluginTag
        {
            get { return Request["plugin"] == null ? "" : LiveConnectApplication.Plugins[Request["plugin"]].CombinedTag; }
        }

        protected string Services
        {
            get { return JsonConvert.SerializeObject(LiveConnectApplication.Services); }
        }

        protected override void OnLoad(EventArgs e)
        {
            foreach (string path in Request.QueryString.GetValues("script") ?? new string[0])
            {
                JSManager.AddScriptInclude(path);
            }
            foreach (string code in Request.QueryString.GetValues("init") ?? new string[0])
            {
                JSManager.AddInitializationCode(code);
            }
            base.OnLoad(e);
        }
    }
}
