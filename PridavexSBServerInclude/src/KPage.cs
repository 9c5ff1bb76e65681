using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Pridavex.SB.VSAInterop.Browser;
using Pridavex.Utility.Globalization;

namespace Pridavex.SB.ServerInclude {
    /// <summary>
    /// This is the class from which all KUSM pages should inherit. It provides the following features:
    /// 
    /// -Licensing checks for the three current KUSM modules (KUSM, KDP, KDM)
    /// -Automatic translation of all UI text (code-behind version).
    /// 
    /// When creating new inheritors, first override the Module property.
    /// </summary>
    public abstract class KPage : Page {
        /// <summary>
        /// The modules a page can belong to.
        /// </summary>
        public enum KModule {
            /// <summary>
            /// KUSM
            /// </summary>
            KUSM = 0,
            /// <summary>
            /// KDP
            /// </summary>
            KDP = 1,
            /// <summary>
            /// KDM
            /// </summary>
            KDM = 2
        };

        #region Protected
        #region Properties and Methods to Override
        /// <summary>
        /// This method must be overridden in each page, and the KModule must be set, based on the current module. (See the KModule Enum)
        /// </summary>
        protected abstract KPage.KModule Module { get; }

        /// <summary>
        /// This must be overridden and set to the control IDs (if any) that should NOT be translated
        /// </summary>
        protected abstract string[] ControlIdsToNotTranslate { get; }
        #endregion

        #region KModule enum implementation
        /// <summary>
        /// This function sets the ModuleShortName
        /// </summary>
        /// <returns>The short name of the module (e.g., "KUSM")</returns>
        virtual protected string ModuleShortName() {
            // Base versions return a translated placeholder; inheritors override these to name
            // their module in the unlicensed notice.
            return Xlate.Translate( "Unknown Module" );
        }

        /// <summary>
        /// This function sets the ModuleLongName
        /// </summary>
        /// <returns>The long name of the module (e.g., "Pridavex Update Service Manager")</returns>
        virtual protected string ModuleLongName() {
            return Xlate.Translate( "Unknown Module" );
        }
        #endregion

        #region Licensing checks implementation
        /// <summary>
        /// This method gets the expiration date of the module and stores it in m_expirationDate.
        /// </summary>
        virtual protected DateTime ExpirationDate {
            get {
                if ( !m_expirationDate.HasValue ) {
                    // The default expiry is the first-read time, so with IsLicensed comparing
                    // against a later DateTime.Now the base page counts as unlicensed; inheritors
                    // must override this or set m_expirationDate.
                    m_expirationDate = DateTime.Now;
                }

                return m_expirationDate.Value;
            }
        }

        /// <summary>
        /// This method checks to see if the module is licensed based on the expiration date.
        /// 
        /// Basically, it simply checks to see if the expiraition date is NOT yet reached.
        /// </summary>
        virtual protected bool IsLicensed {
            get {
                switch ( Module ) {
                    case KPage.KModule.KUSM:
                    case KPage.KModule.KDP:
                    case KPage.KModule.KDM:
                        // Strictly greater: a module expiring exactly now is unlicensed.
                        return ExpirationDate > DateTime.Now;

                    default:
                        // Any KModule value outside the three known ones is always unlicensed.
                        return false;
                }
            }
        }
        #endregion

        #region Unlicensed module specific error page links

        #region Remove KUSM-based Scripts
        /// <summary>
        /// This checks the database if there currently is any scheduled actions for the module.
        /// <p>Note that this only applies to KUSM, KDP, and KDM.</p>
        /// </summary>
        protected virtual bool HasScriptsScheduled {
            get {
                // KUSMDB--But accesses server tables only
                if ( Module == KModule.KUSM || Module == KModule.KDP || Module == KModule.KDM )
                {
                    using ( SqlConnection cn = DatabaseUtilities.OpenConnection() ) {
                        // KUSMDB--again below
                        string q = "SELECT COUNT(*) AS scriptCount FROM kusmScriptAssignment";
                        SqlCommand cmd = new SqlCommand( q, cn );
                        int scriptCount = 0;

                        using ( SqlDataReader dr = cmd.ExecuteReader() ) {
                            if ( dr.Read() ) {
                                // COUNT(*) returns int, so this unboxing cast matches; changing it
                                // to COUNT_BIG would make it throw.
                                scriptCount = ( int ) dr["scriptCount"];
                            }
                        }

                        return scriptCount > 0;
                    }
                } else {
                    return false;
                }
            }
        }
        #endregion

