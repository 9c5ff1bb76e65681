using System;
using System.Collections.Generic;
using System.Xml;
using Pridavex.SB.VSAInterop.HelperApp;

namespace Pridavex.SB.ServerInclude {
    /// <summary>
    /// Exception thrown by <see cref = "DirectoryListingParser" />.
    /// </summary>
    public class DirectoryListingParserException : Exception {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">The error message.</param>
        public DirectoryListingParserException( string message )
            : base( message ) {
        }
    }

    /// <summary>
    /// Class that can parse the directory listing XML document that fileAccess returns when using the DIR command.
    /// </summary>
    [Obsolete( "Use Pridavex.SB.VSAInterop.HelperApp.DirectoryListingParser" )]
    public class DirectoryListingParser {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="directoryListing">The XML directory listing as returned by fileAccess amd written to disk by the KES.</param>
        public DirectoryListingParser( string directoryListing ) {
            m_listingDoc = new XmlDocument();
            // Clearing the resolver stops the loader from fetching external DTDs or entities
            // referenced by the listing.
            m_listingDoc.XmlResolver = null;
            // Load treats the argument as a file path or URI, not as XML text; a malformed
            // document throws XmlException from here.
            m_listingDoc.Load( directoryListing );

            XmlElement root = m_listingDoc.DocumentElement;
            // An error document throws instead of yielding an empty listing, so callers never see
            // a parser built from an error reply.
            if ( root.Name == "error" ) {
                string message = root.GetAttribute( "message" );
                if ( string.IsNullOrEmpty( message ) ) {
                    message = "Unspecified error";
                }

                throw new DirectoryListingParserException( message );
            }

            // If there was no error, the root is a directory.
            m_rootPath = root.GetAttribute( NameTag );

            // Free space
            long.TryParse( root.GetAttribute( TotalNumberOfFreeBytesTag ), out m_totalNumberOfFreeBytes );
            // A missing or non-numeric attribute leaves the value at 0, which callers cannot tell
            // apart from a real zero.
            long.TryParse( root.GetAttribute( TotalNumberOfBytesTag ), out m_totalNumberOfBytes );
            long.TryParse( root.GetAttribute( FreeBytesAvailableTag ), out m_freeBytesAvailable );

            // Listing
            m_directoryListings = ReadListOfDirectoryListing( root );
        }

        #region Directory name
        /// <summary>
        /// The root path of the directory listing.
        /// </summary>
        public string RootPath {
            get {
                return m_rootPath;
            }
        }
        #endregion

        #region Disk space
        /// <summary>
        /// Bytes in chars
        /// </summary>
        public long TotalNumberOfFreeBytes {
            get {
                return m_totalNumberOfFreeBytes;
            }
        }

        /// <summary>
        /// Bytes in chars
        /// </summary>
        public long TotalNumberOfBytes {
            get {
                return m_totalNumberOfBytes;
            }
        }

        /// <summary>
        /// Bytes in chars
        /// </summary>
        public long FreeBytesAvailable {
            get {
                return m_freeBytesAvailable;
            }
        }

        /// <summary>
        /// Sum of all files listed. Bytes in chars.
        /// If there is a sub-directory the sum of all listed files in the sub-directory will also be included in the final value.
        /// </summary>
        public long BytesTaken {
            get {
                // Computed once and cached; DirectoryListings is exposed as a mutable list, so
                // later changes to it are not reflected.
                if ( !m_bytesTaken.HasValue ) {
                    m_bytesTaken = 0;
                    foreach ( DirectoryListing listing in DirectoryListings ) {
                        // e.g. root files of 100 and 200 bytes plus a subfolder holding a 50-byte
                        // file give 350.
                        m_bytesTaken += BytesTakenByListing( listing );
                    }
                }

                return m_bytesTaken.Value;
            }
        }

