using System.Collections.Generic;

namespace Pridavex.SB.VSAInterop.Browser {
    /// <summary>
    /// This class allows you to easily add Javascript functionality to your WebForms.
    /// </summary>
    public class JSManager {
        /// <summary>
        /// Constructor.
        /// </summary>
        public JSManager() {
            m_scriptIncludes = new List<string>();
            m_rawScriptIncludes = new List<string>();
            m_initializationCode = new List<string>();
        }

        /// <summary>
        /// All script include tags, one per line.
        /// </summary>
        public string ScriptIncludes {
            get {
                return string.Join( "\n", m_scriptIncludes.ToArray() );
            }
        }

        /// <summary>
        /// All initialization code, one entry per line.
        /// </summary>
        public string InitializationCode {
            get {
                return string.Join( "\n", m_initializationCode.ToArray() );
            }
        }

        /// <summary>
        /// Adds a script include tag for the file, unless it was already added.
        /// </summary>
        /// <param name="pathToJSFile">Path to the Javascript file.</param>
        public void AddScriptInclude( string pathToJSFile ) {
            // Deduplication is by exact string, so two spellings of the same path both get
            // included.
            if ( m_rawScriptIncludes.Contains( pathToJSFile ) )
                return;

            m_rawScriptIncludes.Add( pathToJSFile );
            // The path is inserted unescaped into the attribute, so it must not contain a single
            // quote.
            string SCRIPT_INCLUDE = string.Format( "<script language='javascript' type='text/javascript' src='{0}'></script>", pathToJSFile );

            m_scriptIncludes.Add( SCRIPT_INCLUDE );
        }

        /// <summary>
        /// Adds a piece of initialization code.
        /// </summary>
        /// <param name="initializationCode">The Javascript code to add.</param>
        public void AddInitializationCode( string initializationCode ) {
            // Initialization code is not deduplicated; adding the same snippet twice emits it
            // twice.
            m_initializationCode.Add( initializationCode );
        }

        private List<string> m_rawScriptIncludes;
        private List<string> m_scriptIncludes;
        private List<string> m_initializationCode;
    }
}
