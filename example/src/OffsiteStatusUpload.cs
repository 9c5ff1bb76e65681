using System.Web;
using BudrLib;

namespace Example
{
    /// <summary>
    /// Where an offsite client posts its replication status (OffsiteStatus.ashx?AgentGuid=...,
    /// one multipart file, sent by curl); answers the library's one line.
    /// </summary>
    public class OffsiteStatusUpload : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/plain";
            context.Response.Write(OffsiteStatus.UpdateStatus(context.Request) + "\n");
        }

        public bool IsReusable
        {
            get { return true; }
        }
    }
}
