using System;
using System.Collections.Generic;
using Pridavex.SB.VSAInterop.Utilities;
using System.IO;
using System.Web.UI;
using System.Web;
using Pridavex.Utility.Globalization;

namespace Pridavex.SB.VSAInterop.Browser
{
    /// <summary>
    /// Handles Etags and caching for pages, specifically.
    /// 
    /// HTTP caching information for the code-behind portion of logic was found at the following
    /// URL:
    /// 
    /// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/dnpag2/html/PAGPERF_CachingApplicationData.asp
    /// 
    /// PreInit event was attached to because this code happens before the Init event, allowing
    /// output to be terminated after the file has been served.  Page_Load was too late in the lifecycle.
    /// 
    /// With Etags we need a good dependency engine and 304 termintate/end response engine.  This
    /// intentionally puts the dependency engine in a single place; only one is available at each 
    /// ETagged resource location.
    /// </summary>
    public class ETagger
    {
        public DateProviderAggregator DateProviders
        {
            get { return m_dateProviders;  }
        }
        DateProviderAggregator m_dateProviders;

        public DateTime Date
        {
            // The latest date of all the providers, in UTC. Each read calls every provider again.
            get { return DateProviders.GetDate().ToUniversalTime(); }
        }

        public string ETag
        {
            // The quoted universal full date/time, so any newer provider date changes the tag.
            get { return string.Format("\"{0}\"", Date.ToString("U")); }
        }

        public ETagger(params DateProvider[] providers)
        {
            m_dateProviders = new DateProviderAggregator(providers);
        }

        public void InstallOn(Page page)
        {
            // Because of the unpredictable server root, we add file modified date provider last
            DateProviders.All.Add(PageModifiedDateProvider);

            // Calling InstallOn twice would add the page provider and the handler twice.
            page.PreInit += delegate(object o, EventArgs e)
            {
                string etag = ETag;
                string ifNoneMatch = page.Request.Headers["If-None-Match"];
                // The comparison is an exact string match, so a header with a weak prefix or
                // several tags counts as a mismatch and the page renders normally.
                if (ifNoneMatch != etag)
                {
                    page.Response.AddHeader("ETag", ETag);
                    // Format "R" is the RFC 1123 date form used by HTTP headers.
                    page.Response.AddHeader("Last-Modified", Date.ToString("R"));
                    return;
                }

                if (ifNoneMatch == etag)
                {
                    /*
                     * Prepare a 'not modified' response, because there was no change
                     * see: http://www.w3.org/Protocols/rfc2616/rfc2616-sec10.html (not modified)
                     */
                    page.Response.StatusCode = 304;
                    page.Response.End();
                }
            };
        }

        public delegate DateTime DateProvider();

        /// <summary>
        /// Combines providers by taking the latest date. At least one provider is required, because
        /// GetDate indexes the last element of the sorted list.
        /// </summary>
        public class DateProviderAggregator
        {
            public List<DateProvider> All
            {
                get { return m_providers; }
            }
            List<DateProvider> m_providers = new List<DateProvider>();

            public DateProviderAggregator(params DateProvider[] providers)
            {
                m_providers.AddRange(providers);
            }

            public DateTime GetDate()
            {
                List<DateTime> times = m_providers.ConvertAll<DateTime>(delegate(DateProvider p) { return p(); });
                times.Sort();
                return times[times.Count-1];
            }
        }

        public static DateProvider FileModifiedDateProvider(params string[] pathToFiles)
        {
            DateProviderAggregator ret = new DateProviderAggregator();
            foreach (string p in pathToFiles)
            {
                // Copied per iteration so that each delegate keeps its own resolved path.
                string pathToFile = p;

                // The if statements try to get files resolved against the root folder
                // if they are given as relative to that position as compared to the current page
                if (p.StartsWith("~/") || p.StartsWith("/"))
                    pathToFile = HttpContext.Current.Server.MapPath(p);
                else if (p.Length <= 2 || p[1] != ':')
                {
                    string rel = HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath;
                    string loc = HttpContext.Current.Server.MapPath(rel);
                    string par = Path.GetDirectoryName(loc);
                    pathToFile = Path.Combine(par, p);
                }

                ret.All.Add(delegate
                {
                    FileInfo info = new FileInfo(pathToFile);
                    // A missing file yields MinValue, so it never wins the maximum.
                    if (!info.Exists)
                        return DateTime.MinValue;
                    return info.LastWriteTimeUtc;
                });
            }

            return ret.GetDate;
        }

        /// <summary>
        /// Track when files have changed.  If a new file was added, you might expect this to fail to
        /// catch the most recent chanage on the file system.  Don't rely on just this one function.
        /// </summary>
        /// <param name="pathToDirs">Pass in files to pick-up new files.  Passing in multiple
        /// potentially unrelated dirs can cause duplicate updates</param>
        public static DateProvider DirectoryModifiedDateProvider(params string[] pathToDirs)
        {
            DateProviderAggregator ret = new DateProviderAggregator();
            foreach (var p in pathToDirs)
            {
                string path = p;
                var all = ret.All;
                DateProvider single = delegate()
                {
                    // Unlike files, directories are resolved each time the provider runs.
                    string resolve = path;
                    if (path.StartsWith("/") || path.StartsWith("~/"))
                        resolve = HttpContext.Current.Server.MapPath(path);

                    DateTime max = DateTime.MinValue;
                    DirectoryInfo info = new DirectoryInfo(resolve);
                    if (!info.Exists)
                        return max;

                    // Only the directory's immediate entries are checked, not subfolders. An empty
                    // or missing directory yields MinValue.
                    foreach (FileSystemInfo f in info.GetFileSystemInfos())
                    {
                        DateTime stamp = f.LastWriteTimeUtc;
                        if (stamp > max)
                            max = stamp;
                    }
                    return max;
                };
                all.Add(single);
            }

            return ret.GetDate;
        }

        public static DateProvider PageModifiedDateProvider
        {
            get
            {
                return delegate
                {
                    HttpRequest r = HttpContext.Current.Request;
                    string urlToFile = r.AppRelativeCurrentExecutionFilePath;
                    // Covers the page and its code-behind. For example, "~/a.aspx" and
                    // "~/a.aspx.cs". A missing .cs file yields MinValue and has no effect.
                    return FileModifiedDateProvider(urlToFile, urlToFile + ".cs")();
                };
            }
        }

        public static DateProvider LanguagePackDateProvider(params string[] languageCodes)
        {
            List<string> all = new List<string>();
            foreach (var l in languageCodes)
            {
                // Latest package language version folder is updated, when a language package installed:
                string package = "/ManagedFiles/VSAHiddenFiles/Languages/" + l.ToUpperInvariant();
                all.Add(package);
            }
            return DirectoryModifiedDateProvider(all.ToArray());
        }

        /// <summary>
        /// Latest package language version folder is updated (language pack install)
        /// </summary>
        public static DateProvider UserLanguagePackDateProvider()
        {
            return delegate
            {
                // The language is looked up on each call, so the date follows the current user's
                // language.
                string code = Xlate.GetVSALanguageName();
                return LanguagePackDateProvider(code)();
            };
        }
    }
}
