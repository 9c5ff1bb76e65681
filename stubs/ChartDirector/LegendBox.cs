// Stand-in for the commercial ChartDirector charting library: the legend of a pie, one swatch and
// text per slice.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ChartDirector
{
	public class LegendBox
	{
		private readonly PieChart m_chart;
		private readonly int m_x;
		private readonly int m_y;
		private readonly bool m_vertical;
		private readonly string m_font;
		private readonly double m_size;
		private int m_background = -1;
		private int m_edgeColor = -1;
		private string m_format = "{label}";
		private readonly List<Rectangle> m_entries = new List<Rectangle>();

		internal LegendBox(PieChart chart, int x, int y, bool vertical, string font, double size)
		{
			m_chart = chart;
			m_x = x;
			m_y = y;
			m_vertical = vertical;
			m_font = font;
			m_size = size;
		}

		public void setBackground(int color, int edgeColor)
		{
			m_background = color;
			m_edgeColor = edgeColor;
		}

		/// <summary>The text of each entry, with {label}, {value}, {percent}, {sector}; a mark &lt;*font=NAME*&gt; or &lt;*size=N*&gt; sets the font of the text after it.</summary>
		public void setText(string format)
		{
			m_format = format;
		}

		/// <summary>Draws an entry's text, or with draw false only measures it; returns its width.</summary>
		private float DrawText(Graphics graphics, string text, float x, float y, bool draw)
		{
			string fontName = m_font;
			double fontSize = m_size;
			float width = 0;
			foreach (string part in Regex.Split(text, @"(<\*.*?\*>)"))
			{
				if (part.StartsWith("<*"))
				{
					// Only font and size marks take effect in this stub, and any other mark is
					// dropped. ChartDirector's markup also honours other marks, such as colour.
					Match mark = Regex.Match(part, @"^<\*(font|size)=(.*)\*>$");
					if (mark.Groups[1].Value == "font")
					{
						fontName = mark.Groups[2].Value;
					}
					else if (mark.Groups[1].Value == "size")
					{
						double.TryParse(mark.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out fontSize);
					}
				}
				else if (part.Length > 0)
				{
					using (Font font = Chart.ToFont(fontName, fontSize))
					{
						if (draw)
						{
							graphics.DrawString(part, font, Brushes.Black, x + width, y);
						}
						width += graphics.MeasureString(part, font, PointF.Empty, new StringFormat(StringFormatFlags.MeasureTrailingSpaces)).Width;
					}
				}
			}
			return width;
		}

		internal void Draw(Graphics graphics)
		{
			m_entries.Clear();
			using (Font font = Chart.ToFont(m_font, m_size))
			{
				int x = m_x + 4;
				int y = m_y + 4;
				int swatch = font.Height - 4;
				List<string> texts = new List<string>();
				Rectangle outline = new Rectangle(m_x, m_y, 0, 0);
				for (int sector = 0; sector < m_chart.SectorCount; sector++)
				{
					string text = m_chart.FormatText(m_format, sector, null);
					Rectangle entry = new Rectangle(x, y, swatch + 4 + (int) Math.Ceiling(DrawText(graphics, text, 0, 0, false)), font.Height);
					m_entries.Add(entry);
					texts.Add(text);
					outline = Rectangle.Union(outline, entry);
					if (m_vertical)
					{
						y += entry.Height + 2;
					}
					else
					{
						x += entry.Width + 8;
					}
				}
				outline.Width += 4;
				outline.Height += 4;
				if (m_background != -1)
				{
					using (Brush brush = new SolidBrush(Chart.ToColor(m_background)))
					{
						graphics.FillRectangle(brush, outline);
					}
				}
				if (m_edgeColor != -1)
				{
					using (Pen pen = new Pen(Chart.ToColor(m_edgeColor)))
					{
						graphics.DrawRectangle(pen, outline);
					}
				}
				for (int sector = 0; sector < m_entries.Count; sector++)
				{
					Rectangle entry = m_entries[sector];
					using (Brush brush = new SolidBrush(m_chart.SectorColor(sector)))
					{
						graphics.FillRectangle(brush, entry.X, entry.Y + 2, swatch, swatch);
					}
					DrawText(graphics, texts[sector], entry.X + swatch + 4, entry.Y, true);
				}
			}
		}

		/// <summary>One rectangular &lt;area&gt; per legend entry, moved by (offsetX, offsetY).</summary>
		public string getHTMLImageMap(string url, string queryFormat, string extraAttr, int offsetX, int offsetY)
		{
			StringBuilder map = new StringBuilder();
			for (int sector = 0; sector < m_entries.Count; sector++)
			{
				Rectangle entry = m_entries[sector];
				string coords = (entry.Left + offsetX) + "," + (entry.Top + offsetY) + "," + (entry.Right + offsetX) + "," + (entry.Bottom + offsetY);
				map.Append(m_chart.Area("rect", coords, sector, url, queryFormat, extraAttr));
			}
			return map.ToString();
		}
	}
}
