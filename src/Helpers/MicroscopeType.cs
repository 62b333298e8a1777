/*
 * Names the instrument model families; Unknown comes first, so it is the value of any unset field
 * of this type.
 */
namespace Rendario.Applications.Perseus.Plugin.SEM.Manager.Helpers
{
    /// <summary>The model family of the instrument.</summary>
    public enum MicroscopeType
    {
        Unknown,
        Magellan,
        Verios,
        Helios,
        Scios,
        Artemis,
        Apreo,
        Volumescope,
        VELOX,
        CLASSIC_VELOX,
        VALIDATION_TESTING
    }
}
