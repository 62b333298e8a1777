namespace Plugin.SEM.Autofunctions
{
    using System.IO;
    using AutoFunctionLibrarySem.Interfaces;
    using AutoFunctionLibrarySem.Interfaces.Settings;
    using Plugin.SEM.Interfaces;
    using Plugin.SEM.Interfaces.Autofunctions;

    public static class AutofunctionsFactory
    {
        /// <summary>The folder where the autofunction library keeps its settings, beside the plug-in.</summary>
        public static string LocalSettingsPath => Path.Combine(Path.GetDirectoryName(typeof(AutofunctionsFactory).Assembly.Location), "Autofunctions");
    }

    /// <summary>A library function as an autofunction of the plug-in.</summary>
    public class AutofunctionAdapter : IAutofunction
    {
        private readonly IAutoFunction function;

        public AutofunctionAdapter(IAutoFunction function)
        {
            this.function = function;
        }

        public ISettings Settings => function.Settings;
    }

    public class PositionAlignmentSettings : IPositionAlignmentSettings
    {
        public AutoFunctionLibrarySem.Interfaces.Types.AutoFunctionType Type => AutoFunctionLibrarySem.Interfaces.Types.AutoFunctionType.PositionAlignment;
        public double MaxInterRegistrationDifference { get; set; }
        public double RegistrationMethodDifferenceThreshold { get; set; }
        public double MinConfidenceThreshold { get; set; }
        public double ElasticTransformationMaxThreshold { get; set; }
        public int ImagesToTryRegisterBackwards { get; set; }
        /// <summary>Names the registration pass (rough or fine) in its results.</summary>
        public string Prefix { get; set; }
        /// <summary>The fields of view the registration is tried at, in meters; 0 is the tile's own.</summary>
        public double[] HFWsToUse { get; set; }
        /// <summary>In seconds.</summary>
        public double DwellTime { get; set; } = 1e-6;
        public bool PreferRegistrationRobustnessOverSpeed { get; set; }
        public Rendario.Applications.SAL.ScanResolution Resolution { get; set; } = new Rendario.Applications.SAL.ScanResolution(512, 512);

        public void CopyFrom(ISettings settings)
        {
            var other = (PositionAlignmentSettings)settings;
            MaxInterRegistrationDifference = other.MaxInterRegistrationDifference;
            RegistrationMethodDifferenceThreshold = other.RegistrationMethodDifferenceThreshold;
            MinConfidenceThreshold = other.MinConfidenceThreshold;
            ElasticTransformationMaxThreshold = other.ElasticTransformationMaxThreshold;
            ImagesToTryRegisterBackwards = other.ImagesToTryRegisterBackwards;
            Prefix = other.Prefix;
            HFWsToUse = other.HFWsToUse;
            PreferRegistrationRobustnessOverSpeed = other.PreferRegistrationRobustnessOverSpeed;
            Resolution = other.Resolution;
            DwellTime = other.DwellTime;
        }
    }

    /// <summary>Keeps the tiles of a stack aligned by registering each new image to the ones before.</summary>
    public class PositionAlignment : IAutofunction
    {
        public PositionAlignment(ISemMicroscopeManager microscope, IAcquisitionManager acquisitionManager)
        {
        }

        public ISettings Settings { get; } = new PositionAlignmentSettings();
    }
}

namespace Plugin.SEM.Autofunctions.ACB
{
    using AutoFunctionLibrarySem.Interfaces;
    using Rendario.Applications.SAL;

    /// <summary>The library's contrast and brightness function on the microscope.</summary>
    public class AutoContrastBrightness : AutofunctionAdapter
    {
        public AutoContrastBrightness(IMicroscope microscope, IAutoFunction function)
            : base(function)
        {
        }
    }
}

namespace Plugin.SEM.Autofunctions.Focus
{
    using AutoFunctionLibrarySem.Interfaces;
    using Rendario.Applications.SAL;

    /// <summary>The library's focus function on the microscope.</summary>
    public class AutoFocus : AutofunctionAdapter
    {
        public AutoFocus(IMicroscope microscope, IAutoFunction function)
            : base(function)
        {
        }
    }
}

namespace Plugin.SEM.Autofunctions.Stigmator
{
    using AutoFunctionLibrarySem.Interfaces;
    using Rendario.Applications.SAL;

    /// <summary>The library's stigmation function on the microscope.</summary>
    public class Stigmator : AutofunctionAdapter
    {
        public Stigmator(IMicroscope microscope, IAutoFunction function)
            : base(function)
        {
        }
    }
}
