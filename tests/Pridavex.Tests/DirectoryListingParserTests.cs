/*
 * Writes listing XML to temp files and gives the path to the parser constructor, which reads the
 * file at once. The tests check the disk totals taken from the root's attributes and the sum of
 * the file sizes. They check the tree, in which directories come before files. They also check
 * that both an error root and malformed XML end in a DirectoryListingParserException. The older
 * ServerInclude parser must read the same listing to the same numbers.
 */
using System;
using System.IO;
using System.Xml;
using Pridavex.SB.VSAInterop.HelperApp;
using Xunit;
using OldParser = Pridavex.SB.ServerInclude.DirectoryListingParser;
using OldParserException = Pridavex.SB.ServerInclude.DirectoryListingParserException;

namespace Pridavex.Tests
{
    public class DirectoryListingParserTests
    {
        /// <summary>
        /// The root has two files and a subdirectory in between. The subdirectory holds one valid
        /// file and one file whose size "x" is not a number.
        /// </summary>
        private const string Listing =
            "<directory name=\"\\\\nas\\img\\123\" freeBytesAvailable=\"500\" totalNumberOfBytes=\"1000\" totalNumberOfFreeBytes=\"600\">" +
            "<file name=\"volBackup.tib\" fileSize=\"10\"/>" +
            "<directory name=\"sub\"><file name=\"a.tib\" fileSize=\"3\"/><file name=\"bad\" fileSize=\"x\"/></directory>" +
            "<file name=\"volBackup2.tib\" fileSize=\"5\"/>" +
            "</directory>";

        private static string Write(string xml)
        {
            // GetTempFileName creates an empty file, and the XML is then written into it.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, xml);
            return path;
        }

        [Fact]
        public void ParsesTotalsAndTreeWithDirectoriesFirst()
        {
            DirectoryListingParser parser = new DirectoryListingParser(Write(Listing));

            Assert.Equal("\\\\nas\\img\\123", parser.RootPath);
            Assert.Equal(500, parser.FreeBytesAvailable);
            Assert.Equal(1000, parser.TotalNumberOfBytes);
            Assert.Equal(600, parser.TotalNumberOfFreeBytes);
            // 10 + 3 + 5 = 18. The file with size "x" counts as 0, as the assertion on its
            // FileSize shows.
            Assert.Equal(18, parser.BytesTaken);
            // The directory "sub" comes first even though it sits between the two files. The files
            // keep their order in the document.
            Assert.Equal(new[] { "sub", "volBackup.tib", "volBackup2.tib" },
                parser.DirectoryListings.ConvertAll(l => l.FileName).ToArray());
            DirectoryListing sub = parser.DirectoryListings[0];
            Assert.True(sub.IsADirectory);
            Assert.Equal(0, sub.SubFilesAndFolders[1].FileSize);
        }

        [Fact]
        public void ErrorRootAndMalformedXmlThrowParserException()
        {
            // An error root gives its message attribute as the exception message. Without that
            // attribute the message is "Unspecified error".
            Exception error = Assert.Throws<DirectoryListingParserException>(
                () => new DirectoryListingParser(Write("<error message=\"Access denied\"/>")));
            Assert.Equal("Access denied", error.Message);
            error = Assert.Throws<DirectoryListingParserException>(() => new DirectoryListingParser(Write("<error/>")));
            Assert.Equal("Unspecified error", error.Message);
            // An unclosed element must come out as the parser's own exception, not as a raw XML
            // exception.
            Assert.Throws<DirectoryListingParserException>(() => new DirectoryListingParser(Write("<directory>")));
        }

        [Fact]
        public void ObsoleteParserReadsTheSameListing()
        {
            OldParser parser = new OldParser(Write(Listing));

            Assert.Equal(500, parser.FreeBytesAvailable);
            Assert.Equal(18, parser.BytesTaken);
            Assert.Equal(3, parser.DirectoryListings.Count);
            Assert.Throws<OldParserException>(() => new OldParser(Write("<error message=\"x\"/>")));
        }
    }
}
