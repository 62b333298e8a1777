namespace Plugin.SEM.Model.Project.Material
{
    using System.Runtime.Serialization;
    using Rendario.Types;

    /// <summary>The material of a sample, which sets how deep each beam energy reaches.</summary>
    public interface IMaterial
    {
        /// <summary>The landing energy for the given kilo-electronvolts.</summary>
        Volt GetLandingEnergy(double kiloElectronVolts);

        /// <summary>How deep, in nanometers, the beam of the given high voltage reaches into the material.</summary>
        double GetDepth(double highVoltage);
    }

    /// <summary>The materials that samples are taken to be made of.</summary>
    public class MaterialManager
    {
        public static MaterialManager Get { get; } = new MaterialManager();

        /// <summary>The embedding resin, whatever the chamber's vacuum.</summary>
        public IMaterial TryGetMaterialBasedOnVacuumState(global::Plugin.SEM.Datastructures.Enums.VacuumMode vacuumMode) => new Material();
    }

    /// <summary>A sample material for which the landing energy is the energy asked for.</summary>
    [DataContract]
    public class Material : IMaterial
    {
        public Volt GetLandingEnergy(double kiloElectronVolts) => new Volt(kiloElectronVolts * 1000, VoltUnit.Volts);

        /// <summary>The Kanaya-Okayama electron range in an embedding resin (as carbon, at 1.2 g/cm³).</summary>
        public double GetDepth(double highVoltage) => 27.6 * 12.01 * System.Math.Pow(highVoltage / 1000, 1.67) / (System.Math.Pow(6, 0.889) * 1.2);
    }
}
