/*
 * Checks pie chart requests built from a query string. Request installs a fresh HttpContext whose
 * response is written to the static output, then creates a Pie, a subclass that only supplies an
 * image prefix. Tests then take one of three routes. They run ProcessRequest and read the image
 * map written to output. They read the parsed slices directly. Or they render the chart to a
 * temporary file and gather its distinct pixel colours with Pixels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using Pridavex.SB.VSAInterop.ChartDirector;
using Xunit;

namespace Pridavex.Tests
{
    public class PieChartTests
    {
        private class Pie : PieChartRequest
        {
            protected override string ImagePrefix
            {
                get { return "tests"; }
            }
        }

        /// <summary>
        /// Replaced by each Request call, so it holds only the most recent request's output.
        /// </summary>
        private static StringWriter output;

        private static Pie Request(string query)
        {
            output = new StringWriter();
            // The chart code reads its parameters through HttpContext.Current, so the context is
            // set before the Pie is created and used.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/pie.ashx", query), new HttpResponse(output));
            return new Pie();
        }

        private static HashSet<int> Pixels(Pie pie)
        {
            string directory = Path.Combine(Path.GetTempPath(), "pie-tests");
            Directory.CreateDirectory(directory);
            HashSet<int> pixels = new HashSet<int>();
            // makeTmpFile writes the chart into the directory and returns a name that is combined
            // with it to load the image; the using block disposes the bitmap, releasing the file.
            using (Bitmap image = new Bitmap(Path.Combine(directory, pie.ThisPie.makeTmpFile(directory))))
            {
                for (int x = 0; x < image.Width; x++)
                {
                    for (int y = 0; y < image.Height; y++)
                    {
                        // Every pixel is visited but only distinct ARGB values are kept, so a test
                        // can ask whether a colour appears anywhere.
                        pixels.Add(image.GetPixel(x, y).ToArgb());
                    }
                }
            }
            return pixels;
        }

        [Fact]
        public void ImageMapHasAnAreaPerSliceWithItsLabel()
        {
            Pie pie = Request("output=map&label=a&count=1&label=b&count=2&label=c&count=3&onclick=pick&onmousein=show");
            pie.ProcessRequest(HttpContext.Current);

            string map = output.ToString();
            // Three slices give three poly areas, each titled "label (count)" and calling the
            // handlers with the label, the index and the count; there are also three rect areas.
            Assert.Equal(3, Regex.Matches(map, "<area shape=\"poly\"").Count);
            Assert.Contains("title='b (2)' onclick='pick(event, \"b\", 1, 2, ", map);
            Assert.Contains(" onmouseover='show(event, \"b\", 1, 2, ", map);
            Assert.Contains("title='c (3)'", map);
            Assert.Equal(3, Regex.Matches(map, "<area shape=\"rect\"").Count);
        }

        [Fact]
        public void SlicesPairLabelsWithCountsSkipEmptyLabelsAndFindSlicesByIndexOrLabel()
        {
            // Labels and counts pair by position. The empty label is dropped, "d" has no count
            // left, and "x" reads as 0. So "c" gets count 0 and the colour GetColorInt gives for
            // position 2 of 3, not the second colour listed.
            Pie pie = Request("label=a&label=&label=c&label=d&count=1&count=2&count=x&color=FF0000&color=00FF00");

            List<PieChartRequest.Slice> slices = pie.Slices;
            Assert.Equal(2, slices.Count);
            Assert.Equal(new PieChartRequest.Slice("a", 0xFF0000, 1), slices[0]);
            Assert.Equal(new PieChartRequest.Slice("c", pie.GetColorInt(new string[0], 2, 3), 0), slices[1]);

            // IndexOf matches a label or, as with "1", a position; an unknown label gives -1.
            Assert.Equal(1, PieChartRequest.Slice.IndexOf("c", slices));
            Assert.Equal(1, PieChartRequest.Slice.IndexOf("1", slices));
            Assert.Equal(-1, PieChartRequest.Slice.IndexOf("d", slices));
        }

        [Fact]
        public void FallbackColoursShowAndFadeLikeGivenOnesWhenAllCountsAreZero()
        {
            Pie pie = Request("label=a&count=1&label=b&count=1&color=FF0000");
            // Only one colour is given, so the second slice is drawn in the fallback that
            // GetColorInt gives for position 1 of 2.
            Color fallback = Color.FromArgb(pie.GetColorInt(new string[0], 1, 2));
            Assert.Contains(fallback.ToArgb(), Pixels(pie));

            // When every count is zero, neither the given red nor that fallback colour is drawn as
            // it is.
            pie = Request("label=a&count=0&label=b&count=0&color=FF0000");
            HashSet<int> pixels = Pixels(pie);
            Assert.DoesNotContain(Color.Red.ToArgb(), pixels);
            Assert.DoesNotContain(fallback.ToArgb(), pixels);
        }
    }
}
