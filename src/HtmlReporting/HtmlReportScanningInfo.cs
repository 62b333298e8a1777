/*
 * Holds the scanning figures of an HTML report as HtmlText properties that callers fill and read
 * freely. Every property is auto-implemented, with a public get and set and no validation.
 */
using Plugin.SEM.HtmlReportCreator.Datastructure;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager.HtmlReporting
{
    internal class HtmlReportScanningInfo
    {
        public HtmlText LineIntegration
        {
            get;
            set;
        }

        public HtmlText FrameIntegration
        {
            get;
            set;
        }

        public HtmlText TileResolution
        {
            get;
            set;
        }

        public HtmlText FrameTime
        {
            get;
            set;
        }

        public HtmlText SliceTime
        {
            get;
            set;
        }

        public HtmlText ColorDepth
        {
            get;
            set;
        }
    }

}
