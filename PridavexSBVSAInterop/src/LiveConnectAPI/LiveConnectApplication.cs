using System;
using System.Web;
using System.IO;
using Newtonsoft.Json;
using Pridavex.Utility.Session;
using Newtonsoft.Json.Linq;


namespace Pridavex.SB.VSAInterop.LiveConnectAPI
{
    /// <summary>
    /// Common base class for the LiveConnect applications
    /// (KFrameWrapper and Watchdog)
    /// </summary>
    public abstract class LiveConnectApplication : System.Web.HttpApplication
    {
        // KLC plugins and most recent time loaded
        public static DateTime PluginsLoaded { get; private set; }
        public static PluginList Plugins { get; private set; }
        public static ServiceResourceList Services { get; private set; }
        private static readonly object s_pluginsLock = new object();

        protected abstract string PluginsJSONFile { get; }

        /// <summary>
        /// Both collections start empty so readers never see null before Application_Start runs.
        /// </summary>
        static LiveConnectApplication()
        {
            // PluginList initialized empty here
            // Actual plugins will be loaded in Application_Start()
            Plugins = new PluginList();
            Services = new ServiceResourceList();
        }

        public LiveConnectApplication()
        {
            this.PreRequestHandlerExecute +=
                new EventHandler( this.KLCApplication_PreRequestHandlerExecute );
            this.PostRequestHandlerExecute +=
                new EventHandler( this.KLCApplication_PostRequestHandlerExecute );

        }

        public abstract ServiceResourceList LoadServices();

        // Handle application start event
        public void Application_Start( object sender, EventArgs e )
        {
            this.ReloadPlugins();

            // The lock is taken on the old object and the field is then replaced, so later lockers
            // use a different object; the lock does not serialise readers of the new value.
            lock ( Services )
            {
                Services = this.LoadServices();
            }
        }

        // Session must be activated in Application_PreRequestHandlerExecute
        protected void KLCApplication_PreRequestHandlerExecute( object sender, EventArgs e )
        {
            HttpRequest request = HttpContext.Current.Request;

            // Only .aspx requests that need a session are validated; returnURL is kept in a cookie
            // before validation.
            if ( request.FilePath.Contains( ".aspx" ) && this.PageRequiresSession( request.FilePath ) )
            {
                if ( !string.IsNullOrEmpty( request.QueryString["returnURL"] ) )
                {
                    HttpCookie returnCookie = new HttpCookie( "returnURL", request.QueryString["returnURL"] );
                    HttpContext.Current.Response.Cookies.Add( returnCookie );
                }

                if ( !string.IsNullOrEmpty( request.QueryString["apiLogonGuid"] ) )
                {
                    SessionValidator.ActivateSessionFromAPI( request.QueryString["apiLogonGuid"] );
                }

                SessionValidator.ValidateHttpRequest();
            }
        }

        protected virtual bool PageRequiresSession( string filePath )
        {
            return true;
        }

        // Session must be updated in Application_PostRequestHandlerExecute
        protected void KLCApplication_PostRequestHandlerExecute( object sender, EventArgs e )
        {
           // The expiry is extended for every .aspx request, including pages that skipped
           // validation.
           if ( HttpContext.Current.Request.FilePath.Contains( ".aspx" ) )
           {
               SessionValidator.UpdateSessionExpiration();
           }
        }

        public void CheckForUpdatedPlugins()
        {
            // Is the plugins file newer than our in-memory collection?
            FileInfo pluginsFileInfo = new FileInfo( this.PluginsJSONFile );
            // Any differing timestamp triggers a reload, including an older file restored over a
            // newer one.
            if ( pluginsFileInfo.LastWriteTimeUtc != LiveConnectApplication.PluginsLoaded )
            {
                // Load updated plugins
                this.ReloadPlugins();
            }
        }

        public void ReloadPlugins()
        {
            this.LoadPlugins( this.PluginsJSONFile );
        }

        public void LoadPlugins( string pluginsJSONFile )
        {
            FileInfo pluginsList = new FileInfo( pluginsJSONFile );

            // Read all plugins text into JSON object
            JObject plugins = new JObject();

            using ( StreamReader reader = pluginsList.OpenText() )
            {
                string pluginsText = reader.ReadToEnd();
                // A parse failure throws before the existing plugin list is replaced, so the old
                // list stays in place.
                plugins = JsonConvert.DeserializeObject<JObject>( pluginsText );
            }

            // Load into plugins collection
            lock ( s_pluginsLock )
            {
                // A new list is built, and it is assigned and PluginsLoaded is set only after a
                // successful Load, so readers never see a partly loaded list.
                PluginList loadedPlugins = new PluginList();
                loadedPlugins.Load( plugins );
                LiveConnectApplication.Plugins = loadedPlugins;

                // Store plugins file version
                PluginsLoaded = pluginsList.LastWriteTimeUtc;
            }
        }
    }
}