        #region Uninstall KUSM-based Clients
        /// <summary>
        /// This function returns true if there is at least one client of the module (KUSM, KDP or KDM)
        /// installed. It returns false for any other module.
        /// </summary>
        protected virtual bool HasClientsInstalled {
            get {
                // KUSMDB--But only checks kusmParams.
                string q = "";

                // KUSM counts every row, while KDM and KDP count only rows whose flag is 1.
                switch ( Module ) {
                    case KModule.KUSM:
                        q = "SELECT COUNT(*) AS installCount FROM kusmParams";
                        break;
                    case KModule.KDM:
                        q = "SELECT COUNT(*) AS installCount FROM kusmParams WHERE migrationInstall = 1";
                        break;
                    case KModule.KDP:
                        q = "SELECT COUNT(*) AS installCount FROM kusmParams WHERE policyInstall = 1";
                        break;
                    default:
                        return false;
                }

                int installCount = 0;
                // Every path that reaches here has set q, so this guard only matters if a case is
                // added without a query.
                if ( q != string.Empty ) {
                    // KUSMDB
                    using ( SqlConnection cn = DatabaseUtilities.OpenConnection() ) {
                        SqlCommand cmd = new SqlCommand( q, cn );
                        using ( SqlDataReader dr = cmd.ExecuteReader() ) {
                            if ( dr.Read() ) {
                                installCount = ( int ) dr["installCount"];
                            }
                        }
                    }
                }

                return installCount > 0;
            }
        }
        #endregion