        /// <summary>
        /// Calculates the bytes taken by a listing. 
        /// </summary>
        /// <param name="listing">Listing to calculate the bytes taken for.</param>
        /// <returns>The number of bytes taken by the listing.</returns>
        protected long BytesTakenByListing( DirectoryListing listing ) {
            // Directory entries carry no size of their own; only files contribute bytes.
            if ( listing.IsADirectory ) {
                long sum = 0;
                if ( listing.SubFilesAndFolders != null ) {
                    foreach ( DirectoryListing subListing in listing.SubFilesAndFolders ) {
                        sum += BytesTakenByListing( subListing );
                    }
                }

                return sum;
            } else {

                // Every file read by the parser gets a FileSize, so Value is set for parsed
                // entries; a hand-built file listing without one throws here.
                return listing.FileSize.Value;
            }
        }
        #endregion

        #region DirectoryListings
        /// <summary>
        /// List of all files and folders in the root path.
        /// </summary>
        public List<DirectoryListing> DirectoryListings {
            get {
                return m_directoryListings;
            }
        }

        /// <summary>
        /// Reads a list of directory listings from an XML tree. Calls itself if the listing is a directory to be included.
        /// </summary>
        /// <param name="root">The root to read from.</param>
        /// <returns>The listings found under the root.</returns>
        protected List<DirectoryListing> ReadListOfDirectoryListing( XmlElement root ) {
            List<DirectoryListing> listOfDirectoryListing = new List<DirectoryListing>();

            // Directories
            foreach ( XmlElement xmlDirectory in root.SelectNodes( DirectoryTag ) ) {
                DirectoryListing directoryListing = new DirectoryListing();
                directoryListing.IsADirectory = true;
                directoryListing.FileName = xmlDirectory.GetAttribute( NameTag );
                directoryListing.SubFilesAndFolders = ReadListOfDirectoryListing( xmlDirectory );

                // Directories are added before files, so the list order is all directories and
                // then all files, not document order.
                listOfDirectoryListing.Add( directoryListing );
            }

            // Files
            foreach ( XmlElement xmlFile in root.SelectNodes( FileTag ) ) {
                DirectoryListing directoryListing = new DirectoryListing();
                directoryListing.IsADirectory = false;
                directoryListing.FileName = xmlFile.GetAttribute( NameTag );

                long fileSize;
                // An unparsable or missing size gives 0.
                long.TryParse( xmlFile.GetAttribute( FileSizeTag ), out fileSize );
                directoryListing.FileSize = fileSize;

                listOfDirectoryListing.Add( directoryListing );
            }

            return listOfDirectoryListing;
        }
        #endregion

        #region Properties

        #region Directory tags
        /// <summary>
        /// Tag name for directories
        /// </summary>
        protected const string DirectoryTag = "directory";

        /// <summary>
        /// Tag name for files
        /// </summary>
        protected const string FileTag = "file";
        #endregion

        #region Root tags
        /// <summary>
        /// Attribute name for total number of free bytes
        /// </summary>
        protected const string TotalNumberOfFreeBytesTag = "totalNumberOfFreeBytes";

        /// <summary>
        /// Attribute name for total number of bytes
        /// </summary>
        protected const string TotalNumberOfBytesTag = "totalNumberOfBytes";

        /// <summary>
        /// Attribute name for free bytes available
        /// </summary>
        protected const string FreeBytesAvailableTag = "freeBytesAvailable";

        /// <summary>
        /// Attribute name for the name of the folder/file
        /// </summary>
        protected const string NameTag = "name";
        #endregion

        #region File tags
        /// <summary>
        /// Attribute name for the size of the file
        /// </summary>
        protected const string FileSizeTag = "fileSize";
        #endregion

        #endregion

        private XmlDocument m_listingDoc;
        private string m_rootPath;
        private long m_totalNumberOfFreeBytes;
        private long m_totalNumberOfBytes;
        private long m_freeBytesAvailable;
        private List<DirectoryListing> m_directoryListings;
        private long? m_bytesTaken = null;
    }
}
