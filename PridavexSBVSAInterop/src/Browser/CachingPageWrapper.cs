using System;
using System.Web.UI;
using System.Collections.Generic;

namespace Pridavex.SB.VSAInterop.Browser
{
    /// <summary>
    /// Derive from this type to invoke a particular webpage with caching.
    /// 
    /// Return the dependency(ies) from WrappedFiles.  Wrapped File can be in a directory
    /// so that changes to directory can be checked.  If more than one component makes up
    /// the request, add that file component to AdditionalEtagDateProviders.
    /// </summary>
    public abstract class CachingPageWrapper : Page
    {
        /// <summary>
        /// Read from the base constructor, before any derived constructor body runs, so it must not
        /// depend on fields that constructor sets. The same applies to AdditionalETagDateProviders.
        /// </summary>
        public abstract string[] WrappedFiles { get; }

        string[] m_wrappedFiles;

        public CachingPageWrapper()
        {
            m_wrappedFiles = WrappedFiles;

            List<ETagger.DateProvider> all = new List<ETagger.DateProvider>();
            foreach (string file in m_wrappedFiles)
            {
                all.Add(ETagger.FileModifiedDateProvider(file));
            }
            all.AddRange(AdditionalETagDateProviders);
            // Installing in the constructor attaches the PreInit handler before the page lifecycle
            // starts.
            new ETagger(all.ToArray()).InstallOn(this);
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            foreach (string file in m_wrappedFiles)
            {
                // The wrapped files execute in array order.
                Server.Execute(file);
            }
        }

        public virtual ETagger.DateProvider[] AdditionalETagDateProviders
        {
            get { return new ETagger.DateProvider[] { }; }
        }
    }
}
