/*
 * Draws a pie chart with ChartDirector from request values and returns it either as a PNG image or
 * as HTML image-map text, chosen by the "output" value in ProcessRequest. Both paths go through
 * ThisPie, which builds the chart once per request: LoadPieData runs first, then Slices turns the
 * label, color and count lists into Slice values, and CreatePie applies size, legend or labels, 3D
 * depth, colors, explosion and anti-aliasing. The chart, the slice list and the legend are kept in
 * HttpContext.Current.Items, so later reads in the same request reuse them. Nearly every setting
 * is a virtual property that reads a named value with a default, so subclasses can override
 * either.
 */
using System;
using Pridavex.SB.VSAInterop.Utilities;
using ChartDirector;
using Pridavex.Utility.Globalization;
using System.IO;

namespace Pridavex.SB.VSAInterop.ChartDirector
{
	public abstract class PieChartRequest : HttpHandler
	{
		
		/// <summary>
		/// Keys for the per-request HttpContext.Current.Items store, which holds the built chart,
		/// the slice list and the legend for the current request only.
		/// </summary>
		private static string PieChartAccessKey = "pieChart";

		private static string SlicesAccessKey = "slices";

		private static string LegendAccessKey = "LegendAccessKey";

		/// <summary>
		/// Filled on first use by DefaultNormalFont and DefaultBoldFont from the culture name, then
		/// kept for the life of this instance.
		/// </summary>
		private string m_defaultNormalFont = null;

		private string m_defaultBoldFont = null;

		protected abstract string ImagePrefix { get; }

		/// <summary>
		/// Called only from ThisPie, just before Slices is read, and only when no chart is cached
		/// yet for this request.
		/// </summary>
		protected virtual void LoadPieData()
		{	// Alow client inheritors to initialize data
        }

		public override void ProcessRequest(System.Web.HttpContext context)
		{
			// Any other value, or none, falls through to the PNG image.
			if (GetStringParam("output") == "map")
			{
				ProcessImageMap(context);
				return;
			}
			ProcessImage(context);
		}

		public void ProcessImageMap(System.Web.HttpContext context)
		{
			context.Response.ContentType = "text/plain";

			// Reading ThisPie first builds the chart if needed, which also sets Legend when the
			// legend is enabled, so the Legend check below relies on this order.
			ThisPie.makeChart();
			String linkUrl = ImageMapLinkUrl;
			String linkParamFormat = ImageMapLinkParamFormat;
			String extraAttrFormat = ImageMapExtraAttrFormat;
			if (string.IsNullOrEmpty(extraAttrFormat))
			{
				// Used only when no format is given; the braces are ChartDirector placeholders
				// filled for each sector, and each handler named below receives the event, label,
				// sector number, value and percent.
				extraAttrFormat = "title='{label} ({value})'";

				string onClick = OnClick;
				if (!string.IsNullOrEmpty(onClick)) 
				{
					extraAttrFormat += " onclick='" + onClick + "(event, \"{label}\", {sector}, {value}, {percent})'";
					extraAttrFormat += " href='#'";	// until chartDirector fixes their generation of empty href tags
				}

				string onMouseIn = OnMouseIn;
				if (!string.IsNullOrEmpty(onMouseIn)) 
				{
					extraAttrFormat += " onmouseover='" + onMouseIn + "(event, \"{label}\", {sector}, {value}, {percent})'";
				}

				string onMouseOut = OnMouseOut;
				if (!string.IsNullOrEmpty(onMouseOut)) 
				{
					extraAttrFormat += " onmouseout='" + onMouseOut + "(event, \"{label}\", {sector}, {value}, {percent})'";
				}
			}

			// Added to every map coordinate by getHTMLImageMap; both default to 1.
			int x = XOffset;
			int y = YOffset;

			String imgMap = ThisPie.getHTMLImageMap(linkUrl, linkParamFormat, extraAttrFormat, x, y);
			context.Response.Write(imgMap);

			// Non-null only when CreatePie ran with the legend enabled in this request, so a chart
			// drawn with on-pie labels writes only the sector map.
			LegendBox legend = this.Legend;
			if (legend != null)
			{
				String legendImgMap = legend.getHTMLImageMap(ImageMapLegendLinkUrl, ImageMapLegendLinkParamFormat, ImageMapLegendExtraAttrFormat, LegendXOffset, LegendYOffset);
				context.Response.Write("\n");
				context.Response.Write(legendImgMap);
			}
		}

