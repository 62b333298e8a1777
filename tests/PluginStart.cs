using System;
using System.Reflection;
using Maps.Host;
using Moq;
using Plugin.SEM.Interfaces;
using Rendario.Applications.Perseus.Plugin.SEM.Manager;
using Unity;

/// <summary>
/// The host with the plug-in started. Under Mono the start stops at the first handler that needs
/// the microscope manager (PresentationCore), after every registration. Disposing closes the
/// settings service, which follows the process-wide settings, as when the host closes.
/// </summary>
sealed class PluginStart : IDisposable
{
    public PluginStart(string folder)
    {
        Host = new HostApplication(folder);
        try
        {
            new SemManagerPlugin().Initialize(Host.Container);
        }
        catch (TargetInvocationException e) when (e.InnerException is TypeLoadException)
        {
        }
    }

    public HostApplication Host { get; }

    /// <summary>Mocks of the microscope manager and the acquisition manager, for the parts that need them.</summary>
    public void UseMockMicroscope(ISemMicroscopeManager microscope = null)
    {
        Host.Container.RegisterInstance(microscope ?? new Mock<ISemMicroscopeManager> { DefaultValue = DefaultValue.Mock }.Object);
        Host.Container.RegisterInstance(new Mock<IAcquisitionManager>().Object);
    }

    /// <summary>
    /// A mock of the microscope manager over the simulated instrument, for the jobs that take
    /// tiles. Its own slicer stands in the microtome's place, so a new project is a Mea project.
    /// </summary>
    public void UseSimulatedMicroscope()
    {
        var microscope = new Mock<ISemMicroscopeManager> { DefaultValue = DefaultValue.Mock };
        microscope.Setup(m => m.SalMicroscope).Returns(new SimulatedInstrument().Microscope);
        microscope.Setup(m => m.Slicer.IsAvailable).Returns(true);
        UseMockMicroscope(microscope.Object);
    }

    public void Dispose() => ((SemSettingsService)Host.GetService<ISemSettingsService>()).Close();
}
