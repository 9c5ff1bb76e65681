/*
 * Base page whose OnLoad runs the CheckCache hook before the standard Page load handling.
 */
using System;
using System.Web;
using System.Web.UI;

namespace Pridavex.SB.ServerInclude {
    public abstract class KJSPage : Page {
        protected void CheckCache() {
        }

        protected override void OnLoad(EventArgs e) {
            CheckCache();
            base.OnLoad(e);
        }
    }
}
