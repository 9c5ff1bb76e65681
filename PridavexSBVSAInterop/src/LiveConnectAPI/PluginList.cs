/*
 * Turns a JSON description of plugins into ready-made HTML object tags and keeps them by id. Load
 * walks each top-level property, reads its id, and builds a disabled placeholder, an optional
 * ActiveX object tag and an optional NPAPI object tag. It then combines them so the NPAPI tag sits
 * inside the ActiveX one and stores the result, and the indexer hands the tags out by id. Load
 * adds to whatever is already held, so a clean reload needs a new list.
 */
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Pridavex.SB.VSAInterop.LiveConnectAPI
{
    // Holds HTML object tags for the KLC plugins
    public class Plugin
    {
        public string Name;
        public string CombinedTag;
        public string ActiveXTag;
        public string NPTag;
        public string DisabledTag;
        public bool MacEnabled;
    }
    
    // Collection of plugins
    public class PluginList
    {
        private Dictionary<string, Plugin> m_plugins = new Dictionary<string, Plugin>();

        
        /// <summary>
        /// Throws KeyNotFoundException naming the missing plugin, instead of the dictionary's
        /// generic message.
        /// </summary>
        public Plugin this[ string pluginName ]
        {
            get
            {
                if ( !m_plugins.ContainsKey( pluginName ) )
                {
                    throw new KeyNotFoundException( string.Format( "The given plugin, {0}, was not found", pluginName ) );
                }

                return m_plugins[pluginName];
            }
        }

        /// <summary>
        /// Returns the backing dictionary itself, so changes made through it change this list.
        /// </summary>
        public Dictionary<string, Plugin> PluginsCollection 
        { 
            get
            {
                return m_plugins;
            }
        }
        
        public void Load( JObject plugins )
        {
            // Properties to load for NPAPI plugin tags
            Dictionary<string, string> nsProps = new Dictionary<string, string>();
            // Keys are the attribute names written into the tag and values are the JSON keys read
            // from the ns object; here both are the same.
            nsProps.Add( "height", "height" );
            nsProps.Add( "width", "width" );

            // The property name itself is not used. Entries are keyed by the id inside each value,
            // so if two entries share an id only the later one remains.
            foreach ( JProperty plugin in plugins.Children() )
            {
                Plugin loadedPlugin = new Plugin();
                JToken pluginChildren;

                pluginChildren = plugin.Value;

                // Generate tags based on parsed JSON

                string id = pluginChildren.Value<string>( "id" );
                // Example: id "rc" gives the placeholder div with id rc, the ActiveX object id rcX
                // and the NPAPI object id rcNP.
                loadedPlugin.DisabledTag = "<div id='" + id + "' disabled='true'></div>";
                loadedPlugin.ActiveXTag = string.Empty;

                // activeX tag
                if ( pluginChildren["activeX"] != null )
                {
                    JToken axChildren = pluginChildren["activeX"];
                    // The opening tag is left unclosed here so that the NPAPI tag can be nested
                    // inside it below. The codebase joins path and requiredVersion with #VERSION=.
                    loadedPlugin.ActiveXTag = 
                        "<object\n" +
                        "   id='" + id + "X'\n" +
                        "   name='" + id + "X'\n" +
                        "   classid='" + axChildren.Value<string>( "classid" ) + "'\n" +
                        "   codebase='" + axChildren.Value<string>( "path" ) +
                        "#VERSION=" + axChildren.Value<string>( "requiredVersion" ) + "'\n" +
                        "   height='" + axChildren.Value<string>( "height" ) + "'\n" +
                        "   width='" + axChildren.Value<string>( "width" ) + "' >\n";
                }

                // ns tag
                loadedPlugin.NPTag = string.Empty;
                if ( pluginChildren["ns"] != null )
                {
                    StringBuilder tag = new StringBuilder();
                    JToken nsChildren = pluginChildren["ns"];

                    tag.AppendLine( "\t  <object id='" + id + "NP'" );
                    // The MIME type is read from the plugin object itself, not from its ns child.
                    tag.AppendLine( "\t\t type='" + pluginChildren.Value<string>( "mimetype" ) + "'" );
                    tag.AppendLine( "\t\t class='hiddenObject'" );

                    // Add member props
                    foreach ( KeyValuePair<string, string> kvp in nsProps )
                    {
                        // Attributes missing from the ns object are left out of the tag instead of
                        // being written empty.
                        if ( nsChildren[kvp.Value] != null )
                        {
                            tag.AppendLine( "\t\t " + kvp.Key + "='" + nsChildren.Value<string>( kvp.Value ) + "'" );
                        }
                    }

                    tag.AppendLine( ">\t  </object>" );

                    loadedPlugin.NPTag = tag.ToString();
                }

                // The desired combined tag : activeX + ns
                loadedPlugin.CombinedTag = "";
                
                // Without ActiveX the combined tag is just the NPAPI tag, which may be empty. With
                // ActiveX it becomes the open ActiveX tag, then the NPAPI tag, then the closing
                // tag, and ActiveXTag is then closed on its own.
                if ( string.IsNullOrEmpty( loadedPlugin.ActiveXTag ) )
                {
                    loadedPlugin.CombinedTag = loadedPlugin.NPTag;
                }
                else // Embed ns in activeX
                {
                    loadedPlugin.CombinedTag = loadedPlugin.ActiveXTag + loadedPlugin.NPTag + "</object>";

                    // Make this tag ready to add a tag
                    loadedPlugin.ActiveXTag = loadedPlugin.ActiveXTag + "</object>";
                }

                // Mac plugins: should this plugin be disabled on the Mac?
                loadedPlugin.MacEnabled = pluginChildren.Value<bool>( "macEnabled" );

                m_plugins[id] = loadedPlugin;
            }
        }
    }
}
