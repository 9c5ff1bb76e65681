using Pridavex.SB.VSAInterop.Browser;

namespace Example
{
    /// <summary>
    /// Serves CachedContent.aspx with an ETag: 304 while the file is unchanged.
    /// </summary>
    public class CachedPage : CachingPageWrapper
    {
        public override string[] WrappedFiles
        {
            get { return new string[] { "~/CachedContent.aspx" }; }
        }
    }
}