        #endregion
        #endregion // PROTECTED
        #region Page Overrides
        /// <summary>
        /// This implements the Load method. It makes pressing enter submit the form, binds the page header, and, if the module is not licensed,
        /// displays the unlicensed message (with cleanup links for master admins).
        /// </summary>
        /// <param name="e"></param>
        protected override void OnLoad( EventArgs e ) {
            base.OnLoad( e );

            // we don't want this checks for installation pages
            if ( Form == null ) {
                // Pages without a server form skip the enter-key hook, header binding and licence
                // check entirely.
                return;
            }

            // Ensures that pressing enter submits
            Form.Attributes.Add( "onkeypress", "if (document.formConsumeEnterKey) return document.formConsumeEnterKey(event); else return true;" );

            // Register JavaScript
            Page.Header.DataBind();

            // This message will be displayed to the user (with clickable links if they are a master admin) to
            // allow them to quickly remove all the KUSM-based scripts scheduled for execution
            if ( !IsLicensed ) {
                StringBuilder unlicensedMessages = new StringBuilder();

                // Emit the notice in all cases about the license expiring
                unlicensedMessages.Append( Xlate.Format( "{0} expired on {1}.", new object[] { ModuleShortName(), Xlate.DateTimeFormat( ExpirationDate ) } ) );
                unlicensedMessages.Append( "<br />" );
                unlicensedMessages.Append( Xlate.Format( "To enable this page, contact your sales representative and order {0}.", new object[] { ModuleShortName() } ) );
                unlicensedMessages.Append( "<br />" );


                // Determines what additional information to emit
                if ( AdminInfo.IsMaster ) {
                    // If there are KUSM-based scripts scheduled, provide the link to remove all scripts
                    if ( HasScriptsScheduled ) {
                        // Spacing + link + spacing
                        unlicensedMessages.Append( "<br />" );
                        // The caller path is URL-encoded so the target page can return here with
                        // the query string intact.
                        unlicensedMessages.Append( string.Format( "<a href=\"../ASP/removeAllActions.asp?caller={0}\">", HttpUtility.UrlEncode( Request.Url.AbsolutePath ) ) );
                        unlicensedMessages.Append( Xlate.Format( "Remove all pending {0} scheduled actions.", new object[] { ModuleShortName() } ) );
                        unlicensedMessages.Append( "</a>" );

                        unlicensedMessages.Append( "<br />" );
                    }

                    // If there are KUSM-based clients installed,  provide the link to remove the clients
                    if ( HasClientsInstalled ) {
                        // Spacing + link + spacing
                        unlicensedMessages.Append( "<br />" );
                        unlicensedMessages.Append( string.Format( "<a href=\"../ASP/uninstallAllClients.asp?caller={0}\">", HttpUtility.UrlEncode( Request.Url.AbsolutePath ) ) );
                        unlicensedMessages.Append( Xlate.Format( "Uninstall the {0} client from all machines.", new object[] { ModuleShortName() } ) );
                        unlicensedMessages.Append( "</a>" );
                        unlicensedMessages.Append( "<br />" );
                    }
                }

                // True means the notice is overlaid on the page; false means the raw message
                // replaces the whole response.
                bool unlicensedError = false;
                if ( Request.Browser.Browser == "IE" ) {
                    // IE below 7 falls through to the Response.End path.
                    if ( Request.Browser.MajorVersion >= 7 ) {
                        // version of IE is OK
                        unlicensedError = true;
                    }
                } else if ( Request.UserAgent != null && ( Request.UserAgent.IndexOf( "Gecko" ) >= 0 ||
                    Request.UserAgent.IndexOf( "KHTML" ) >= 0 ||
                    Request.UserAgent.IndexOf( "Opera" ) >= 0 ) ) {

                    // browser is OK
                    unlicensedError = true;
                }

                // end of file output of unlicensed error message
                if ( unlicensedError ) {
                    // this trick helps to place validation error into the middle of the page in Site.Master
                    ControlCollection controls = Controls;
                    // When a master page is used, the page holds a single control, the master, and
                    // the placeholder lives among its children.
                    if ( Controls.Count == 1 && Controls[0] == Controls[0].TemplateControl ) {
                        // hack for MasterPage
                        controls = Controls[0].Controls;
                    }
                    // Only direct children are searched; if no control has ID disablePlaceholder,
                    // the notice is silently not shown and the page renders normally.
                    foreach ( Control c in controls ) {
                        if ( c.ID == "disablePlaceholder" ) {
                            // display massage inside this box
                            StringBuilder sb = new StringBuilder();

                            // The z-index values stack the overlay: gray mask 10000, shadow
                            // 100001, outer box 100002, message 100003.
                            sb.Append( "<div style=\"position: absolute; z-index: 100002; left: 30%; top: 20%; \">" );
                            sb.Append( "<div style=\"position: relative; z-index: 100003; background-color: White; padding: 6px; border-width: 3px; border-style:solid; border-color: Blue; width:30em; margin:0 auto; \">" );
                            sb.Append( unlicensedMessages );
                            sb.Append( "</div>" );
                            sb.Append( "<div style=\"background-color: black; position: absolute; left: 5px; top: 5px; width:30em; margin:0 auto; visibility: visible; z-index: 100001;\"/>" );
                            sb.Append( "</div>" );
                            sb.Append( "<div style=\"position: fixed; left: 0px; top: 0px; z-index: 10000; width: 100%; height: 100%; background-color: Gray; filter: alpha(opacity=50); opacity: 0.5;\"/>" );

                            LiteralControl errorMessage = new LiteralControl( sb.ToString() );

                            // add it to the control
                            c.Controls.Add( errorMessage );

                            break;
                        }
                    }
                } else {
                    // Response.End aborts the request with a ThreadAbortException, so nothing
                    // after this runs and no page content renders.
                    Response.Write( unlicensedMessages );
                    Response.End();
                }
            }
        }
        #endregion

        #region Page's PreRender and translation
        /// <summary>
        /// This method overrides the OnPreRender and performs automatic translation. 
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPreRender( EventArgs e ) {
            base.OnPreRender( e );

            // Only initial GETs are translated; on postback, properties restored from view state
            // already hold translated text, and translating again would re-translate it.
            if ( !IsPostBack ) {
                // translations should go ONLY IF request method is GET
                TranslatedEmbeddedStrings( this );
            }
        }

