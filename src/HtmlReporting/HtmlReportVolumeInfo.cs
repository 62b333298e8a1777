/*
 * Collects the volume-level figures of an HTML report, such as tiling, sizes, slicing, energies
 * and dose, as HtmlText properties with no logic of their own. Each one stays null until a caller
 * assigns it, and the class is internal to this assembly.
 */
using Plugin.SEM.HtmlReportCreator.Datastructure;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager.HtmlReporting
{
    /// <summary>
    /// Nothing here ties the values together. For example, NumberOfSlices is not derived from
    /// TotalDepth and SliceThickness, so the code that fills them keeps them consistent.
    /// </summary>
    internal class HtmlReportVolumeInfo
    {
        public HtmlText TileCountXY
        {
            get;
            set;
        }

        public HtmlText TilesOverlap
        {
            get;
            set;
        }

        public HtmlText TotalFW
        {
            get;
            set;
        }

        public HtmlText TotalDepth
        {
            get;
            set;
        }

        public HtmlText PixelSize
        {
            get;
            set;
        }

        public HtmlText SliceThickness
        {
            get;
            set;
        }

        public HtmlText NumberOfSlices
        {
            get;
            set;
        }

        public HtmlText MultipleEnergiesUsed
        {
            get;
            set;
        }

        public HtmlText OpticalDepths
        {
            get;
            set;
        }

        public HtmlText Energies
        {
            get;
            set;
        }

        public HtmlText ElectronDose
        {
            get;
            set;
        }
    }

}
