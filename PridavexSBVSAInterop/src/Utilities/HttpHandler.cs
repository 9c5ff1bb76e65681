/*
 * Base class for ASP.NET handlers giving subclasses typed readers for request parameters from
 * HttpContext.Current, with defaults for absent values. The color helpers parse hex ARGB strings
 * and, for slots left empty or invalid, derive evenly spaced hues through ColorFromAhsb using
 * saturation and brightness read from the same request. IsReusable returns false, so ASP.NET does
 * not reuse an instance across requests.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace Pridavex.SB.VSAInterop.Utilities
{
	public abstract class HttpHandler : IHttpHandler
	{
		#region IHttpHandler Members
	
		public abstract void ProcessRequest( HttpContext context );
	
		public int GetIntParam( string name, int defaultValue )
		{
			int result = defaultValue;
			string value = GetStringParam( name );
			if( !String.IsNullOrEmpty(value) )
			{
				// A non-empty value that fails to parse yields 0, not defaultValue, because
				// TryParse writes 0 into result; the double and float readers behave the same way.
				Int32.TryParse( value, out result );
			}
			return result;
		}
		
		public int GetColorIntParam( string name, int defaultValue )
		{
			int result = ParseColor( GetStringParam( name ) );
			if( result != -1 )
			{
				return result;
			}
			return defaultValue;
		}
		
		public double GetDoubleParam( string name, double defaultValue )
		{
			double result = defaultValue;
			string value = GetStringParam( name );
			if( !String.IsNullOrEmpty( value ) )
			{
				Double.TryParse( value, out result );
			}
			return result;
		}

		public float GetFloatParam( string name, float defaultValue )
		{
			float result = defaultValue;
			string value = GetStringParam( name );
			if( !String.IsNullOrEmpty( value ) )
			{
				float.TryParse( value, out result );
			}
			return result;
		}

		public string GetStringParam( string name )
		{
			// HttpRequest's indexer looks through query string, form, cookies and server
			// variables, returning null when the name is absent.
			return HttpContext.Current.Request[name];
		}

		public string GetStringParam( string name, string defaultValue )
		{
			string result = HttpContext.Current.Request[name];
			if( !String.IsNullOrEmpty( result ) )
			{
				return result;
			}
			return defaultValue;
		}
		
		/// <summary>
		/// Parse a multi-valued param naemd 'name', containing zero, one or more
		/// values (depending on how the HTTP request was formulated.)
		/// Return an array of values.
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public string[] GetMultiStringParam( string name )
		{
		    // Repeated names keep every value, e.g. ?id=1&id=2 gives ["1", "2"]; an absent name
		    // gives an empty array instead of null.
		    string[] result = HttpContext.Current.Request.Params.GetValues( name );
		    
		    if( result == null )
		    {
		        return new string[0];
		    }
		    
		    return result;
		}
	
		public bool GetBoolParam( string name )
		{
			return GetBoolParam( name, false );
		}
		
		public bool GetBoolParam( string name, bool defaultValue )
		{
			List<String> trues = new List<string>( new string[] { "y", "yes", "t", "true", "1" } );
			
			// A missing value is replaced by "yes" or "no" from defaultValue; matching ignores
			// case, so "TRUE" is true, while any unlisted value such as "on" is false.
			return trues.Contains( GetStringParam( name, defaultValue ? "yes" : "no" ).ToLowerInvariant() );
		}
		
		public int[] GetColorInts( string[] colors, int length )
		{
			if( colors == null )
			{
				colors = new string[0];
			}
			
			List<int> result = new List<int>();
			for( int index = 0; index < length; ++index )
			{
				result.Add( GetColorInt( colors, index, length ) );
			}
			
			return result.ToArray();
		}
	
		public int ParseColor( string color )
		{
			int colorInt;
			if( !String.IsNullOrEmpty( color ) && Int32.TryParse(color, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out colorInt ) )
			{
				return colorInt;
			}
			return -1;
		}



		public int GetColorInt( string[] colors, int index, int numberOfSlices )
		{
			int colorInt = -1;
			string color = null;
			if( colors.Length > index )
			{
				color = colors[index];
			}
			
			colorInt = ParseColor( color );

			if( colorInt == -1 )
			{
				// Empty or invalid slots get hues spread around the circle, e.g. with 4 slices
				// index 1 gets hue 90; GetColorInts keeps index below numberOfSlices, so the hue
				// stays under 360 as ColorFromAhsb requires.
				System.Drawing.Color rgbColor = ColorFromAhsb( 255, (360.0f / numberOfSlices) * index, GetFloatParam( "saturation", 0.6f ), GetFloatParam( "brightness", 0.4f ) );
				colorInt = GetColorInt( rgbColor );
			}
			return colorInt;
		}
	
		public int GetColorInt( System.Drawing.Color c )
		{
			string aHex = c.A.ToString( "X2" );
			string rHex = c.R.ToString( "X2" );
			string gHex = c.G.ToString( "X2" );
			string bHex = c.B.ToString( "X2" );
			string color = aHex + rHex + gHex + bHex;
			// The hex string is AARRGGBB, so opaque colors parse to negative ints, e.g. A=255 with
			// R, G and B at 0 gives "FF000000", which is -16777216.
			return Int32.Parse( color, System.Globalization.NumberStyles.HexNumber );
		}

		/// <summary>
		/// Create a new Color object from ALPHA, HUE, SATURATION and BRIGHTNESS values.
		/// </summary>
		/// <param name="a">Ussually = 255</param>
		/// <param name="h">HUE value (0 -> 360)</param>
		/// <param name="s">SATURATION value(0.0f -> 1.0f)</param>
		/// <param name="b">BRIGHTNESS value (0.0f -> 1.0f)</param>
		/// <returns></returns>
		public System.Drawing.Color ColorFromAhsb
			(
			   int a,
			float h,
			float s,
			float b
			)
		{
			if (0 > a || 255 < a)
			{
				throw new ArgumentOutOfRangeException(
				  "a", a, "Invalid alpha");
			}
			if (0f > h || 360f < h)
			{
				throw new ArgumentOutOfRangeException(
				  "h", h, "Invalid hue");
			}
			if (0f > s || 1f < s)
			{
				throw new ArgumentOutOfRangeException(
				  "s", s, "Invalid saturation");
			}
			if (0f > b || 1f < b)
			{
				throw new ArgumentOutOfRangeException(
				  "b", b, "Invalid brightness");
			}

			// Zero saturation is a gray with every channel at b*255, e.g. b=0.4 gives 102.
			if (0 == s)
			{
				return System.Drawing.Color.FromArgb( a,
					Convert.ToInt32(b * 255),
					Convert.ToInt32(b * 255),
					Convert.ToInt32(b * 255));
			}

			float fMax, fMid, fMin;

			// Max and min channel levels follow the HSL lightness formula; e.g. b=0.4 and s=0.6
			// give fMax 0.64 and fMin 0.16.
			if (0.5 < b)
			{
				fMax = b - (b * s) + s;
				fMin = b + (b * s) - s;
			}
			else
			{
				fMax = b + (b * s);
				fMin = b - (b * s);
			}

			int iSextant = (int)Math.Floor(h / 60f);
			if (300f <= h)
			{
				h -= 360f;
			}
			h /= 60f;
			// This leaves h as the offset of the middle channel within its sextant; e.g. h=90 is
			// sextant 1, h becomes 1.5 - 2 = -0.5, and fMid = 0.16 + 0.5 * 0.48 = 0.4, giving RGB
			// 102, 163, 41.
			h -= 2f * (float)Math.Floor((iSextant + 1f) %
			  6f / 2f);
			if (0 == iSextant % 2)
			{
				fMid = h * (fMax - fMin) + fMin;
			}
			else
			{
				fMid = fMin - h * (fMax - fMin);
			}

			int iMax = Convert.ToInt32(fMax * 255);
			int iMid = Convert.ToInt32(fMid * 255);
			int iMin = Convert.ToInt32(fMin * 255);

			switch (iSextant)
			{
				case 1:
					return System.Drawing.Color.FromArgb(a, iMid, iMax, iMin);
				case 2:
					return System.Drawing.Color.FromArgb(a, iMin, iMax, iMid);
				case 3:
					return System.Drawing.Color.FromArgb(a, iMin, iMid, iMax);
				case 4:
					return System.Drawing.Color.FromArgb(a, iMid, iMin, iMax);
				case 5:
					return System.Drawing.Color.FromArgb(a, iMax, iMin, iMid);
				default:
					// Sextant 0 and hue 360, which floors to sextant 6, both land here with red as
					// the largest channel.
					return System.Drawing.Color.FromArgb(a, iMax, iMid, iMin);
			}
		}

		public bool IsReusable
		{
			get { return false; }
		}
	#endregion
	}
}
