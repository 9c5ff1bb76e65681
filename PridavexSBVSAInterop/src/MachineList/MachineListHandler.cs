/*
 * Abstract HTTP handler that returns a machine list as JSON in a text/plain response.
 * ProcessRequest first checks the session's access to the subclass's tab and function, then lets
 * the subclass read request parameters. It writes either the pager headers or one page of machines
 * from Listing, flushes, and only after that saves settings.
 */
using System.Web;
using System.Web.SessionState;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Security;
using Pridavex.SB.VSAInterop.MachineList;
using System;

namespace Pridavex.SB.VSAInterop.MachineList
{
	public abstract class MachineListHandler : IHttpHandler
	{
		protected abstract FunctionAccess.TabId TabId { get; }
		protected abstract FunctionAccess.FunctionId FunctionId { get; }
		protected abstract MachineListing Listing { get; }

		public void ProcessRequest (HttpContext context)
		{
			var vsaSessionId = VSASession.GetSessionId();
			FunctionAccess.EndCurrentResponseIfUserCannotAccess(vsaSessionId, TabId, FunctionId);

			LoadParameters(context);

			context.Response.ContentType = "text/plain";

			// The comparison ignores case; a missing parameter or any other value returns the page
			// data instead of the headers.
			if (String.Compare(context.Request["outputHeadersOnly"], "true", true) == 0 )
			{
				context.Response.Write(Listing.GetPagerJson());
			}
			else
			{
				context.Response.Write(Listing.GetMachineListJson());
			}

			context.Response.Flush();

			SaveSettings(context);
		}

		protected virtual void LoadParameters (HttpContext context) {}
		protected virtual void SaveSettings (HttpContext context) {}

		public bool IsReusable
		{
			get
			{
				return false;
			}
		}
	}
}
