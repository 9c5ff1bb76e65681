using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using Pridavex.SB.ServerInclude;
using Pridavex.SB.VSAInterop.Browser;
using Xunit;

namespace Pridavex.Tests
{
    /// <summary>
    /// ASPInterop posts the session to a page of this server on localhost, at the port of the current request.
    /// Here the current request is made up and the page is a small listener answering a WHERE fragment.
    /// </summary>
    public class InteropTests : IDisposable
    {
        private readonly int m_port;
        private string m_postedBody;
        private System.Net.Security.RemoteCertificateValidationCallback m_processWideCheck;

        public InteropTests()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            m_port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            // Made before HttpContext.Current is set: outside a web host, Mono reads their settings from the
            // web configuration while a context is current, and fails.
            WebRequest.Create("http://localhost/");
            ServicePointManager.FindServicePoint(new Uri("http://localhost/"));
            HttpCookie session = new HttpCookie("sessionId", "12345678");
            HttpContext.Current = new HttpContext(
                new HttpRequest("Jobs.ashx", "http://localhost:" + m_port + "/Jobs.ashx", ""),
                new HttpResponse(new StringWriter()));
            HttpContext.Current.Request.Cookies.Add(session);
        }

        public void Dispose()
        {
            HttpContext.Current = null;
        }

        private Thread AnswerOnce(string answer)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + m_port + "/tmpscu/");
            listener.Start();
            Thread thread = new Thread(() =>
            {
                HttpListenerContext context = listener.GetContext();
                m_processWideCheck = ServicePointManager.ServerCertificateValidationCallback;
                using (StreamReader reader = new StreamReader(context.Request.InputStream))
                {
                    m_postedBody = context.Request.HttpMethod + " " + context.Request.ContentType + " " + reader.ReadToEnd();
                }
                byte[] body = Encoding.ASCII.GetBytes(answer);
                context.Response.ContentLength64 = body.Length;
                context.Response.KeepAlive = false;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
                listener.Stop();
            });
            thread.Start();
            return thread;
        }

        [Fact]
        public void UserListWhereIsTheAnswerOfThePagePostedTheSession()
        {
            Thread page = AnswerOnce("groupName IN ('root.kserver')");

            Assert.Equal("groupName IN ('root.kserver')", ASPInterop.GetUserListWhereFromASP("/tmpscu/userListWhere.ashx"));
            Assert.True(page.Join(5000));
            Assert.Equal("POST application/x-www-form-urlencoded cookieSession=12345678", m_postedBody);

            page = AnswerOnce("1=1");
            Exception caught = null;
            Assert.Equal("1=1", DatabaseUtilities.GetUserListWhereFromASP("/tmpscu/userListWhere.ashx", ref caught));
            Assert.Null(caught);
            Assert.True(page.Join(5000));
            // While the page answered, the call's certificate check was not set for the whole process.
            Assert.Null(m_processWideCheck);
        }

        [Fact]
        public void UnreachablePageGivesNullAndTheExceptionOrThrows()
        {
            Exception caught = null;

            Assert.Null(ASPInterop.GetString("/tmpscu/userListWhere.ashx", ref caught));
            Assert.IsType<WebException>(caught);
            Assert.Throws<WebException>(() => ASPInterop.GetUserListWhereFromASP("/tmpscu/userListWhere.ashx"));
        }
    }
}
