/*
 * Supplies a fixed, ordered palette of 17 K_COLORS values, held in one static list that the first
 * call builds and later calls reuse. Each call returns a fresh array copy of that list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Pridavex.SB.VSAInterop;

namespace Pridavex.SB.ServerInclude
{
    public class KColors
    {
        private static List<K_COLORS> m_pridavexColors;
        /// <summary>
        /// Synchronized on a static method locks on the KColors type, so the lock also covers the
        /// ToArray read below.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static K_COLORS[] GetPridavexColors()
        {
            // Built lazily on first call; one call at a time, so no call sees the list half built.
            if (m_pridavexColors == null)
            {
                m_pridavexColors = new List<K_COLORS>();
                m_pridavexColors.Add(K_COLORS.K_BLUE);
                m_pridavexColors.Add(K_COLORS.K_YELLOW);
                m_pridavexColors.Add(K_COLORS.K_RED);
                m_pridavexColors.Add(K_COLORS.K_GREEN);
                m_pridavexColors.Add(K_COLORS.K_DARK_BLUE);
                m_pridavexColors.Add(K_COLORS.K_PEACH);
                m_pridavexColors.Add(K_COLORS.K_LIGHT_BLUE);
                m_pridavexColors.Add(K_COLORS.K_VIOLET);
                m_pridavexColors.Add(K_COLORS.K_GREEN_BEIGE);
                m_pridavexColors.Add(K_COLORS.K_GREY);
                m_pridavexColors.Add(K_COLORS.K_TEAL);
                m_pridavexColors.Add(K_COLORS.K_BEIGE);
                m_pridavexColors.Add(K_COLORS.K_GREEN_DUSTY_PURPLE);
                m_pridavexColors.Add(K_COLORS.K_ORANGE);
                m_pridavexColors.Add(K_COLORS.K_BROWN);
                m_pridavexColors.Add(K_COLORS.K_PINK);
                m_pridavexColors.Add(K_COLORS.K_GRASS);
            }

            // ToArray copies the list, so a caller changing its array, e.g. setting element 0 from
            // K_BLUE to K_RED, leaves the cached order intact for others.
            return m_pridavexColors.ToArray();
        }
    }
}