		public void ProcessImage(System.Web.HttpContext context)
		{			
			context.Response.ContentType = "image/png";

			// Specify the directory where the chart files will be, and where the temporary image files will be created
			// Modify this directory if necessary on your server.
			string tmpPath = context.Server.MapPath("/images/chartImages/");

			// Create the image, and save it in the temporary directory. Get the URL to the image file.
			tmpPath = Path.Combine(tmpPath, ImagePrefix);
			// The subfolder under the chart image folder is named by ImagePrefix and is created on
			// first use.
			if (!Directory.Exists(tmpPath))
			{
				Directory.CreateDirectory(tmpPath);
			}
			// makeTmpFile writes the image into tmpPath and returns its file name, which is joined
			// back to the folder to stream the file.
			String imageFilePath = ThisPie.makeTmpFile(tmpPath);

			// display the image
			context.Response.WriteFile(Path.Combine(tmpPath, imageFilePath));
		}

		public PieChart ThisPie
		{
			get
			{
				// The first read in a request builds and stores the chart; later reads return that
				// same object.
				if (System.Web.HttpContext.Current.Items.Contains(PieChartAccessKey)) 
				{
					return (PieChart) System.Web.HttpContext.Current.Items[PieChartAccessKey];
				}
				LoadPieData();
				PieChart pie = CreatePie(Slices);
				System.Web.HttpContext.Current.Items[PieChartAccessKey] = pie;
				return pie;
			}
		}

		public virtual System.Collections.Generic.List<Slice> Slices
		{
			get
			{
				if (System.Web.HttpContext.Current.Items.Contains(SlicesAccessKey)) 
				{
					return (System.Collections.Generic.List<Slice>) System.Web.HttpContext.Current.Items[SlicesAccessKey];
				}

				System.Collections.Generic.List<Slice> slices = new System.Collections.Generic.List<Slice>();

				// labels, colors
				string[] labels = this.DataLabels;

				string[] colorStrs = this.DataColors;
				string[] countStrs = this.DataCounts;

				// Extra labels or counts beyond the shorter list are dropped; with three labels
				// and two counts only two slices are considered.
				int sliceCount = Math.Min(labels.Length, countStrs.Length);
				int[] colorInts = GetColorInts(colorStrs, sliceCount);

				for (int i = 0; i < sliceCount; i++)
				{
					String label = labels[i];
					Int32 color = colorInts[i];
					String countStr = countStrs[i];
					double count = 0;
					// TryParse sets count to 0 when the text is not a number, so a bad count
					// becomes an empty slice.
					Double.TryParse(countStr, out count);

					// Entries with an empty label are skipped, so slice positions can differ from
					// request positions: labels "a", "", "c" give slices "a" at 0 and "c" at 1.
					if (!string.IsNullOrEmpty(label))
					{
						Slice slice = new Slice(label, color, count);

						slices.Add(slice);
					}
				}
				System.Web.HttpContext.Current.Items[SlicesAccessKey] = slices;
				return slices;
			}
		}

		public LegendBox Legend
		{
			get
			{
				if (System.Web.HttpContext.Current.Items.Contains(LegendAccessKey)) 
				{
					return (LegendBox) System.Web.HttpContext.Current.Items[LegendAccessKey];
				}
				return null;
			}
			set
			{
				System.Web.HttpContext.Current.Items[LegendAccessKey] = value;
			}
		}

		/// <summary>
		/// One sector's label, color and value, in the order passed to ChartDirector.
		/// </summary>
		public struct Slice
		{
			public String label;
			public Int32 color;
			public Double count;

			public Slice(String label, Int32 color, Double count)
			{
				this.label = label;
				this.color = color;
				this.count = count;
			}


