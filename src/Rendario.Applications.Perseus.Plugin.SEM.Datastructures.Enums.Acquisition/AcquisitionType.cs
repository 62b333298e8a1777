namespace Rendario.Applications.Perseus.Plugin.SEM.Datastructures.Enums.Acquisition
{
    /// <summary>How a tile is scanned: in a standard resolution of the beam, or in its own.</summary>
    public enum AcquisitionType
    {
        Standard,
        Custom
    }
}
