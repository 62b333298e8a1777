// Stand-in for the host's licence service (Maps.Licensing): it grants no feature.
using Maps.Licensing.Interfaces;

namespace Maps.Licensing.Interfaces
{
    public interface ILicenseService
    {
        bool IsFeatureLicensed(string feature);
    }
}

namespace Maps.Host
{
    /// <summary>No licence is held here, so every feature is refused.</summary>
    public class LicenseService : ILicenseService
    {
        public bool IsFeatureLicensed(string feature) => false;
    }
}
