/*
 * Handles an AJAX edit of one resource when the page loads and reports the outcome as a status
 * code and text. The constructor hooks EditResource to Load, which checks the verb, then calls
 * FindResource, CheckPermissionsOnResource and DoEdit in that order, stopping at the first
 * failure. Subclasses supply FindResource and DoEdit, and can override the four message properties
 * and the permission rule.
 */
using System;
using System.Web.UI;
using Pridavex.SB.VSAInterop;

namespace Pridavex.SB.ServerInclude
{
    public abstract class KAjaxResourceEditorPage<ResourceType> : KPage
    {
        /// <summary>
        /// Filled by EditResource before the permission check and DoEdit run, so overrides of
        /// either can read Resource.
        /// </summary>
        private ResourceType m_resource;
        public ResourceType Resource
        {
            get { return m_resource; }
            set { m_resource = value; }
        }

        public abstract ResourceType FindResource();
        public abstract bool DoEdit();

        protected override string[] ControlIdsToNotTranslate
        {
            get
            {
                return new string[]{};
            }
        }

        public KAjaxResourceEditorPage() :
            base()
        {
            this.Load += new EventHandler(EditResource);
        }

        /// <summary>
        /// The status text goes through String.Format even when no arguments are given, so a
        /// message containing braces is parsed as a format string.
        /// </summary>
        public void SetError(int statusCode, String statusFormat, params Object[] formatObjects)
        {
            this.Response.StatusCode = statusCode;
            this.Response.StatusDescription = String.Format(statusFormat, formatObjects);
        }

        void EditResource(object sender, EventArgs e)
        {
            // Accepts a real POST or a "_method" form field of "POST"/"post". Any other casing or
            // verb, or a "_method" in the query string, is rejected with 401.
            if (this.Request.RequestType == "POST" ||
                this.Request.Form["_method"] == "POST" || this.Request.Form["_method"] == "post")
            {

                Resource = FindResource();
                if (Resource == null)
                {
                    this.SetError(404, this.ResourceNotFoundMessage);
                }
                else if (CheckPermissionsOnResource())
                {
                    // A false return only becomes 500 while the status is still 200; if DoEdit set
                    // its own code, for example SetError(409, ...) and then returned false, the
                    // 409 is kept.
                    if (!DoEdit() && this.Response.StatusCode == 200)
                    {
                        this.SetError(500, this.EditFailedMessage);
                    }
                }
                else
                {
                    this.SetError(401, this.PermissionDeniedMessage);
                }
            }
            else
            {
                this.SetError(401, this.FailedToUsePostMessage);
            }
            // The body repeats the status on every path, e.g. a missing resource of type Foo gives
            // "404 Could not find Foo with given parameters".
            this.Response.Write(this.Response.StatusCode);
            this.Response.Write(" ");
            this.Response.Write(this.Response.StatusDescription);
        }

        /// <summary>
        /// Default rule: any signed-in admin may edit (a request without a session gets
        /// AdminInfo.Empty). Override for per-resource checks.
        /// </summary>
        public virtual bool CheckPermissionsOnResource() {
            return this.AdminInfo != null && this.AdminInfo != Pridavex.SB.VSAInterop.Admin.AdminInfo.Empty;
        }

        public virtual string FailedToUsePostMessage
        {
            get {
                return "Must use a POST to this URI";
            }
        }

        public virtual string ResourceNotFoundMessage
        {
            get
            {
                // Uses the bare type name, so for a generic argument such as List<int> the message
                // reads List`1.
                return String.Format("Could not find {0} with given parameters", typeof(ResourceType).Name);
            }
        }

        public virtual string PermissionDeniedMessage
        {
            get
            {
                return String.Format("You do not have permissions to this {0}", typeof(ResourceType).Name);
            }
        }

        public virtual string EditFailedMessage
        {
            get
            {
                return String.Format("There was a problem editing this {0}", typeof(ResourceType).Name);
            }
        }
    }
}