        /// <summary>
        /// This fucntion uses reflection to translate any embedded strings in a parent.
        /// It calls itself for each child control.
        /// </summary>
        /// <param name="parent"></param>
        public void TranslatedEmbeddedStrings( Control parent ) {
            // The exclusion list is rebuilt on every recursive call; an excluded control's
            // children are skipped too, since the recursion happens inside this check.
            List<string> listIds = new List<string>( ControlIdsToNotTranslate );

            foreach ( Control control in parent.Controls ) {
                if ( !listIds.Contains( control.ID ) ) {
                    Type typeOfControl = control.GetType();

                    // translate ToolTip
                    MemberInfo[] members = typeOfControl.GetMember( "ToolTip", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty );
                    // Any control exposing a public ToolTip gets it translated, even types
                    // excluded below.
                    if ( members != null && members.Length > 0 ) {
                        string originalString = ( string ) typeOfControl.InvokeMember( "ToolTip", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, control, new object[] { } );
                        if ( originalString != null && originalString != string.Empty ) {
                            typeOfControl.InvokeMember( "ToolTip", BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty, null, control, new object[] { Xlate.Translate( originalString ) } );
                        }
                    }

                    // Listed types keep their text untouched, mostly containers, inputs and data
                    // rows; their children are still visited by the recursion below.
                    if ( ( !( control is HtmlLink ) ) &&
                        ( !( control is HtmlForm ) ) &&
                        ( !( control is DataBoundLiteralControl ) ) &&
                        ( typeOfControl.Name != "ScriptManager" ) &&
                        ( typeOfControl.Name != "UpdatePanel" ) &&
                        ( !( control is FormView ) ) &&
                        ( !( control is FormViewRow ) ) &&
                        ( !( control is ObjectDataSource ) ) &&
                        ( !( control is TextBox ) ) &&
                        ( !( control is HiddenField ) ) &&
                        ( !( control is Table ) ) &&
                        ( !( control is ValidationSummary ) ) &&
                        ( !( control is GridViewRow ) ) &&
                        ( typeOfControl.Name != "ListSearchExtender" ) &&
                        ( typeOfControl.Name != "ModalPopupExtender" ) &&
                        ( typeOfControl.Name != "TabContainer" ) &&
                        ( typeOfControl.Name != "CollapsiblePanelExtender" ) &&
                        ( !( control is LiteralControl ) ) &&
                        ( !( control is HtmlHead ) ) &&
                        ( !( control is DataList ) ) &&
                        ( !( control is DataListItem ) ) &&
                        ( !( control is HtmlAnchor ) ) &&
                        ( !( control is TableRow ) ) &&
                        ( !( control is TreeView ) ) &&
                        ( !( control is PlaceHolder ) ) &&
                        ( !( control is HtmlInputHidden ) ) &&
                        ( typeOfControl.Name != "WebChartViewer" ) &&
                        ( typeOfControl != typeof( Control ) ) &&
                        ( typeOfControl != typeof( HtmlGenericControl ) ) &&
                        ( !typeOfControl.Name.EndsWith( "ascx" ) ) &&
                        ( !typeOfControl.Name.StartsWith( "DataControl" ) ) ) {
                        if ( control is BaseValidator ) {
                            TranslateControl( control, typeOfControl, "ErrorMessage", false );
                            TranslateControl( control, typeOfControl, "Text", false );
                        } else if ( control.GetType().Name == "KGridView" ) {
                            TranslateControl( control, typeOfControl, "EmptyTableRowText", true );
                            TranslateGridView( ( GridView ) control );
                        } else if ( control is GridView ) {
                            TranslateControl( control, typeOfControl, "EmptyDataText", true );
                            TranslateGridView( ( GridView ) control );
                        } else if ( control is Label ) {
                            TranslateControl( control, typeOfControl, "Text", true );
                        } else if ( ( control is Button ) ||
                            ( control is CheckBox ) ||
                            ( control is HtmlTitle ) ||
                            ( control is TableCell ) ||
                            ( control is HyperLink ) ) {
                            TranslateControl( control, typeOfControl, "Text", false );
                        } else if ( control is HtmlInputButton ) {
                            TranslateControl( control, typeOfControl, "Value", false );
                        } else if ( control is Panel ) {
                            TranslateControl( control, typeOfControl, "GroupingText", true );
                        } else if ( typeOfControl.Name == "TabPanel" ) {
                            TranslateControl( control, typeOfControl, "HeaderText", true );
                        } else if ( control is DropDownList ) {
                            // List items are translated without an empty check, unlike
                            // TranslateControl.
                            foreach ( ListItem listItem in ( ( DropDownList ) control ).Items ) {
                                listItem.Text = Xlate.Translate( listItem.Text );
                            }
                        } else if ( control is CheckBoxList ) {
                            foreach ( ListItem listItem in ( ( CheckBoxList ) control ).Items ) {
                                listItem.Text = Xlate.Translate( listItem.Text );
                            }
                        }
                    }

                    TranslatedEmbeddedStrings( control );
                }
            }
        }

