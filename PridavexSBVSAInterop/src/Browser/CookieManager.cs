/*
 * Reads a request cookie's value, returning the given default (null for the one-argument overload)
 * when there is no HTTP context, request or cookie.
 */
using System.Web;

namespace Pridavex.SB.VSAInterop.Browser
{
    public class CookieManager
    {
        public static string GetCookieValue(string cookieName)
        {
            return GetCookieValue(cookieName, null);
        }

        public static string GetCookieValue(string cookieName, string defaultValue)
        {
            if (HttpContext.Current == null || HttpContext.Current.Request == null)
                return defaultValue;

            HttpCookie cookie = HttpContext.Current.Request.Cookies[cookieName];
            if (cookie == null)
                return defaultValue;

            return cookie.Value;
        }
    }
}
