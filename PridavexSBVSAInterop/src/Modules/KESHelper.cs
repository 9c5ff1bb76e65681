/*
 * Reports whether an install descriptor file exists under the site's /install folder, checking
 * once and caching the answer in a static field.
 */
using System.Web;
using System.IO;

namespace Pridavex.SB.VSAInterop.Modules
{
	public class KESHelper
	{
		static bool? s_isInstalled;

		public static bool IsInstalled
		{
			get
			{
				if (!s_isInstalled.HasValue) 
				{
					if (HttpContext.Current == null) 
					{
						// Returns false without caching, so a later call made during a request
						// still checks the file.
						return false;
					}
					string exists = HttpContext.Current.Server.MapPath("/install/kaddon_kes.xml");
					s_isInstalled = File.Exists(exists);
				}
				return s_isInstalled.Value;
			}
		}

	}

}
