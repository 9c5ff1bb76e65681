/*
 * Turns an XML directory listing into a tree of DirectoryListing entries plus volume byte totals.
 * The constructor loads the document, converts malformed XML or an error root element into
 * DirectoryListingParserException, reads the root's name and byte-count attributes, then walks
 * nested directory and file elements recursively. BytesTaken sums file sizes over that tree on
 * first access and caches the total for later reads.
 */
using System;
using System.Xml;
using System.Collections.Generic;

namespace Pridavex.SB.VSAInterop.HelperApp
{
	public class DirectoryListingParserException : Exception
	{
		public DirectoryListingParserException( string message ) : base( message ) { }
	}
	
	public class DirectoryListingParser
	{
		protected const string DirectoryTag = "directory";
		protected const string FileTag = "file";
		protected const string TotalNumberOfFreeBytesTag = "totalNumberOfFreeBytes";
		protected const string TotalNumberOfBytesTag = "totalNumberOfBytes";
		protected const string FreeBytesAvailableTag = "freeBytesAvailable";
		protected const string NameTag = "name";
		protected const string FileSizeTag = "fileSize";

		private XmlDocument m_listingDoc;
		private string m_rootPath;
		private long m_totalNumberOfFreeBytes;
		private long m_totalNumberOfBytes;
		private long m_freeBytesAvailable;
		private List<DirectoryListing> m_directoryListings;
		private long? m_bytesTaken = null;

	
		public DirectoryListingParser
			(
			string directoryListing
			)
		{
			m_listingDoc = new XmlDocument();
			// With no resolver, external DTDs and entities named by the document are not fetched
			// during Load.
			m_listingDoc.XmlResolver = null;

			//
			//	Load the document.
			//
			try
			{
				// Load treats the string as a file path or URI to read, not as XML text; only
				// XmlException is converted, so I/O errors propagate unchanged.
				m_listingDoc.Load( directoryListing );
			}
			catch( XmlException ex )
			{
				throw new DirectoryListingParserException( ex.Message );
			}
			
			XmlElement root = m_listingDoc.DocumentElement;
			
			if( root.Name == "error" )
			{
				string message = root.GetAttribute( "message" );
				if( String.IsNullOrEmpty( message ) )
				{
					message = "Unspecified error";
				}
				
				throw new DirectoryListingParserException( message );
			}

			m_rootPath = root.GetAttribute( NameTag );
			
			// A missing attribute reads as an empty string and a failed TryParse sets the field to
			// 0, so absent or invalid totals report 0.
			Int64.TryParse( root.GetAttribute( TotalNumberOfFreeBytesTag ), out m_totalNumberOfFreeBytes );
			Int64.TryParse( root.GetAttribute( TotalNumberOfBytesTag ), out m_totalNumberOfBytes );
			Int64.TryParse( root.GetAttribute( FreeBytesAvailableTag ), out m_freeBytesAvailable );

			m_directoryListings = ReadListOfDirectoryListing( root );
		}
		
		public string RootPath
		{
			get { return m_rootPath; }
		}
		
		public long TotalNumberOfFreeBytes
		{
			get { return m_totalNumberOfFreeBytes; }
		}
			
		public long TotalNumberOfBytes
		{
			get { return m_totalNumberOfBytes; }
		}
		
		public long FreeBytesAvailable
		{
			get { return m_freeBytesAvailable; }
		}

		public long BytesTaken
		{
			get
			{
				// Null marks the total as not yet computed; e.g. a root holding files of 10 and 20
				// bytes and a directory with a 5-byte file caches 35.
				if( m_bytesTaken == null )
				{
					m_bytesTaken = 0;
					
					foreach( DirectoryListing listing in DirectoryListings )
					{
						m_bytesTaken += BytesTakenByListing( listing );
					}
				}

				return (long)m_bytesTaken;
			}
		}
		
		protected long BytesTakenByListing( DirectoryListing listing )
		{
			if( listing.IsADirectory )
			{
				//
				//	Sum the total bytes taken by all subdirectories and files.
				//
				long byteCount = 0;
				
				if( listing.SubFilesAndFolders != null )
				{
					foreach( DirectoryListing subListing in listing.SubFilesAndFolders )
					{
						byteCount += BytesTakenByListing( subListing );
					}
				}
				
				return byteCount;
			}
			else
			{
				return (long)listing.FileSize;
			}
		}

		public List<DirectoryListing> DirectoryListings
		{
			get { return m_directoryListings; }
		}
		
		protected List<DirectoryListing> ReadListOfDirectoryListing( XmlElement root )
		{
			List<DirectoryListing> directoryListingList =new List<DirectoryListing>();
			
			// SelectNodes with a bare name matches direct children only, and directories are added
			// before files, so each list holds all directories first rather than following
			// document order.
			foreach( XmlElement directoryElement in root.SelectNodes( DirectoryTag ) )
			{
				DirectoryListing directoryListing = new DirectoryListing();
				directoryListing.IsADirectory = true;
				directoryListing.FileName = directoryElement.GetAttribute( NameTag );
				directoryListing.SubFilesAndFolders = ReadListOfDirectoryListing( directoryElement );
				directoryListingList.Add( directoryListing );
			}

			foreach( XmlElement fileElement in root.SelectNodes( FileTag ) )
			{
				DirectoryListing directoryListing = new DirectoryListing();
				directoryListing.IsADirectory = false;
				directoryListing.FileName = fileElement.GetAttribute( NameTag );
				Int64 fileSize;
				// A missing or unparsable fileSize leaves 0, so such a file adds nothing to
				// BytesTaken.
				Int64.TryParse( fileElement.GetAttribute( FileSizeTag ), out fileSize );
				directoryListing.FileSize = fileSize;
				directoryListingList.Add( directoryListing );
			}
			
			return directoryListingList;
		}
	} // End DirectoryListingParser class.
}
