/*
 * Base page for secured pages. Before the page runs, Page_Init checks the current session's access
 * to the page's tab, and also to its function when the function id is not negative. It then
 * records an admin history entry for pages that have a positive function id and a name. Derived
 * pages supply the tab and function names and ids, and the other members give them lazily created
 * helpers plus values read through VSAVersion, the globalization helper, the session and the
 * logged-in admin.
 */
using System.Data.SqlClient;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Browser;
using Pridavex.SB.VSAInterop.DB;
using Pridavex.SB.VSAInterop.KServer;
using Pridavex.SB.VSAInterop.Log;
using Pridavex.SB.VSAInterop.Security;
using Pridavex.Utility.Session;


namespace Pridavex.SB.VSAInterop.LiveConnectAPI
{
    /// <summary>
    /// Abstract page that provides the basic functionality needed to determine
    /// security access on KSecured Pages, based on the logged in user and
    /// the tab and function of the page
    /// </summary>
    public abstract class KSecuredPage : System.Web.UI.Page
    {
        // Gets tab name for administrative purposes
        protected abstract string TabName { get; }

        // Gets the function name for administrative purposes
        protected abstract string FunctionName { get; }

        // Gets the tab id for function access
        protected abstract FunctionAccess.TabId TabId { get; }

        // Gets the function id for function access
        protected abstract FunctionAccess.FunctionId FunctionId { get; }

        private JSManager m_jsManager;

        /// <summary>
        /// Created on first use and then reused for the life of the page instance.
        /// </summary>
        protected JSManager JSManager
        {
            get
            {
                if ( m_jsManager == null )
                {
                    m_jsManager = new JSManager( );
                }

                return m_jsManager;
            }
        }

        protected int VSAVersion
        {
            get
            {
                return KServer.VSAVersion.GetVSAVersionAsInt();
            }
        }


        /// <summary>
        /// Unlike VSAVersion, this is not cached and may read the constants XML on every access.
        /// </summary>
        protected int VSAHelpVersion
        {
            get
            {
                return KServer.VSAVersion.GetVSAHelpVersionAsInt();
            }
        }


        protected string LanguageName
        {
            get
            {
                return Pridavex.Utility.Globalization.Xlate.GetVSALanguageName();
            }
        }


        protected string CultureInfoName
        {
            get
            {
                return Pridavex.Utility.Globalization.Xlate.GetSpecificCultureInfo().Name;
            }
        }


        /// <summary>
        /// A random number fixed for each page instance, so every request that creates a new page
        /// gets a fresh value.
        /// </summary>
        public readonly int CacheBuster = new System.Random( ).Next( );


        protected int VSASessionId
        {
            get
            {
                return VSASession.GetSessionId();
            }
        }


        protected void WriteEventLogEntry( string message )
        {
        }

        protected AdminInfo m_loggedInAdmin = null;
        /// <summary>
        /// Looked up once per page and reused, so LoggedOnLocally and RemoteVSAUserLoggedIn share a
        /// single lookup.
        /// </summary>
        protected AdminInfo LoggedInAdmin
        {
            get
            {
                if ( null == this.m_loggedInAdmin )
                {
                    this.m_loggedInAdmin = AdminInfo.GetLoggedInAdminInfo( );
                }

                return ( this.m_loggedInAdmin );
            }
        } // end LoggedInAdmin


        protected bool LoggedOnLocally
        {
            get
            {
                return LoggedInAdmin.AdminType == AdminInfo.AccountType.LocalVSAUserLogin;
            }
        }


        protected bool RemoteVSAUserLoggedIn
        {
            get
            {
                return LoggedInAdmin.AdminType == AdminInfo.AccountType.RemoteVSAUserLogin;
            }
        }


        /// <summary>
        /// An override must call this base method to keep the access check.
        /// </summary>
        protected virtual void Page_Init( object sender, System.EventArgs e )
        {
            // A negative FunctionId means the page is checked at tab level only.
            if ( (int) FunctionId < 0 )
            {
                FunctionAccess.EndCurrentResponseIfUserCannotAccess( VSASessionId, TabId );
            }
            else
            {
                FunctionAccess.EndCurrentResponseIfUserCannotAccess( VSASessionId, TabId, FunctionId );
            }

            string functionName = this.FunctionName;

            // A FunctionId of zero passes the full access check but writes no history entry; the
            // id is widened to long for AddEntry.
            if ( !string.IsNullOrEmpty( functionName ) && (int) FunctionId > 0 )
            {
                AdminHistory.AddEntry( this.TabName, this.FunctionName, (long)FunctionId );
            }
        }
    }
}
