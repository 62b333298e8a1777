namespace Plugin.SEM.XTUIInteroperability
{
    using WCFBidirectionalConnection.Interfaces.Datastructures;

    /// <summary>
    /// A column preset of the instrument's user interface, reduced to the optics of one use case
    /// and beam.
    /// </summary>
    public class FakeColumnPreset
    {
        /// <summary>The preset's use case, beam and id in the instrument's user interface.</summary>
        public string UseCaseName { get; set; }
        public string BeamType { get; set; }
        public string Id { get; set; }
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

        public string SerializeToXml()
        {
            using (var writer = new System.IO.StringWriter())
            {
                new System.Xml.Serialization.XmlSerializer(typeof(FakeColumnPreset)).Serialize(writer, this);
                return writer.ToString();
            }
        }
    }
}
