/*
 * Finds and changes a named temp-data entry for the base editor page. FindResource gives null when
 * the name has no values, and DoEdit stores the posted value for one day, succeeding when at least
 * one row changed.
 */
using System.Collections.Generic;
using Pridavex.SB.ServerInclude;

namespace Example
{
    /// <summary>
    /// Edits one temporary value (tempData) by name: POST name=..&amp;value=..
    /// </summary>
    public class ResourceEditorPage : KAjaxResourceEditorPage<List<string>>
    {
        protected override KPage.KModule Module
        {
            get { return KPage.KModule.KUSM; }
        }

        public override List<string> FindResource()
        {
            List<string> values = DatabaseUtilities.GetTempData(Request["name"] ?? "");
            return values.Count == 0 ? null : values;
        }

        public override bool DoEdit()
        {
            return DatabaseUtilities.UpdateTempData(Request["name"], Request["value"] ?? "", System.TimeSpan.FromDays(1)) > 0;
        }
    }
}
