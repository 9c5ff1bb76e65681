using Pridavex.SB.VSAInterop.ChartDirector;

namespace Example
{
    /// <summary>
    /// The pie chart handler: a pie of the request's slices (label, count, color, ...) as a PNG, or
    /// with output=map as its image map. The images go to /images/chartImages/example/.
    /// </summary>
    public class PieHandler : PieChartRequest
    {
        protected override string ImagePrefix
        {
            get { return "example"; }
        }
    }
}