			/// Determine which slice index is associated with the given index or label
			public static Int32 IndexOf(String indexOrLabel, System.Collections.Generic.List<Slice> slices)
			{
				// A string that parses as an integer is returned as that index without a range
				// check; otherwise TryParse has set the value to 0 and FindIndex returns the first
				// slice with an equal label, or -1.
				Int32 sliceIndex = -1;

				// step 1: see if the slice is numeric
				if (!Int32.TryParse(indexOrLabel, out sliceIndex)) 
				{
					// step 2: look for a matching name
					sliceIndex = slices.FindIndex((Slice s) => { return s.label == indexOrLabel; });
				}

				return sliceIndex;
			}
		}


		private PieChart CreatePie(System.Collections.Generic.List<PieChartRequest.Slice> slices)
		{
			System.Web.HttpRequest request = System.Web.HttpContext.Current.Request;

			int w = ImageWidth;
			int h = ImageHeight;

			bool legendIsEnabled = LegendEnabled;
			int legendW = LegendWidth;        // legend width
			string legendCorner = LegendCorner;

			PieChart pie = new PieChart(w, h);

			// With the defaults w=400, h=155 and a 100-wide legend, this places the center at
			// (150, 77) with radius 30.
			pie.setPieSize(PieCenterX, PieCenterY, PieRadius);


			// Set the pie chart title. 

			string label = ChartLabel;
			if (label != null) 
			{
				// No title is added unless a chart label is given.
				pie.addTitle2(Alignment.Top, label, ChartLabelFont, ChartLabelFontSize);
			}

			// Set legend or labels
			if (legendIsEnabled)
			{
				LegendBox legend = this.Legend = pie.addLegend(LegendX, LegendY, LegendIsVertical, LegendFont, LegendFontSize);
				legend.setBackground(LegendBackgroundColor, LegendBorderColor);
				legend.setText(LegendLabelFormat);
			}
			else 
			{
				// Labels are drawn beside the sectors only when the legend is off; the legend and
				// the sector labels are alternatives.
				pie.setLabelStyle(LabelFont, LabelFontSize, LabelFontColor).setBackground(Chart.SameAsMainColor, -16777216, 1);
				// "side" gives layout 0 and any other value gives 1.
				pie.setLabelLayout(LabelLayout == "side" ? 0 : 1, LabelPosition);
			}

			// 3D Depths
			// "d" is a single depth value
			string [] depths = this.Depths;
			// With zero or one "d" value the whole pie gets one depth, and a depth of 0 keeps the
			// chart flat; several values give each slice its own depth.
			if (depths.Length <= 1) 
			{
				int depth = this.Depth;
				if (depth != 0) 
				{
					pie.set3D(depth, Angle);
				}
			}
			else
			{
				int depthDefault = DefaultDepth;
				System.Collections.Generic.List<double> depthsList = new System.Collections.Generic.List<double>();
				for (int i = 0; i < slices.Count; i++) 
				{
					string depthStr = depths.Length > i? depths[i] : null;
					double depthV = depthDefault;
					// TryParse sets depthV to 0 on failure, so the default is restored; with
					// d=10,x and three slices the depths are 10, 15, 15.
					if (!string.IsNullOrEmpty(depthStr) && !Double.TryParse(depthStr, out depthV)) 
					{
						depthV = depthDefault;
					}
					depthsList.Add(depthV);
				}
				pie.set3D2(depthsList.ToArray(), Angle);
			}

			// Set the start angle and direction of the sectors

			// This is actually 'set end angle' (it's specified after the angle)
			double startAngle = this.StartAngle;
			// A zero start angle leaves ChartDirector's defaults, so Clockwise then has no effect.
			if (startAngle != 0)
			{
				pie.setStartAngle(startAngle, Clockwise);
			}

			// set up sector labels and colors
			System.Collections.Generic.List<String> labels = new System.Collections.Generic.List<string>();
			System.Collections.Generic.List<double> counts = new System.Collections.Generic.List<double>();
			System.Collections.Generic.List<Int32> colors = new System.Collections.Generic.List<int>();

			double totalCount = 0;
			foreach (PieChartRequest.Slice slice in slices)
			{
				labels.Add(slice.label);
				counts.Add(slice.count);
				colors.Add(slice.color);
				totalCount += slice.count;
			}

			// When every count is zero, each color's top byte is scaled: a color with top byte 0
			// is treated as 255, and 255 × 0.8 gives 204 as its new top byte; values of 128 or
			// more set the sign bit of the Int32.
			if (totalCount == 0 && FadeOnZero) {
				colors = colors.ConvertAll(c => 
				                    {
				                        int original = (c >> 24) & 0xFF;
				                        if (original == 0) original = 255;
				                        int newAlpha = (Int32) (original * FadeOnZeroBy);
				                        return (newAlpha << 24) + (c & 0xFFFFFF);
				                    });
			}


			pie.setData( counts.ToArray(), labels.ToArray() );
			pie.setColors2(Chart.DataColor, colors.ToArray());

			// With no data the sector labels use LabelFormatWhenNoData instead of LabelFormat.
			if (totalCount == 0)
			{
				pie.setLabelFormat(LabelFormatWhenNoData);
			}
			else 
			{
				pie.setLabelFormat(LabelFormat);
			}

			// explode sectors
			string[] explodes;
			// ExplodeAll pulls out every requested label, including empty labels, which match no
			// slice and are skipped.
			if (ExplodeAll)
			{
				explodes = this.DataLabels;
			}
			else
			{
				explodes = this.Explodes;
			}

			int explodeBy = ExplodeBy;
			foreach (string exploded in explodes)
			{
				// With ExplodeAll the entries are labels, so a numeric label is not read as an index.
				int index = ExplodeAll ? labels.IndexOf(exploded) : Slice.IndexOf(exploded, slices);
				if (index != -1)
				{
					// Each slice can have its own amount under "explodeBy-" plus its entry,
					// falling back to ExplodeBy.
					pie.setExplode(index, ExplodeSliceBy(exploded));
				}
			}

			// explode groups of sectors
			string[] groupsList = ExplodeGroups;
			foreach (string group in groupsList)
			{
				// An entry such as "0-2" or "a-c" names its first and last slice by index or
				// label; entries without a dash are ignored, and both ends must resolve.
				string[] subGroup = group.Split('-');
				if (subGroup.Length > 1)
				{
					int startIndex = Slice.IndexOf(subGroup[0], slices);
					int endIndex = Slice.IndexOf(subGroup[subGroup.Length - 1], slices);
					if (startIndex != -1 && endIndex != -1)
					{
						pie.setExplodeGroup(startIndex, endIndex, explodeBy);
					}
				}
			}

			pie.setAntiAlias(AntialiasShape, AntialiasText);
			return pie;
		}



