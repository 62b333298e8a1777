namespace Plugin.SEM.Interfaces.DataStructures
{
    /// <summary>A place to acquire at: the stage position in meters and the scan rotation in degrees.</summary>
    public class AcquisitionPosition : StageXYPosition
    {
        public double ScanRotation_Deg { get; set; }
    }
}
