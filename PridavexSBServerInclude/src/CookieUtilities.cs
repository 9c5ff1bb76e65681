using System;
using System.Web;


namespace Pridavex.SB.ServerInclude {
    /// <summary>
    /// Helper for reading cookie values from a request.
    /// </summary>
    [Obsolete("Use Pridavex.SB.VSAInterop.Browser.CookieManager")]
    public class CookieUtilities {
		/// <summary>
		/// Returns the value of the cookie, or null if the cookie does not exist.
		/// </summary>
		/// <param name="request">The request to read the cookie from.</param>
		/// <param name="cookieName">Name of the cookie.</param>
		/// <returns>The cookie value or null.</returns>
		static public string GetCookieValue(HttpRequest request,string cookieName) {
			return GetCookieValue(request,cookieName,null);
		}

		/// <summary>
		/// Returns the value of the cookie, or the default value if the cookie does not exist.
		/// </summary>
		/// <param name="request">The request to read the cookie from.</param>
		/// <param name="cookieName">Name of the cookie.</param>
		/// <param name="defaultValue">Value returned if the cookie does not exist.</param>
		/// <returns>The cookie value or the default value.</returns>
		static public string GetCookieValue(HttpRequest request,string cookieName,string defaultValue) {
			// A missing cookie gives null from the collection; an existing cookie with an empty
			// value returns that empty value, not the default.
			HttpCookie cookie = request.Cookies[cookieName];
			if(null==cookie)
				return defaultValue;
			return cookie.Value;
		}
	}
}
