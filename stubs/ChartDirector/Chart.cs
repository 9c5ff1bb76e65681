// Stand-in for the commercial ChartDirector charting library (not served by any registry): the
// constants PieChartRequest reads, and how this stand-in reads a colour int.
using System.Drawing;

namespace ChartDirector
{
	public static class Chart
	{
		/// <summary>A text box background drawn in the colour of the slice it labels.</summary>
		public const int SameAsMainColor = -2;

		/// <summary>The palette entry of the first data (slice) colour.</summary>
		public const int DataColor = 0;

		/// <summary>
		/// A colour int is 0xAARRGGBB. An alpha byte of 0 means opaque (a plain hex "RRGGBB" colour
		/// of the request); any other alpha byte is the opacity, as PieChartRequest's fade reads it.
		/// </summary>
		internal static Color ToColor(int color)
		{
			int alpha = (color >> 24) & 0xFF;
			return Color.FromArgb(alpha == 0 ? 255 : alpha, (color >> 16) & 0xFF, (color >> 8) & 0xFF, color & 0xFF);
		}

		/// <summary>A font file name such as "arialbd.ttf" or "arialuni.ttf Bold" as a sans-serif font, size in pixels.</summary>
		internal static Font ToFont(string name, double size)
		{
			string lower = (name ?? "").ToLowerInvariant();
			FontStyle style = lower.Contains("bd.") || lower.Contains("bold") ? FontStyle.Bold : FontStyle.Regular;
			return new Font(FontFamily.GenericSansSerif, (float) size, style, GraphicsUnit.Pixel);
		}
	}

	public static class Alignment
	{
		public const int Top = 8;
	}
}
