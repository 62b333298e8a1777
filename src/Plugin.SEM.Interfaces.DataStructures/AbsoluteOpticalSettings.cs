namespace Plugin.SEM.Interfaces.DataStructures
{
    using Rendario;

    /// <summary>
    /// Optical settings as absolute values for the microscope; a value that is not set is left as
    /// the microscope has it.
    /// </summary>
    public class AbsoluteOpticalSettings
    {
        public double? Contrast { get; set; }
        public double? Brightness { get; set; }
        public double? WD { get; set; }
        public Pair<double> Stigmator { get; set; }
        public Pair<double> SourceTilt { get; set; }
        public Pair<double> LensAlign { get; set; }
        public Pair<double> StigmatorCenteringX { get; set; }
        public Pair<double> StigmatorCenteringY { get; set; }
        public BeamShiftXYCorrection ImageShift { get; set; }
    }

    /// <summary>A shift of the image in meters, along the image's X and Y.</summary>
    public class BeamShiftXYCorrection
    {
        public BeamShiftXYCorrection()
        {
        }

        public BeamShiftXYCorrection(double x, double y)
        {
            DeltaX = x;
            DeltaY = y;
        }

        public BeamShiftXYCorrection(BeamShiftXYCorrection other) : this(other?.DeltaX ?? 0, other?.DeltaY ?? 0)
        {
        }

        public double DeltaX { get; set; }
        public double DeltaY { get; set; }
    }
}
