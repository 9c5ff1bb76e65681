/*
 * Runs the example site's pages through ASP.NET inside the test process and checks what they send
 * back. PageHost copies the test assemblies into the site's bin folder and creates one application
 * host in its own application domain. It then turns each call into a WorkerRequest whose status,
 * headers and body are gathered into one string. PageTests sends GET or POST requests with session
 * cookies and other headers, resets the site and the operator session's expiry before every test,
 * and pulls single headers out with Header. A response reads as status line, header lines, a blank
 * line, then the body, and the assertions match it by prefix, suffix or substring.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.UI.WebControls;
using Pridavex.SB.VSAInterop.Browser;
using Xunit;

namespace Pridavex.Tests
{
    /// <summary>
    /// The example site's pages (copied to the tests' output folder as site/) served by ASP.NET in its own
    /// application domain; Request answers the status line, the response headers and the body.
    /// </summary>
    public class PageHost : MarshalByRefObject
    {
        /// <summary>
        /// Physical root of the hosted application under the test output directory; tests also edit
        /// and re-date files in it directly.
        /// </summary>
        public static readonly string Folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site");
        /// <summary>
        /// Created on the first read of Current and then shared by every test in this application
        /// domain.
        /// </summary>
        private static PageHost s_host;

        /// <summary>
        /// Feeds a prepared request into HttpRuntime and captures the response: the status and
        /// headers go to Head, and the body goes to the TextWriter passed to the base constructor.
        /// </summary>
        private class WorkerRequest : SimpleWorkerRequest
        {
            private readonly string m_verb;
            private readonly byte[] m_body;
            private readonly Dictionary<int, string> m_headers;
            /// <summary>
            /// SendStatus inserts at position 0, so the status line comes first even if headers
            /// were appended before it.
            /// </summary>
            public readonly StringBuilder Head = new StringBuilder();
            /// <summary>
            /// Set by EndOfRequest so that Request can wait until the runtime has finished, which
            /// may happen on another thread.
            /// </summary>
            public readonly ManualResetEvent Ended = new ManualResetEvent(false);

            public WorkerRequest(string verb, string page, string query, string body, Dictionary<int, string> headers, TextWriter output)
                : base(page, query, output)
            {
                m_verb = verb;
                // A null body becomes an empty array, so a GET reports an entity body of zero
                // bytes.
                m_body = Encoding.UTF8.GetBytes(body ?? "");
                m_headers = headers;
            }

            public override string GetHttpVerbName() { return m_verb; }
            public override byte[] GetPreloadedEntityBody() { return m_body; }
            /// <summary>
            /// Reporting the whole body as preloaded makes the runtime take it from m_body and not
            /// ask for more.
            /// </summary>
            public override bool IsEntireEntityBodyIsPreloaded() { return true; }
            public override string GetKnownRequestHeader(int index)
            {
                string value;
                // Headers are keyed by the runtime's known-header index; an index that was not
                // supplied reads as null, as for an absent header.
                return m_headers.TryGetValue(index, out value) ? value : null;
            }
            public override void SendStatus(int statusCode, string statusDescription) { Head.Insert(0, statusCode + " " + statusDescription + "\n"); }
            /// <summary>
            /// Known response headers are turned back into names so that both kinds land in Head in
            /// the same "Name: value" line form.
            /// </summary>
            public override void SendKnownResponseHeader(int index, string value) { SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value); }
            public override void SendUnknownResponseHeader(string name, string value) { Head.Append(name + ": " + value + "\n"); }
            /// <summary>
            /// The base cleanup runs before the event is set, so a waiting Request sees a finished
            /// response.
            /// </summary>
            public override void EndOfRequest() { base.EndOfRequest(); Ended.Set(); }
        }

        /// <param name="headers">Request header names and values, e.g. "Cookie", "sessionId=1".</param>
        public string Request(string verb, string pathAndQuery, string body, params string[] headers)
        {
            // Headers arrive as name/value pairs. A trailing name without a value is skipped by
            // the i + 1 bound, and a repeated name keeps the later value.
            Dictionary<int, string> known = new Dictionary<int, string>();
            for (int i = 0; i + 1 < headers.Length; i += 2)
            {
                known[HttpWorkerRequest.GetKnownRequestHeaderIndex(headers[i])] = headers[i + 1];
            }
            // A body makes the request a form post: the content type and the UTF-8 byte count are
            // set, replacing any given in headers. For example, "name=pageTest&value=after" gives
            // a Content-Length of "25".
            if (body != null)
            {
                known[HttpWorkerRequest.HeaderContentType] = "application/x-www-form-urlencoded";
                known[HttpWorkerRequest.HeaderContentLength] = Encoding.UTF8.GetByteCount(body).ToString();
            }
            // Only the first '?' splits, so "Jobs.ashx?job=plugins" gives the page "Jobs.ashx" and
            // the query "job=plugins"; a path without '?' gets an empty query.
            string[] parts = pathAndQuery.Split(new char[] { '?' }, 2);
            StringWriter output = new StringWriter();
            WorkerRequest request = new WorkerRequest(verb, parts[0], parts.Length > 1 ? parts[1] : "", body, known, output);
            HttpRuntime.ProcessRequest(request);
            // Waits at most 60 seconds; if the request has not ended by then, the response is
            // returned as far as it got.
            request.Ended.WaitOne(TimeSpan.FromSeconds(60));
            // Head already ends each line with a newline, so the added one makes the blank line. A
            // response without a body therefore ends in "\n\n", as the 304 test expects.
            return request.Head + "\n" + output;
        }

        public static PageHost Current
        {
            get
            {
                // The first read prepares the site and creates the host; later reads reuse it.
                if (s_host == null)
                {
                    string bin = Path.Combine(Folder, "bin");
                    Directory.CreateDirectory(bin);
                    // The host's domain loads assemblies from the site's bin folder, so every DLL
                    // beside the tests is copied there, overwriting older copies.
                    foreach (string assembly in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
                    {
                        File.Copy(assembly, Path.Combine(bin, Path.GetFileName(assembly)), true);
                    }
                    // CreateApplicationHost starts a new application domain rooted at Folder with
                    // virtual path "/" and returns a proxy to a PageHost inside it. Deriving from
                    // MarshalByRefObject is what lets Request be called across that boundary.
                    s_host = (PageHost)ApplicationHost.CreateApplicationHost(typeof(PageHost), "/", Folder);
                }
                return s_host;
            }
        }
    }

    /// <summary>
    /// The page bases through the example site's pages: the module page's licence notice, the resource editor,
    /// the secured page, the caching wrapper, the site as a LiveConnect application and the jobs that read the
    /// site's files or cookies (server, sessionPeriod); then the rules of translation and of the ETag.
    /// </summary>
    public class PageTests
    {
        /// <summary>
        /// The tests that expect the full module page send this user agent; without a User-Agent
        /// header the page shows only its ordering text.
        /// </summary>
        private const string Gecko = "Mozilla/5.0 (X11; Linux x86_64; rv:128.0) Gecko/20100101 Firefox/128.0";
        /// <summary>
        /// Cookie values that select the site's master and operator sessions.
        /// </summary>
        private static readonly string Master = "sessionId=" + Pridavex.Tests.Site.MasterSession;
        private static readonly string Operator = "sessionId=" + Pridavex.Tests.Site.OperatorSession;

        public PageTests()
        {
            // Every test starts from a reset site. The operator session is pushed ten minutes
            // ahead so that tests using it see a live session.
            Pridavex.Tests.Site.Reset(9050312);
            Db.Execute("UPDATE appSession SET sessionexpiration = @expires WHERE appSessionId = @operator",
                "expires", DateTime.Now.AddMinutes(10), "operator", Pridavex.Tests.Site.OperatorSession);
        }

        /// <summary>
        /// Sends no body, so no form headers are added.
        /// </summary>
        private static string Get(string page, params string[] headers)
        {
            return PageHost.Current.Request("GET", page, null, headers);
        }

        private static string Header(string response, string name)
        {
            // ^ and $ match at each header line because of Multiline, and an absent header yields
            // an empty string. The name is put into the pattern unescaped.
            return Regex.Match(response, "^" + name + ": (.*)$", RegexOptions.Multiline).Groups[1].Value;
        }

        [Fact]
        public void ModulePageShowsTheLicenceNoticeOverItWithCleanUpLinksForAMaster()
        {
            // Clears both tables and adds one agent row to each, so the page has exactly this data
            // to work from.
            Db.Execute("DELETE FROM kusmScriptAssignment");
            Db.Execute("DELETE FROM kusmParams");
            Db.Execute("INSERT INTO kusmScriptAssignment (agentGuid, scriptId) VALUES (1001, 1)");
            Db.Execute("INSERT INTO kusmParams (agentGuid, migrationInstall, policyInstall) VALUES (1001, 0, 1)");

            // The master, sending a user agent, sees the expiry notice, the two clean-up links
            // that carry the page's own path URL-encoded as caller, and the page body.
            string master = Get("ModulePage.aspx", "Cookie", Master, "User-Agent", Gecko);
            Assert.StartsWith("200", master);
            Assert.Contains("KUSM expired on ", master);
            Assert.Contains("<a href=\"../ASP/removeAllActions.asp?caller=%2fModulePage.aspx\">Remove all pending KUSM scheduled actions.</a>", master);
            Assert.Contains("<a href=\"../ASP/uninstallAllClients.asp?caller=%2fModulePage.aspx\">Uninstall the KUSM client from all machines.</a>", master);
            Assert.Contains("<span id=\"greeting\">Patch status</span>", master);

            // The operator sees the notice and the page but none of the clean-up links.
            string other = Get("ModulePage.aspx", "Cookie", Operator, "User-Agent", Gecko);
            Assert.Contains("KUSM expired on ", other);
            Assert.DoesNotContain("removeAllActions", other);
            Assert.Contains("Patch status", other);

            // Without a User-Agent the page still answers 200, showing the ordering text in place
            // of its content.
            string noUserAgent = Get("ModulePage.aspx", "Cookie", Master);
            Assert.StartsWith("200", noUserAgent);
            Assert.Contains("To enable this page, contact your sales representative and order KUSM.", noUserAgent);
            Assert.DoesNotContain("Patch status", noUserAgent);
        }

        [Fact]
        public void ResourceEditorEditsAnExistingValueOnAPostOnly()
        {
            // Both names are removed first, so the unknown one is really absent and the known one
            // starts at "before".
            Db.Execute("DELETE FROM tempData WHERE tempName IN ('pageTest', 'pageTestUnknown')");
            Db.Execute("INSERT INTO tempData (tempName, tempValue, expireTemp) VALUES ('pageTest', 'before', @expires)", "expires", DateTime.Now.AddDays(1));

            // A POST naming an existing entry stores the value and ends with a body of "200 OK".
            Assert.EndsWith("\n200 OK", PageHost.Current.Request("POST", "ResourceEditor.aspx", "name=pageTest&value=after", "Cookie", Master));
            Assert.Equal("after", Db.Scalar("SELECT tempValue FROM tempData WHERE tempName = 'pageTest'"));

            // An unknown name answers 404 and changes nothing.
            Assert.StartsWith("404 ", PageHost.Current.Request("POST", "ResourceEditor.aspx", "name=pageTestUnknown&value=after", "Cookie", Master));
            // A GET is refused with the 401 text, even when a _method=POST parameter asks to be
            // treated as a post, and the stored value stays "after".
            Assert.EndsWith("\n401 Must use a POST to this URI", Get("ResourceEditor.aspx?name=pageTest&value=again", "Cookie", Master));
            Assert.EndsWith("\n401 Must use a POST to this URI", Get("ResourceEditor.aspx?name=pageTest&value=again&_method=POST", "Cookie", Master));
            Assert.Equal("after", Db.Scalar("SELECT tempValue FROM tempData WHERE tempName = 'pageTest'"));
        }

        [Fact]
        public void SecuredPageAdmitsAnAdministratorWithAccessAndRecordsTheVisit()
        {
            Db.Execute("DELETE FROM funcAccess");
            Db.Execute("DELETE FROM adminHistory");
            // Grants function 170100 to admin group 4 only; the assertions expect the master to be
            // admitted and the operator refused.
            Db.Execute("INSERT INTO funcAccess (id, adminGroupId) VALUES (170100, 4)");

            Assert.Contains("<p>Remote control for master</p>", Get("SecuredPage.aspx", "Cookie", Master));
            // A refused visit gets a JSON failure in place of the page.
            Assert.EndsWith("{ \"success\": false, \"msg\": \"You do not have rights to this function\" }", Get("SecuredPage.aspx", "Cookie", Operator));

            // Only the admitted visit is recorded, as a single row naming the administrator, the
            // tab, the function and its id; the id comes back as a 64-bit integer.
            System.Data.DataTable history = Db.Table("SELECT adminName, tabName, functionName, functionId FROM adminHistory");
            Assert.Single(history.Rows);
            Assert.Equal(new object[] { "master", "Live Connect", "Remote Control", 170100L }, history.Rows[0].ItemArray);
        }

        [Fact]
        public void CachedPageAnswers304ToItsOwnETag()
        {
            string first = Get("Cached.aspx", "Cookie", Master);
            Assert.StartsWith("200", first);
            Assert.Contains("<p>Cached content</p>", first);

            // Sending the page's own ETag back in If-None-Match gets a 304 with an empty body.
            string again = Get("Cached.aspx", "Cookie", Master, "If-None-Match", Header(first, "ETag"));
            Assert.StartsWith("304", again);
            Assert.EndsWith("\n\n", again);
        }

        [Fact]
        public void LiveConnectSiteLoadsItsPluginsAndReloadsThemWhenTheFileChanges()
        {
            string plugins = Path.Combine(PageHost.Folder, "plugins.json");
            // The file is edited in place, so its text is kept here and written back in finally
            // even if an assertion fails.
            string original = File.ReadAllText(plugins);
            Assert.Contains("plugins=remoteControlPlugin,fileTransferPlugin loaded=", Get("Jobs.ashx?job=plugins"));
            try
            {
                File.WriteAllText(plugins, "{ \"chat\": { \"id\": \"chatPlugin\", \"mimetype\": \"application/x-chat\", \"macEnabled\": true } }");
                // The write time is set a minute ahead so that the site sees a later time than the
                // one it loaded from.
                File.SetLastWriteTimeUtc(plugins, DateTime.UtcNow.AddMinutes(1));
                Assert.Contains("plugins=chatPlugin loaded=", Get("Jobs.ashx?job=plugins"));
            }
            finally
            {
                File.WriteAllText(plugins, original);
            }
            // After the restore, the two original plugins are reported again.
            Assert.Contains("plugins=remoteControlPlugin,fileTransferPlugin loaded=", Get("Jobs.ashx?job=plugins"));
        }

        [Fact]
        public void ScriptPageWritesTheRequestedIncludesInitCodeAndPluginTagAndTheLoadedServices()
        {
            // The repeated a.js is written only once, includes keep their first-seen order, and
            // the init code follows them inside head.
            string page = Get("ScriptPage.aspx?script=a.js&script=b.js&script=a.js&init=start()&plugin=remoteControlPlugin", "Cookie", Master);
            Assert.Contains("<head><script language='javascript' type='text/javascript' src='a.js'></script>\n"
                + "<script language='javascript' type='text/javascript' src='b.js'></script>\n<script type=\"text/javascript\">start()</script></head>", page);
            Assert.Contains("<body>\t  <object id='remoteControlPluginNP'\n", page);
            Assert.Contains("<pre>{\"WindowsRelay\":[{\"Name\":\"relay.exe\",\"Path\":\"Relay/\"}],", page);

            // An unknown plugin name fails the page with a 500 that names the plugin.
            string unknown = Get("ScriptPage.aspx?plugin=chat", "Cookie", Master);
            Assert.StartsWith("500", unknown);
            Assert.Contains("The given plugin, chat, was not found", unknown);
        }

        [Fact]
        public void ServerJobGivesTheServersAddressAndGuidAndFindsTheInstalledAddOn()
        {
            Db.Execute("DELETE FROM serverInfo");
            // With a single server row, the job reports its address, a guid and whether the add-on
            // is installed.
            Db.Execute("INSERT INTO serverInfo (serverName, userProfiles, serverIp) VALUES ('SITE', 'profiles', '10.0.0.5')");

            Assert.EndsWith("\nserverIp=10.0.0.5 serverGuid=123456789 kesInstalled=True\n", Get("Jobs.ashx?job=server"));
        }

        [Fact]
        public void SessionPeriodJobGivesTheSitesPeriodAndTheSessionCookieOrNone()
        {
            // The period is 1200 seconds in both cases; the cookie part echoes the session id, or
            // "none" when no cookie is sent.
            Assert.EndsWith("\nseconds=1200 cookie=" + Pridavex.Tests.Site.MasterSession + "\n", Get("Jobs.ashx?job=sessionPeriod", "Cookie", Master));
            Assert.EndsWith("\nseconds=1200 cookie=none\n", Get("Jobs.ashx?job=sessionPeriod"));
        }

        [Fact]
        public void AspxRequestsNeedAValidSessionWhichEachRequestExtends()
        {
            // A missing cookie, an unknown id and an expired session all get 403, with the message
            // as the body after the blank line.
            string none = Get("Cached.aspx");
            Assert.StartsWith("403", none);
            Assert.EndsWith("\n\nInvalid or expired session", none);
            Assert.StartsWith("403", Get("Cached.aspx", "Cookie", "sessionId=99999999"));
            // Expires the operator session a minute ago. The check after the refusal shows that a
            // refused request does not extend it.
            Db.Execute("UPDATE appSession SET sessionexpiration = @expires WHERE appSessionId = @operator",
                "expires", DateTime.Now.AddMinutes(-1), "operator", Pridavex.Tests.Site.OperatorSession);
            Assert.StartsWith("403", Get("Cached.aspx", "Cookie", Operator));
            Assert.True((DateTime)Db.Scalar("SELECT sessionexpiration FROM appSession WHERE appSessionId = @operator", "operator", Pridavex.Tests.Site.OperatorSession) < DateTime.Now);

            // An accepted request moves expiry to about 1200 seconds from now, the same period the
            // sessionPeriod job reports; the range allows for the time the request takes.
            Assert.StartsWith("200", Get("Cached.aspx", "Cookie", Master));
            DateTime expires = (DateTime)Db.Scalar("SELECT sessionexpiration FROM appSession WHERE appSessionId = @master", "master", Pridavex.Tests.Site.MasterSession);
            Assert.InRange(expires, DateTime.Now.AddSeconds(1190), DateTime.Now.AddSeconds(1201));
        }

        [Fact]
        public void TranslationRewritesTheTextOfTranslatedControlsOnly()
        {
            // Xlate gives back the English text, so what translation rewrites shows in the view state it
            // marks for saving.
            HttpContext.Current = null;
            // The page is built outside any request, since HttpContext.Current has just been
            // cleared.
            Example.ModulePage page = new Example.ModulePage();
            Label label = new Label { Text = "Patch status", ToolTip = "" };
            Label blankLabel = new Label { Text = " &nbsp; " };
            Button blankButton = new Button { Text = "&nbsp;" };
            TextBox textBox = new TextBox { Text = "typed", ToolTip = "Name" };
            Panel panel = new Panel { GroupingText = "Options" };
            Label inPanel = new Label { Text = "Inside" };
            PlaceHolder placeHolder = new PlaceHolder();
            Label inPlaceHolder = new Label { Text = "Placed" };
            RequiredFieldValidator validator = new RequiredFieldValidator { ErrorMessage = "Required", Text = "" };
            // The control with ID "refresh" is expected to be skipped, together with everything
            // inside it.
            Panel excluded = new Panel { ID = "refresh", GroupingText = "Not this", ToolTip = "Nor this" };
            Label inExcluded = new Label { Text = "Nor this" };
            panel.Controls.Add(inPanel);
            placeHolder.Controls.Add(inPlaceHolder);
            excluded.Controls.Add(inExcluded);
            // Only top-level controls join the page; the nested labels are reached through their
            // parents.
            Control[] controls = { label, blankLabel, blankButton, textBox, panel, placeHolder, validator, excluded };
            foreach (Control control in controls)
            {
                page.Controls.Add(control);
            }
            foreach (Control control in new Control[] { label, blankLabel, blankButton, textBox, panel, inPanel, placeHolder, inPlaceHolder, validator, excluded, inExcluded })
            {
                // TrackViewState is non-public, so it is invoked by reflection on every control,
                // nested ones included. Only once tracking has started does a later assignment
                // mark a view-state entry dirty.
                typeof(Control).GetMethod("TrackViewState", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, null);
            }

            // Walks the control tree starting from the page itself.
            page.TranslatedEmbeddedStrings(page);

            // A property counts as rewritten when its entry in the control's non-public ViewState
            // is dirty.
            Func<Control, string, bool> rewritten = (control, property) =>
                ((StateBag)typeof(Control).GetProperty("ViewState", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(control)).IsItemDirty(property);
            // Non-blank texts, tool tips, grouping texts and error messages are rewritten. An
            // empty tool tip, whitespace around &nbsp;, a text box's typed Text and the excluded
            // subtree are left alone, while a lone &nbsp; on a button is still rewritten.
            Assert.True(rewritten(label, "Text"));
            Assert.False(rewritten(label, "ToolTip"));
            Assert.False(rewritten(blankLabel, "Text"));
            Assert.True(rewritten(blankButton, "Text"));
            Assert.False(rewritten(textBox, "Text"));
            Assert.True(rewritten(textBox, "ToolTip"));
            Assert.True(rewritten(panel, "GroupingText"));
            Assert.True(rewritten(inPanel, "Text"));
            Assert.True(rewritten(inPlaceHolder, "Text"));
            Assert.True(rewritten(validator, "ErrorMessage"));
            Assert.False(rewritten(validator, "Text"));
            Assert.False(rewritten(excluded, "GroupingText"));
            Assert.False(rewritten(excluded, "ToolTip"));
            Assert.False(rewritten(inExcluded, "Text"));
        }

        [Fact]
        public void CachedPageTagsFollowTheNewestOfItsFilesAndAStaleTagGetsTheCurrentOne()
        {
            string content = Path.Combine(PageHost.Folder, "CachedContent.aspx");
            string page = Path.Combine(PageHost.Folder, "Cached.aspx");
            DateTime older = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            // The page file gets a fixed time and its content file a time an hour later, so the
            // newer file decides the tag.
            File.SetLastWriteTimeUtc(page, older);
            File.SetLastWriteTimeUtc(content, older.AddHours(1));

            string first = Get("Cached.aspx", "Cookie", Master);
            // The ETag is the newest write time in the "U" (universal full date/time) format, in
            // quotes, and Last-Modified gives that same moment: 03:04:05 plus one hour is 04:04:05
            // GMT.
            Assert.Equal("\"" + older.AddHours(1).ToString("U") + "\"", Header(first, "ETag"));
            Assert.Equal("Thu, 02 Jan 2020 04:04:05 GMT", Header(first, "Last-Modified"));

            // Making the page file the newest turns the first tag stale, so the request gets a
            // full 200 with the new tag, and Last-Modified moves on to 05:04:05.
            File.SetLastWriteTimeUtc(page, older.AddHours(2));
            string stale = Get("Cached.aspx", "Cookie", Master, "If-None-Match", Header(first, "ETag"));
            Assert.StartsWith("200", stale);
            Assert.Equal("\"" + older.AddHours(2).ToString("U") + "\"", Header(stale, "ETag"));
            Assert.Equal("Thu, 02 Jan 2020 05:04:05 GMT", Header(stale, "Last-Modified"));
        }
    }
}
