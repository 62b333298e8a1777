namespace Plugin.SEM.Interfaces.DataStructures
{
    using System.Collections.Generic;
    using System.Windows;
    using Rendario;
    using Rendario.Applications.SAL;
    using Rendario.Common.Metadata;

    /// <summary>
    /// The settings an image is asked for with: its pixel size, field of view in meters, dwell time
    /// in seconds, frames per energy level and scan options.
    /// </summary>
    public class AqSetting
    {
        public Pair<int> Resolution { get; set; }
        public double HFV { get; set; }
        public double VFV { get; set; }
        public double DwellTime { get; set; }
        public int LineIntegration { get; set; }
        public int ScanInterlacing { get; set; }
        public int BitDepth { get; set; }
        public bool UseNumberOfFrames { get; set; }
        public int[] NumberOfFrames { get; set; } = new int[0];
        public int ReferenceNumberOfFrames { get; set; }
        public bool DriftCorrected { get; set; }
        public Rect? ReducedArea { get; set; }

        public AqSetting MakeCopy()
        {
            var copy = (AqSetting)MemberwiseClone();
            copy.NumberOfFrames = (int[])NumberOfFrames.Clone();
            return copy;
        }

        /// <summary>
        /// Fills what was not given: the vertical field from the horizontal one at the pixel aspect
        /// ratio, 8 bits, and one frame.
        /// </summary>
        public void FillMissingParametersSmartly()
        {
            if (VFV <= 0 && Resolution.X > 0)
            {
                VFV = HFV * Resolution.Y / Resolution.X;
            }
            if (BitDepth <= 0)
            {
                BitDepth = 8;
            }
            if (ReferenceNumberOfFrames <= 0)
            {
                ReferenceNumberOfFrames = 1;
            }
        }
    }

    /// <summary>
    /// The beam settings of a tile set that are set on the microscope before it is acquired.
    /// </summary>
    public class OtherSettings
    {
        public BeamType BeamType { get; set; }
        public IList<QuadSettings> Quads { get; set; } = new List<QuadSettings>();
        public double? BeamCurrent { get; set; }
        public BeamMode? OpticalUsecase { get; set; }
    }

    public class QuadSettings
    {
        public Detector Detector { get; set; }
    }
}
