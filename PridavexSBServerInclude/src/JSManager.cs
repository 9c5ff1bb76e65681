/*
 * Keeps the old JSManager name here by inheriting the browser JSManager unchanged.
 */
namespace Pridavex.SB.ServerInclude {
    /// <summary>
    /// Code using this name still compiles, but with a warning.
    /// </summary>
    [System.Obsolete("Use Pridavex.SB.VSAInterop.Browser.JSManager")]
    public class JSManager : Pridavex.SB.VSAInterop.Browser.JSManager {
    }
}
