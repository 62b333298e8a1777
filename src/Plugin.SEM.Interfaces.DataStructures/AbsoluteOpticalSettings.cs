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
}
