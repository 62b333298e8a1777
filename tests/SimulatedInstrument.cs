/*
 * Builds a simulated microscope from one XML element and wraps Moq doubles of the microscope
 * manager and the settings service around it. The constructor parses the attributes into a
 * SALConfiguration and creates the SimulatedMicroscope. It then points the manager's microscope
 * and connection at that microscope, reports it as connected and gives it the microscope's beams.
 * The settings service returns the single Settings proxy.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using Moq;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Model.Project;
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.Infrastructure;

/// <summary>
/// The simulated instrument described by one Microscope element, with the microscope manager
/// around it as a test double, and the SEM settings.
/// </summary>
class SimulatedInstrument
{
    /// <summary>
    /// The attribute text goes into the element unchanged, so it must be well-formed XML
    /// attributes; the default asks for both beams.
    /// </summary>
    public SimulatedInstrument(string attributes = "Beams=\"Electron,Ion\"")
    {
        var document = new XmlDocument();
        document.LoadXml($"<Microscope {attributes} />");
        var config = new SALConfiguration();
        config.Deserialize(document.DocumentElement);
        Microscope = new SimulatedMicroscope(config);

        Manager.Setup(m => m.SalMicroscope).Returns(Microscope);
        Manager.Setup(m => m.SalConnection).Returns(Microscope);
        Manager.Setup(m => m.IsConnected).Returns(true);
        // The beams are copied into a list once, here, so the manager does not see later changes
        // to the microscope's beams.
        Manager.Setup(m => m.AvailableBeams).Returns(new ReadOnlyCollection<Rendario.Common.Metadata.BeamType>(Microscope.Beams.AvailableBeams.ToList()));
        Manager.Setup(m => m.Stage).Returns(Mock.Of<IStage>());
        SettingsService.Setup(s => s.Settings).Returns(Settings);
    }

    public SimulatedMicroscope Microscope { get; }
    public Mock<ISemMicroscopeManager> Manager { get; } = new Mock<ISemMicroscopeManager>();
    public Mock<ISemSettingsService> SettingsService { get; } = new Mock<ISemSettingsService>();
    public SemAppSettingsProxy Settings { get; } = new SemAppSettingsProxy { BackingObject = new SemAppSettings() };
}
