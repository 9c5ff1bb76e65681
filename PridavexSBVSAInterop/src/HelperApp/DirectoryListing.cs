/*
 * Holds one file or folder entry from a directory listing.
 */
using System.Collections.Generic;

namespace Pridavex.SB.VSAInterop.HelperApp {
    public struct DirectoryListing {
        public string FileName;
        public bool IsADirectory;
        public long? FileSize;

        /// <summary>
        /// Child entries of the same struct type, letting a listing form a tree.
        /// </summary>
        public List<DirectoryListing> SubFilesAndFolders;
    }
}
