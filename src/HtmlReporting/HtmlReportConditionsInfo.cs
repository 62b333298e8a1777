/*
 * Holds one HtmlText value each for beam current, dwell time, vacuum, detector and working
 * distance, each set independently and null until assigned.
 */
namespace Rendario.Applications.Perseus.Plugin.SEM.Manager.HtmlReporting
{
    using global::Plugin.SEM.HtmlReportCreator.Datastructure;

    internal class HtmlReportConditionsInfo
    {
        public HtmlText BeamCurrent{ get; set; }
       
        public HtmlText DwellTime { get; set; }
        
        public HtmlText Vacuum { get; set; }
       
        public HtmlText Detector { get; set; }
        
        public HtmlText WorkingDistance { get; set; }
    }
}