		public virtual double Angle
		{
			get { return GetDoubleParam("angle", 60); }
		}

		public virtual int AntialiasText
		{
			get { return GetIntParam("antialiasText", 1); }
		}

		public virtual bool AntialiasShape
		{
			get { return GetBoolParam("antialiasShape", true); }
		}

		public virtual string ChartLabel
		{
			get { return GetStringParam("chartLabel", null); }
		}

		public virtual string ChartLabelFont
		{
			get { return GetStringParam("chartLabelFont", DefaultBoldFont); }
		}

		public virtual int ChartLabelFontSize
		{
			get { return GetIntParam("chartLabelFontSize", 10); }
		}

		public virtual bool Clockwise
		{
			get { return GetBoolParam("clockwise", true); }
		}

		public virtual string[] DataLabels
		{
			get { return GetMultiStringParam("label"); }
		}

		public virtual string[] DataColors
		{
			get { return GetMultiStringParam("color"); }
		}

		public virtual string[] DataCounts
		{
			get { return GetMultiStringParam("count"); }
		}

		public virtual int DefaultDepth
		{
			get { return GetIntParam("defaultDepth", 15); }
		}

		public virtual int Depth
		{
			get { return GetIntParam("d", DefaultDepth); }
		}

		public virtual String[] Depths
		{
			get { return GetMultiStringParam("d"); }
		}
		