        /// <summary>
        /// checkForNbsp also treats text made only of &amp;nbsp; as empty, so it is left as is. Any
        /// failure, such as a missing property or a null value, is swallowed and the control is
        /// left untranslated.
        /// </summary>
        private void TranslateControl( Control control, Type typeOfControl, string propertyNameToTranslate, bool checkForNbsp ) {
            try {
                string originalString
                    = ( string ) typeOfControl.InvokeMember( propertyNameToTranslate, BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, control, new object[] { } );
                bool condition;

                if ( checkForNbsp ) {
                    condition = originalString.Replace( "&nbsp;", "" ).Trim() != string.Empty;
                } else {
                    condition = originalString.Trim() != string.Empty;
                }

                if ( condition ) {
                    typeOfControl.InvokeMember( propertyNameToTranslate, BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty, null, control, new object[] { Xlate.Translate( originalString ) } );
                }
            } catch ( Exception ) { }
        }

        private void TranslateGridView( GridView gridView ) {
            foreach ( DataControlField dataControlField in gridView.Columns ) {
                // These texts are translated even when empty, relying on Xlate for empty input.
                dataControlField.AccessibleHeaderText = Xlate.Translate( dataControlField.AccessibleHeaderText );
                dataControlField.HeaderText = Xlate.Translate( dataControlField.HeaderText );
                dataControlField.FooterText = Xlate.Translate( dataControlField.FooterText );

                if ( dataControlField is CommandField ) {
                    CommandField commandField = ( CommandField ) dataControlField;
                    commandField.NewText = Xlate.Translate( commandField.NewText );
                    commandField.InsertText = Xlate.Translate( commandField.InsertText );
                    commandField.EditText = Xlate.Translate( commandField.EditText );
                    commandField.SelectText = Xlate.Translate( commandField.SelectText );
                    commandField.DeleteText = Xlate.Translate( commandField.DeleteText );
                    commandField.UpdateText = Xlate.Translate( commandField.UpdateText );
                    commandField.CancelText = Xlate.Translate( commandField.CancelText );
                }
            }
        }
        #endregion // Page's PreRender and translation

        #region Protected Member Variables
        /// <summary>
        /// Cached expiration date of the module.
        /// </summary>
        protected DateTime? m_expirationDate = null;

        #endregion
        #region Properties
        /// <summary>
        /// Returns the session ID stored in the "sessionId" cookie.
        /// </summary>
        /// <param name="Request">The current request.</param>
        /// <returns>The session ID.</returns>
        static public string GetSessionId( HttpRequest Request ) {
            // The Request argument is ignored; the value comes from CookieManager.
            return CookieManager.GetCookieValue( "sessionId" );
        }

        /// <summary>
        /// The session ID of the current user.
        /// </summary>
        public string SessionId {
            get {
                return KPage.GetSessionId( this.Request );
            }
        }

        /// <summary>
        /// The logged in admin.
        /// </summary>
        public Pridavex.SB.VSAInterop.Admin.AdminInfo AdminInfo {
            get {
                // Looked up once per page instance; a null result is not cached and is fetched
                // again on each access.
                if ( m_adminInfo == null ) {
                    m_adminInfo = Pridavex.SB.VSAInterop.Admin.AdminInfo.GetLoggedInAdminInfo();
                }
                return m_adminInfo;
            }
        }
        #endregion
        #region Member Variables
        private Pridavex.SB.VSAInterop.Admin.AdminInfo m_adminInfo;
        #endregion
    }
}
