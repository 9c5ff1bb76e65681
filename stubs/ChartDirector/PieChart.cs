// Stand-in for the commercial ChartDirector charting library: a plain, flat pie of the given data
// and colours drawn with System.Drawing, its PNG file and the HTML image map of its slices. Depth,
// view angle and label layout are accepted and not drawn.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace ChartDirector
{
	public class PieChart
	{
		private readonly int m_width;
		private readonly int m_height;
		private int m_centerX;
		private int m_centerY;
		private int m_radius;
		private string m_title;
		private TextBox m_titleBox;
		private LegendBox m_legend;
		private TextBox m_labelBox = new TextBox(null, 8, 0);
		private int m_labelPosition = 10;
		private double m_startAngle;
		private bool m_clockwise = true;
		private double[] m_data = new double[0];
		private string[] m_labels = new string[0];
		private int[] m_colors = new int[0];
		private string m_labelFormat = "{label}";
		private readonly Dictionary<int, int> m_explode = new Dictionary<int, int>();
		private bool m_antiAliasShape = true;
		private int m_antiAliasText = 1;
		private Bitmap m_image;
		private readonly List<PointF[]> m_sectors = new List<PointF[]>();

		public PieChart(int width, int height)
		{
			m_width = width;
			m_height = height;
		}

		public void setPieSize(int x, int y, int radius)
		{
			m_centerX = x;
			m_centerY = y;
			m_radius = radius;
		}

		/// <summary>A title centred at the top of the chart (the stand-in draws every title there).</summary>
		public TextBox addTitle2(int alignment, string text, string font, double fontSize)
		{
			m_title = text;
			m_titleBox = new TextBox(font, fontSize, 0);
			return m_titleBox;
		}

		public LegendBox addLegend(int x, int y, bool vertical, string font, double fontSize)
		{
			m_legend = new LegendBox(this, x, y, vertical, font, fontSize);
			return m_legend;
		}

		public TextBox setLabelStyle(string font, double fontSize, int fontColor)
		{
			m_labelBox = new TextBox(font, fontSize, fontColor);
			return m_labelBox;
		}

		/// <summary>The label sits on the ray through the middle of its slice, labelPosition pixels outside the rim.</summary>
		public void setLabelLayout(int layout, int labelPosition)
		{
			m_labelPosition = labelPosition;
		}

		public void set3D(int depth, double angle)
		{
		}

		public void set3D2(double[] depths, double angle)
		{
		}

		/// <summary>Degrees clockwise from 12 o'clock where the first slice starts.</summary>
		public void setStartAngle(double startAngle, bool clockwise)
		{
			m_startAngle = startAngle;
			m_clockwise = clockwise;
		}

		public void setData(double[] data, string[] labels)
		{
			m_data = data;
			m_labels = labels;
		}

		/// <summary>The slice colours, from palette entry Chart.DataColor on.</summary>
		public void setColors2(int paletteEntry, int[] colors)
		{
			m_colors = colors;
		}

		/// <summary>The slice label, with {label}, {value}, {percent} and {sector}.</summary>
		public void setLabelFormat(string format)
		{
			m_labelFormat = format;
		}

		/// <summary>Moves a slice out from the centre by distance pixels.</summary>
		public void setExplode(int sector, int distance)
		{
			m_explode[sector] = distance;
		}

		/// <summary>Moves the slices from startSector to endSector out; a range outside the data moves none.</summary>
		public void setExplodeGroup(int startSector, int endSector, int distance)
		{
			if (startSector < 0 || endSector >= m_data.Length)
			{
				return;
			}
			for (int sector = startSector; sector <= endSector; sector++)
			{
				m_explode[sector] = distance;
			}
		}

		public void setAntiAlias(bool shapes, int text)
		{
			m_antiAliasShape = shapes;
			m_antiAliasText = text;
		}

		internal int SectorCount
		{
			get { return m_data.Length; }
		}

		internal Color SectorColor(int sector)
		{
			return sector < m_colors.Length ? Chart.ToColor(m_colors[sector]) : Color.Gray;
		}

		private double Total
		{
			get
			{
				double total = 0;
				foreach (double value in m_data)
				{
					total += value;
				}
				return total;
			}
		}

		/// <summary>Fills a label format for one slice; encode (if any) encodes the label.</summary>
		internal string FormatText(string format, int sector, Func<string, string> encode)
		{
			double total = Total;
			double value = m_data[sector];
			string label = sector < m_labels.Length ? m_labels[sector] : "";
			return format
				.Replace("{label}", encode == null ? label : encode(label))
				.Replace("{value}", value.ToString(CultureInfo.InvariantCulture))
				.Replace("{percent}", (total == 0 ? 0 : Math.Round(100 * value / total, 1)).ToString(CultureInfo.InvariantCulture))
				.Replace("{sector}", sector.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>Draws the chart; the image file and the image map come from this drawing.</summary>
		public void makeChart()
		{
			if (m_image != null)
			{
				return;
			}
			m_image = new Bitmap(m_width, m_height, PixelFormat.Format32bppArgb);
			using (Graphics graphics = Graphics.FromImage(m_image))
			{
				graphics.SmoothingMode = m_antiAliasShape ? SmoothingMode.AntiAlias : SmoothingMode.None;
				graphics.TextRenderingHint = m_antiAliasText != 0 ? TextRenderingHint.AntiAlias : TextRenderingHint.SingleBitPerPixelGridFit;
				graphics.Clear(Color.White);
				double total = Total;
				double angle = m_startAngle - 90;
				m_sectors.Clear();
				for (int sector = 0; sector < m_data.Length; sector++)
				{
					double sweep = total == 0 ? 0 : 360 * m_data[sector] / total * (m_clockwise ? 1 : -1);
					double middle = (angle + sweep / 2) * Math.PI / 180;
					int distance;
					m_explode.TryGetValue(sector, out distance);
					float x = m_centerX + (float) (distance * Math.Cos(middle));
					float y = m_centerY + (float) (distance * Math.Sin(middle));
					List<PointF> outline = new List<PointF>();
					outline.Add(new PointF(x, y));
					int steps = Math.Max(2, (int) (Math.Abs(sweep) / 5));
					for (int step = 0; step <= steps; step++)
					{
						double point = (angle + sweep * step / steps) * Math.PI / 180;
						outline.Add(new PointF(x + (float) (m_radius * Math.Cos(point)), y + (float) (m_radius * Math.Sin(point))));
					}
					m_sectors.Add(sweep == 0 ? null : outline.ToArray());
					if (sweep != 0)
					{
						using (Brush brush = new SolidBrush(SectorColor(sector)))
						{
							graphics.FillPolygon(brush, outline.ToArray());
						}
					}
					float labelRadius = m_radius + distance + m_labelPosition;
					m_labelBox.Draw(graphics, FormatText(m_labelFormat, sector, null), m_centerX + (float) (labelRadius * Math.Cos(middle)), m_centerY + (float) (labelRadius * Math.Sin(middle)), sector < m_colors.Length ? m_colors[sector] : 0, true);
					angle += sweep;
				}
				if (m_titleBox != null)
				{
					m_titleBox.Draw(graphics, m_title, m_width / 2f, 2, 0, false);
				}
				if (m_legend != null)
				{
					m_legend.Draw(graphics);
				}
			}
		}

		/// <summary>Writes the chart as a new PNG file in directory and returns the file's name.</summary>
		public string makeTmpFile(string directory)
		{
			makeChart();
			string name = "chart" + Guid.NewGuid().ToString("N") + ".png";
			m_image.Save(Path.Combine(directory, name), ImageFormat.Png);
			return name;
		}

		/// <summary>
		/// One polygonal &lt;area&gt; per drawn slice, moved by (offsetX, offsetY): href is url with
		/// queryFormat filled and appended (none when url is empty), then extraAttr filled.
		/// </summary>
		public string getHTMLImageMap(string url, string queryFormat, string extraAttr, int offsetX, int offsetY)
		{
			makeChart();
			StringBuilder map = new StringBuilder();
			for (int sector = 0; sector < m_sectors.Count; sector++)
			{
				if (m_sectors[sector] == null)
				{
					continue;
				}
				List<string> coords = new List<string>();
				foreach (PointF point in m_sectors[sector])
				{
					coords.Add((int) Math.Round(point.X + offsetX) + "," + (int) Math.Round(point.Y + offsetY));
				}
				map.Append(Area("poly", string.Join(",", coords.ToArray()), sector, url, queryFormat, extraAttr));
			}
			return map.ToString();
		}

		internal string Area(string shape, string coords, int sector, string url, string queryFormat, string extraAttr)
		{
			StringBuilder area = new StringBuilder("<area shape=\"" + shape + "\" coords=\"" + coords + "\"");
			if (!string.IsNullOrEmpty(url))
			{
				string query = string.IsNullOrEmpty(queryFormat) ? "" : (url.Contains("?") ? "&" : "?") + FormatText(queryFormat, sector, Uri.EscapeDataString);
				area.Append(" href=\"" + WebUtility.HtmlEncode(url + query) + "\"");
			}
			if (!string.IsNullOrEmpty(extraAttr))
			{
				area.Append(" " + FormatText(extraAttr, sector, WebUtility.HtmlEncode));
			}
			return area.Append(">\n").ToString();
		}
	}
}
