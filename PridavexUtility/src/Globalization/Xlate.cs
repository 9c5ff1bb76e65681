using System;
using System.Globalization;
using System.Threading;

namespace Pridavex.Utility.Globalization
{
    /// <summary>
    /// Text in the user's language. The language is the current thread's UI culture. The texts
    /// of the code are its English texts; no other language pack is installed on this server, so
    /// a text translates to itself.
    /// </summary>
    public class Xlate
    {
        public static string Translate(string text)
        {
            return text;
        }

        public static string Format(string format, params object[] args)
        {
            return String.Format(GetSpecificCultureInfo(), Translate(format), args);
        }

        public static string DateTimeFormat(DateTime dateTime)
        {
            return dateTime.ToString("g", GetSpecificCultureInfo());
        }

        public static string GetCultureName()
        {
            return GetSpecificCultureInfo().Name;
        }

        public static CultureInfo GetSpecificCultureInfo()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            if (culture.IsNeutralCulture || culture.Name.Length == 0)
            {
                return CultureInfo.CreateSpecificCulture(culture.Name.Length == 0 ? "en-US" : culture.Name);
            }
            return culture;
        }

        /// <summary>
        /// The code of the user's language, as the language pack folders are named (e.g. "en").
        /// </summary>
        public static string GetVSALanguageName()
        {
            return GetSpecificCultureInfo().TwoLetterISOLanguageName;
        }
    }
}
