using System;
using System.Collections;
using System.Web;

namespace Pridavex.Utility
{
    /// <summary>
    /// Values kept for the current HTTP request only (HttpContext.Items); outside a request, for
    /// the current thread.
    /// </summary>
    public class RequestStorage
    {
        [ThreadStatic]
        private static Hashtable s_threadItems;

        private static IDictionary Items
        {
            get
            {
                if (HttpContext.Current != null)
                {
                    return HttpContext.Current.Items;
                }
                if (s_threadItems == null)
                {
                    s_threadItems = new Hashtable();
                }
                return s_threadItems;
            }
        }

        public static object GetItem(string key)
        {
            return Items[key];
        }

        public static void SetItem(string key, object value)
        {
            Items[key] = value;
        }
    }
}
