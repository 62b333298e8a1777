namespace Plugin.SEM.Interfaces.DataStructures
{
    /// <summary>A place to acquire at: the stage position in meters and the scan rotation in degrees.</summary>
    public class AcquisitionPosition
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double ScanRotation_Deg { get; set; }
    }
}
