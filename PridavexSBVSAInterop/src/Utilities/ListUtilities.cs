/*
 * Joins strings with a separator by String.Join, so an empty sequence gives an empty string.
 */
using System;
using System.Collections.Generic;

namespace Pridavex.SB.VSAInterop.Utilities
{
    public class ListUtilities
    {
        public static string Join(string separator, IEnumerable<string> items)
        {
            return String.Join(separator, items);
        }
    }
}
