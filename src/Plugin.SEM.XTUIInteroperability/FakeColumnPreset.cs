namespace Plugin.SEM.XTUIInteroperability
{
    using WCFBidirectionalConnection.Interfaces.Datastructures;

    /// <summary>
    /// A column preset of the instrument's user interface, reduced to the optics of one use case
    /// and beam.
    /// </summary>
    public class FakeColumnPreset
    {
        /// <summary>In volts.</summary>
        public double HighVoltage { get; set; }
        public double Spotsize { get; set; }
        /// <summary>The working distance as an offset from a reference value, in meters.</summary>
        public double WorkingDistanceCorr { get; set; }
        public double Contrast { get; set; }
        public double Brightness { get; set; }
        public DoubleXY SourceTilt { get; set; }
        public DoubleXY LensAlign { get; set; }
        public DoubleXY StigmatorCenteringX { get; set; }
        public DoubleXY StigmatorCenteringY { get; set; }
        public DoubleXY Stigmator { get; set; }
    }
}
