using System;

namespace Pridavex.SB.ServerInclude {
    /// <summary>
    /// Older twin of Pridavex.SB.VSAInterop.Security.FunctionAccess, which holds the enums and UserCanAccess.
    /// </summary>
    [Obsolete( "Use Pridavex.SB.VSAInterop.FunctionAccess now" )]
    public class FunctionAccess : Pridavex.SB.VSAInterop.Security.FunctionAccess {
    }
}
