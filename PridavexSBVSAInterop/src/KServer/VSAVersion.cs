/*
 * Reads the VSA version from siteParams and caches it in static fields, both as a Version split
 * out of the packed integer and as the raw integer. GetVSAHelpVersionAsInt builds on the cached
 * integer: below 5.9 the help version is the same number, and from 5.9 on it is read from an XML
 * file under the web root of the current request. Neither cache is reset here, so a changed
 * database value shows only in a new application domain.
 */
using System;
using System.Data.SqlClient;
using System.Xml;
using System.Web;
using System.IO;

using Pridavex.SB.VSAInterop.DB;

namespace Pridavex.SB.VSAInterop.KServer
{
	/// <summary>
	/// Summary description for VSAVersion.
	/// </summary>
	public class VSAVersion
	{
		/// <summary>
		/// Thrown by GetVSAHelpVersionAsInt when the constants file is missing, cannot be loaded as
		/// XML or lacks the version attribute.
		/// </summary>
		protected class InvalidWebFoundationConstantsFileException : Exception
		{
			public InvalidWebFoundationConstantsFileException() {}
			public InvalidWebFoundationConstantsFileException(string message) : base( message ) {}
		}

		private VSAVersion() {}

		/// <summary>
		/// Stays null until a siteParams row has been read. With no rows nothing is cached, and
		/// every call queries again and returns null.
		/// </summary>
		private static Version s_vsaVersion;
		public static Version GetVSAVersion()
		{
			if(s_vsaVersion == null)
			{
				Version version = new Version(0,0,0,0);

				// The packed integer holds two decimal digits per part below the major; for
				// example 5090123 gives major 5, minor 9, build 1 and revision 23.
				const string commandText =
					@"SELECT VSAVersion, 
									VSAVersion/1000000 AS major, 
									VSAVersion/10000 % 100 AS minor, 
									VSAVersion/100 % 100 AS build, 
									VSAVersion % 100 AS revision 
									FROM siteParams";
				
				// Only the first row is used, with columns 1 to 4 holding the parts computed in
				// SQL; column 0, the raw value, is not read here.
				var versionTable = GenericClient.ExecuteDataTable(new SqlCommand(commandText));
			
				if (versionTable.Rows.Count > 0)
				{
					var row = versionTable.Rows[0];
					int major    = Convert.ToInt32( row[1] );
					int minor    = Convert.ToInt32( row[2] );
					int build    = Convert.ToInt32( row[3] ); 
					int revision = Convert.ToInt32( row[4] );
					version = new Version(major, minor, build, revision);
					s_vsaVersion = version;
				}
			}

			return s_vsaVersion;
		}

		/// <summary>
		/// Zero doubles as the not-yet-loaded marker, so a stored VSAVersion of 0 is queried again
		/// on every call.
		/// </summary>
		private static int s_vsaVersionAsInt;
		public static int GetVSAVersionAsInt()
		{
			if(s_vsaVersionAsInt == 0)
			{
				const string commandText =
@"SELECT VSAVersion FROM siteParams";
				s_vsaVersionAsInt = Convert.ToInt32(GenericClient.ExecuteScalar(new SqlCommand(commandText)));
			}

			return s_vsaVersionAsInt;
		}

		public static int GetVSAHelpVersionAsInt()
		{
			// Example: 5080012 is below 5090000 and is returned unchanged as the help version.
			int version = GetVSAVersionAsInt();

			// Only 5.9 and higher VSA versions support number-based help versions
			// (VSAVersion < 5090000 == VSAHelpVersion)

			if (version < 5090000)
			{
				return version;
			}

			string webFoundationConstantsFilePath = null;

			// Outside a web request there is no server to map the path, so the database version is
			// returned instead.
			if (HttpContext.Current == null)
			{
				return version;
			}
			else
			{
				webFoundationConstantsFilePath = 
					HttpContext.Current.Server.MapPath( @"/vsaPres/xml/ControlTypes/WebFoundationConstants.xml" );
			}

			if (!File.Exists(webFoundationConstantsFilePath))
			{
				throw new InvalidWebFoundationConstantsFileException("WebFoundationConstants file does not exist"); 
			}
			
			XmlDocument webFoundationConstantsDocument = new XmlDocument();
			try
			{
				webFoundationConstantsDocument.Load( webFoundationConstantsFilePath );
			}
			catch ( System.Xml.XmlException )
			{
				throw new InvalidWebFoundationConstantsFileException("Could not load the WebFoundationConstants file");
			}
			
			// The version is the version attribute of the root WebFoundationConstantsProfile
			// element, and a non-numeric value makes Convert.ToInt32 throw a FormatException.
			// Nothing is cached, so the file is read again on each call.
			XmlNode versionNode = webFoundationConstantsDocument.SelectSingleNode("/WebFoundationConstantsProfile/@version");
			
			if (versionNode == null)
			{
				throw new InvalidWebFoundationConstantsFileException("Could not find the appropriate version in the WebFoundationConstants file");
			}

			return Convert.ToInt32( versionNode.Value );
		}
	}
}
