namespace Plugin.SEM.Model.Project.Material
{
    using System.Runtime.Serialization;
    using Rendario.Types;

    /// <summary>The material of a sample, which sets how deep each beam energy reaches.</summary>
    public interface IMaterial
    {
        /// <summary>The landing energy for the given kilo-electronvolts.</summary>
        Volt GetLandingEnergy(double kiloElectronVolts);
    }

    /// <summary>A sample material for which the landing energy is the energy asked for.</summary>
    [DataContract]
    public class Material : IMaterial
    {
        public Volt GetLandingEnergy(double kiloElectronVolts) => new Volt(kiloElectronVolts * 1000, VoltUnit.Volts);
    }
}
