// Stand-in for the commercial ChartDirector charting library: the style of a chart's title or of
// its slice labels.
using System.Drawing;

namespace ChartDirector
{
	public class TextBox
	{
		private readonly string m_font;
		private readonly double m_size;
		private readonly int m_color;
		private int m_background = -1;
		private int m_edgeColor;
		private int m_edgeWidth;

		internal TextBox(string font, double size, int color)
		{
			m_font = font;
			m_size = size;
			m_color = color;
		}

		/// <summary>Fills the box (Chart.SameAsMainColor: with the slice's colour) and edges it.</summary>
		public void setBackground(int color, int edgeColor, int edgeWidth)
		{
			m_background = color;
			m_edgeColor = edgeColor;
			m_edgeWidth = edgeWidth;
		}

		/// <summary>Draws the text centred on (x, y), or with (x, y) its top centre.</summary>
		internal void Draw(Graphics graphics, string text, float x, float y, int mainColor, bool centered)
		{
			using (Font font = Chart.ToFont(m_font, m_size))
			{
				SizeF size = graphics.MeasureString(text, font);
				RectangleF box = new RectangleF(x - size.Width / 2, centered ? y - size.Height / 2 : y, size.Width, size.Height);
				if (m_background != -1)
				{
					using (Brush brush = new SolidBrush(Chart.ToColor(m_background == Chart.SameAsMainColor ? mainColor : m_background)))
					{
						graphics.FillRectangle(brush, box);
					}
				}
				if (m_edgeWidth > 0)
				{
					using (Pen pen = new Pen(Chart.ToColor(m_edgeColor), m_edgeWidth))
					{
						graphics.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height);
					}
				}
				using (Brush brush = new SolidBrush(Chart.ToColor(m_color)))
				{
					graphics.DrawString(text, font, brush, box.Location);
				}
			}
		}
	}
}
