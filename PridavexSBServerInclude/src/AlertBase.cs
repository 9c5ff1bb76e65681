using System;

namespace Pridavex.SB.ServerInclude {
    /// <summary>
    /// This class is the base for all alert types. It implements property and function overrides that make logging alerts easier.
    /// </summary>
    [Obsolete("Use Pridavex.SB.VSAInterop.Alert.AlertBase Now")]
    public abstract class AlertBase : Pridavex.SB.VSAInterop.Alert.AlertBase {
	}
}