		public virtual bool ExplodeAll
		{
			get { return GetBoolParam("explodeAll", false); }
		}

		public virtual int ExplodeBy
		{
			get { return GetIntParam("explodeBy", 1); }
		}

		public virtual int ExplodeSliceBy(string slice)
		{
			return GetIntParam("explodeBy-" + slice, ExplodeBy);
		}

		public virtual string[] Explodes
		{
			get { return GetMultiStringParam("explode"); }
		}

		public virtual string[] ExplodeGroups
		{
			get { return GetMultiStringParam("explodeGroups"); }
		}

		public virtual bool FadeOnZero
		{
			get { return GetBoolParam("fadeOnZero", true); }
		}

		public virtual float FadeOnZeroBy
		{
			get { return GetFloatParam("fadeOnZeroBy", 0.8f); }
		}

		public virtual string ImageMapExtraAttrFormat
		{
			get { return GetStringParam("extraAttrFormat", ""); }
		}

		public virtual string ImageMapLinkUrl
		{
			get { return GetStringParam("linkUrl", ""); }
		}

		public virtual string ImageMapLinkParamFormat
		{
			get { return GetStringParam("linkParamFormat", ""); }
		}

		public virtual string ImageMapLegendExtraAttrFormat
		{
			get { return GetStringParam("legendExtraAttrFormat", ImageMapExtraAttrFormat); }
		}

		public virtual string ImageMapLegendLinkUrl
		{
			get { return GetStringParam("legendLinkUrl", ImageMapLinkUrl); }
		}

		public virtual string ImageMapLegendLinkParamFormat
		{
			get { return GetStringParam("legendLinkParamFormat", ImageMapLinkParamFormat); }
		}

		public virtual int ImageHeight
		{
			get { return GetIntParam("h", 155); }
		}

		public virtual int ImageWidth
		{
			get { return GetIntParam("w", 400); }
		}

		public virtual string LabelFont
		{
			get { return GetStringParam("labelFont", DefaultBoldFont); }
		}

		public virtual int LabelFontSize
		{
			get { return GetIntParam("labelFontSize", 10); }
		}

		public virtual int LabelFontColor
		{
			get { return GetIntParam("labelFontColor", 16777215); }
		}

		public virtual string LabelFormat
		{
			// Without a given format the legend case shows only the percent on each sector, while
			// the label case shows label, value and percent.
			get { return GetStringParam("labelFormat", LegendEnabled ? "{percent}%" : "{label} ({value}; {percent}%)"); }
		}

		public virtual string LabelFormatWhenNoData
		{
			get { return GetStringParam("labelFormatWhenNoData", "  "); }
		}

		public virtual string LabelLayout
		{
			get { return GetStringParam("labelLayout", "side"); }
		}

		public virtual int LabelPosition
		{
			get { return GetIntParam("labelPosition", 40); }
		}

		public virtual int LegendBackgroundColor
		{
			get { return GetColorIntParam("legendBackgroundColor", 16777215); }
		}

		public virtual int LegendBorderColor
		{
			get { return GetColorIntParam("legendBorderColor", 16777215); }
		}

		public virtual string LegendCorner
		{
			get { return GetStringParam("legendCorner", "topRight"); }
		}

		public virtual bool LegendEnabled
		{
			get { return GetBoolParam("legend", true); }
		}

		public virtual string LegendFont
		{
			get { return GetStringParam("legendFont", DefaultBoldFont); }
		}

		public virtual double LegendFontSize
		{
			get { return GetDoubleParam("legendFontSize", 10); }
		}

		public virtual int LegendHeight
		{
			// With the default height of 155 this is (int)(155 / 1.5) = 103.
			get { return GetIntParam("legendH", (int) (ImageHeight / 1.5)); }
		}

		public virtual bool LegendIsVertical
		{
			get { return GetBoolParam("legendIsVertical", true); }
		}

