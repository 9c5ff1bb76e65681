using Pridavex.SB.ServerInclude;

namespace Example
{
    /// <summary>
    /// A module page: the licence notice shows over it once its module has expired.
    /// </summary>
    public class ModulePage : KPage
    {
        protected override KPage.KModule Module
        {
            get { return KPage.KModule.KUSM; }
        }

        protected override string[] ControlIdsToNotTranslate
        {
            get { return new string[] { "refresh" }; }
        }

        protected override string ModuleShortName()
        {
            return "KUSM";
        }
    }
}
