/*
 * A subclass with an empty ProcessRequest gives access to the parameter and colour helpers of
 * HttpHandler. Each test sets HttpContext.Current to a made-up request carrying a query string.
 * The helpers read that string when they are called. The tests cover typed parameters and their
 * defaults, hex colour parsing, and the evenly spaced hues used for colours that are missing or
 * cannot be parsed.
 */
using System;
using System.IO;
using System.Web;
using Pridavex.SB.VSAInterop.Utilities;
using Xunit;

namespace Pridavex.Tests
{
    public class HttpHandlerTests
    {
        private class Handler : HttpHandler
        {
            public override void ProcessRequest(HttpContext context)
            {
            }
        }

        private static Handler Request(string query)
        {
            // The helpers read the request from HttpContext.Current, so it has to be set before
            // any call.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/chart.ashx", query), new HttpResponse(new StringWriter()));
            return new Handler();
        }

        [Fact]
        public void ReadsTypedParametersWithTheirDefaults()
        {
            Handler handler = Request("n=12&bad=x&d=2.5&yes=T&on=on&s=text&m=a&m=b");

            Assert.Equal(12, handler.GetIntParam("n", 7));
            Assert.Equal(7, handler.GetIntParam("missing", 7));
            // A parameter that is present but cannot be parsed gives 0, not the default.
            Assert.Equal(0, handler.GetIntParam("bad", 7));
            Assert.Equal(2.5, handler.GetDoubleParam("d", 1));
            Assert.True(handler.GetBoolParam("yes"));
            // "T" reads as true, but "on" reads as false even when the default is true. Only a
            // missing parameter gives the default.
            Assert.False(handler.GetBoolParam("on", true));
            Assert.True(handler.GetBoolParam("missing", true));
            Assert.Equal("text", handler.GetStringParam("s", "default"));
            Assert.Equal("default", handler.GetStringParam("missing", "default"));
            Assert.Equal(new[] { "a", "b" }, handler.GetMultiStringParam("m"));
            Assert.Empty(handler.GetMultiStringParam("missing"));
        }

        [Fact]
        public void ParsesHexColorsAndFallsBackToEvenlySpacedHues()
        {
            Handler handler = Request("c=FF0000&saturation=1&brightness=0.5");

            Assert.Equal(0xFF0000, handler.GetColorIntParam("c", 1));
            Assert.Equal(1, handler.GetColorIntParam("missing", 1));
            // Text that is not hex gives -1.
            Assert.Equal(-1, handler.ParseColor("nothex"));

            // Four colours are asked for. Index 0 is given. "zz" cannot be parsed, and indexes 2
            // and 3 are missing. Those slots take hues spaced 360 / 4 = 90 degrees apart, so index
            // 1 gets 90 and index 2 gets 180.
            int[] colors = handler.GetColorInts(new[] { "00FF00", "zz" }, 4);
            Assert.Equal(0x00FF00, colors[0]);
            Assert.Equal(handler.GetColorInt(handler.ColorFromAhsb(255, 90, 1, 0.5f)), colors[1]);
            Assert.Equal(handler.GetColorInt(handler.ColorFromAhsb(255, 180, 1, 0.5f)), colors[2]);
            // Hue 180 at full saturation and brightness 0.5 is pure cyan: 0, 255, 255.
            Assert.Equal(System.Drawing.Color.FromArgb(255, 0, 255, 255).ToArgb(), handler.ColorFromAhsb(255, 180, 1, 0.5f).ToArgb());
            // With saturation 0 the hue has no effect, and brightness 0.5 gives grey 128.
            Assert.Equal(System.Drawing.Color.FromArgb(255, 128, 128, 128).ToArgb(), handler.ColorFromAhsb(255, 10, 0, 0.5f).ToArgb());
            // A hue above 360 is rejected.
            Assert.Throws<ArgumentOutOfRangeException>(() => handler.ColorFromAhsb(255, 400, 1, 0.5f));
        }
    }
}