		public virtual string LegendLabelFormat
		{
			get { return GetStringParam("legendLabelFormat", "{label}  <*font=" + DefaultNormalFont + "*><*size=8*>({value}; {percent}%)"); }
		}

		public virtual int LegendWidth
		{
			get { return GetIntParam("legendW", 100); }
		}

		public virtual int LegendX
		{
			// A corner ending in "Left" puts the legend at x=0; otherwise it is right-aligned, 400
			// − 100 = 300 by default.
			get { return GetIntParam("legendX", LegendCorner.EndsWith("Left") ? 0 : ImageWidth - LegendWidth); }
		}

		public virtual int LegendY
		{
			// A top corner starts at y=0, or at 20 when a title is shown; a bottom corner uses 155
			// − 103 = 52 by default.
			get { return GetIntParam("legendY", LegendCorner.StartsWith("top") ? (ChartLabel == null ? 0 : 20) : ImageHeight - LegendHeight); }
		}

		public virtual int LegendXOffset
		{
			get { return GetIntParam("legendXOffset", XOffset); }
		}

		public virtual int LegendYOffset
		{
			get { return GetIntParam("legendYOffset", YOffset); }
		}

		public virtual string OnClick
		{
			get { return GetStringParam("onclick", null); }
		}

		public virtual string OnMouseIn
		{
			get { return GetStringParam("onmousein", null); }
		}

		public virtual string OnMouseOut
		{
			get { return GetStringParam("onmouseout", null); }
		}

		public virtual int PieCenterX
		{
			// The pie is centered in the width left after the legend and shifted right by the
			// legend width when the legend sits on the left: (400 − 100) × 0.5 + 100 = 250.
			get { return GetIntParam("xCenter", (int) (WidthLessLegendWidth * PieWidthPercentage) + (LegendEnabled && LegendCorner.EndsWith("Left") ? LegendWidth : 0)); }
		}

		public virtual int PieCenterY
		{
			get { return GetIntParam("yCenter", (int) (ImageHeight * PieHeightPercentage)); }
		}

		public virtual int PieRadius
		{
			get { return GetIntParam("radius", (int) (WidthLessLegendWidth * PieRadiusPercentage)); }
		}

		public virtual double PieWidthPercentage
		{
			get { return GetDoubleParam("wPercent", 0.5); }
		}

		public virtual double PieHeightPercentage
		{
			get { return GetDoubleParam("hPercent", 0.5); }
		}

		public virtual double PieRadiusPercentage
		{
			get { return GetDoubleParam("rPercent", 0.1); }
		}

		public virtual double StartAngle
		{
			get { return GetDoubleParam("startAngle", 0); }
		}

		public virtual int XOffset
		{
			get { return GetIntParam("xOffset", 1); }
		}

		public virtual int YOffset
		{
			get { return GetIntParam("yOffset", 1); }
		}



		private int WidthLessLegendWidth
		{
			// Equals the full image width when the legend is off.
			get { return ImageWidth - (LegendEnabled ? LegendWidth : 0); }
		}

		protected string DefaultNormalFont
		{
			get
			{
				// The culture is read once per instance; "zh-" cultures get one font file and all
				// others another.
				if (m_defaultNormalFont == null) 
				{
					string cultureName = Xlate.GetCultureName();
					if (cultureName.StartsWith("zh-"))
					{
						m_defaultNormalFont = "mingliu.ttc";
					}
					else
					{
						m_defaultNormalFont = "arialuni.ttf";
					}
				}
				return m_defaultNormalFont;
			}
		}

		protected string DefaultBoldFont
		{
			get
			{
				if (m_defaultBoldFont == null) 
				{
					string cultureName = Xlate.GetCultureName();
					if (cultureName.StartsWith("en-"))
					{
						m_defaultBoldFont = "arialbd.ttf";
					}
					else if (cultureName.StartsWith("zh-"))
					{
						m_defaultBoldFont = "mingliu.ttc";
					}
					else
					{
						m_defaultBoldFont = "arialuni.ttf Bold";
					}
				}
				return m_defaultBoldFont;
			}
		}


	}
}
