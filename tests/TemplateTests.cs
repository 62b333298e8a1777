/*
 * Tests how the SEM template manager builds, serializes, reads back and applies tile set templates
 * in a started plug-in host whose microscope manager is a Moq double. The Templates helper
 * installs that double, adds the electron factory templates to the template service and returns
 * the manager. Each test then sets a project in a temporary folder, creates layers and their
 * acquisition parameters, and checks what a template made from them carries or passes on.
 */
using System;
using System.IO;
using System.Linq;
using Maps.Host;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.Layers.DataCache;
using Moq;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Model.Project;
using Rendario.Applications.Perseus.Plugin.SEM.Manager;
using Unity;
using Xunit;

/// <summary>Tile set templates of the SEM tile layers, with a mock of the microscope manager.</summary>
[Collection("Instrument")]
public class TemplateTests
{
    /// <summary>The template manager, with the factory templates of the electron beam that the host makes at its start.</summary>
    static TemplateManager Templates(PluginStart start)
    {
        // With DefaultValue.Mock, every member left unset returns a further mock instead of null,
        // so the host can query the double freely; only the current beam is fixed, to Electron.
        var microscope = new Mock<ISemMicroscopeManager> { DefaultValue = DefaultValue.Mock };
        microscope.Setup(m => m.CurrentBeamType).Returns(Rendario.Common.Metadata.BeamType.Electron);
        start.UseMockMicroscope(microscope.Object);
        var manager = start.Host.GetService<TemplateManager>();
        var plugin = start.Host.GetService<IPluginDescriptor>().PluginGuid;
        var service = start.Host.GetService<ITileSetTemplatesService>();
        // The factory callback builds each template around a new layer tagged with this plug-in's
        // Guid, which CanServe later checks.
        foreach (var template in manager.CreateFactoryTemplates("Electron", guid => new TileSetTemplate(guid, new TileLayer { PluginGuid = plugin }) { Mode = "Electron", IsDefault = true }))
        {
            service.AddTemplate(template);
        }
        return manager;
    }

    [Fact]
    public void ATemplateKeepsItsLayersParametersSerializedReadsThemBackAndGivesThemToAnotherLayer()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            var manager = Templates(start);
            // Layers need a current project, which gets its own subfolder "A".
            Directory.CreateDirectory(Path.Combine(folder.Path, "A"));
            ((ApplicationService)start.Host.GetService<IApplicationService>()).CurrentProject = new Project(Path.Combine(folder.Path, "A"));
            var layers = start.Host.GetService<ILayersManagerService>();
            var cache = start.Host.GetService<ILayerDataCache<SemAcquisitionParameters>>();
            // Two layers: source supplies the parameters for the template, and target later
            // receives them.
            var (source, target) = (layers.CreateNewTileLayer(new TileLayerCreationParameters()), layers.CreateNewTileLayer(new TileLayerCreationParameters()));
            var parameters = cache.GetOrCreateParameters(source);
            cache.GetOrCreateParameters(target);
            parameters.DwellTime = new Rendario.Types.Dwell(3e-6);
            parameters.ScanResolution = new Rendario.Applications.SAL.ScanResolution(768, 512);
            parameters.FocusSettings.FocusStackingData.NumberOfPlanes = 4;
            parameters.ProcessingParameters.AmiraPrecomputeSuspended = true;
            var areas = start.Host.GetService<ReducedAreaManager>();
            // Both layers get a reduced area before the template is made from source.
            areas.FixReducedAreaForData_CreateIfNot(source);
            areas.FixReducedAreaForData_CreateIfNot(target);
            start.Host.GetService<SemProjectHelper>().CreateAndAddTemplateFromTileLayer(source, "Fine");
            var template = start.Host.GetService<ITileSetTemplatesService>().Templates.Single(t => t.DisplayName == "Fine");

            // The host's copy of the layer keeps a reduced area of its own, which the parameters name.
            var templateArea = ((ILayerGroup)template.TileLayer).Layers.OfType<ILayerGroup>().Single().Layers.Single();
            Assert.Equal(templateArea.Guid, ((SemAcquisitionParameters)template.PluginParametersObject).ReducedAreaParameters.ReducedAreaGuid);
            Assert.NotEqual(parameters.ReducedAreaParameters.ReducedAreaGuid, templateArea.Guid);
            // Clearing the object makes OnLoadTemplate rebuild the parameters from the serialized
            // text alone.
            template.PluginParametersObject = null;
            Assert.True(manager.OnLoadTemplate(template));
            var read = (SemAcquisitionParameters)template.PluginParametersObject;
            Assert.Equal(3e-6, read.DwellTime.RawValue);
            Assert.Equal(4, read.FocusSettings.FocusStackingData.NumberOfPlanes);
            // Dwell time and the plane count survive the round trip, but the suspended flag comes
            // back false after reading.
            Assert.False(read.ProcessingParameters.AmiraPrecomputeSuspended);

            // Applying the template puts its parameters in target's cache entry and sets target's
            // tile pixel size from the scan resolution, 768 by 512.
            manager.ApplyTemplate(target, template);
            var applied = cache.GetParameters(target);
            Assert.Equal(3e-6, applied.DwellTime.RawValue);
            Assert.Equal((768, 512), (target.TilePixelWidth, target.TilePixelHeight));

            var foreign = new TileLayer { PluginGuid = Guid.NewGuid() };
            // A template made from a layer tagged with another plug-in's Guid is refused.
            Assert.False(manager.CanServe(start.Host.GetService<ITileSetTemplatesService>().CreateTemplateFromTileLayer(foreign)));
            // Three arbitrary bytes are not a readable parameter set, so OnLoadTemplate returns
            // false instead of throwing.
            template.SerializedPluginParameters = Convert.ToBase64String(new byte[] { 1, 2, 3 });
            Assert.False(manager.OnLoadTemplate(template));
        }
    }

    [Fact]
    public void ALayerMadeFromATemplateOrCopiedTakesTheTemplatesOrTheSourcesParameters()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            // Only the host setup is wanted here; the returned manager is not used.
            Templates(start);
            Directory.CreateDirectory(Path.Combine(folder.Path, "A"));
            ((ApplicationService)start.Host.GetService<IApplicationService>()).CurrentProject = new Project(Path.Combine(folder.Path, "A"));
            var cache = start.Host.GetService<ILayerDataCache<SemAcquisitionParameters>>();
            var source = start.Host.GetService<ILayersManagerService>().CreateNewTileLayer(new TileLayerCreationParameters { Name = "S" });
            var parameters = cache.GetOrCreateParameters(source);
            parameters.DwellTime = new Rendario.Types.Dwell(3e-6);
            parameters.ScanResolution = new Rendario.Applications.SAL.ScanResolution(768, 512);
            // The energy-level count is checked only on the copy below, showing that copying keeps
            // it.
            parameters.MeaSettings.NumberOfEnergyLevels = 2;
            start.Host.GetService<ReducedAreaManager>().FixReducedAreaForData_CreateIfNot(source);
            var helper = start.Host.GetService<SemProjectHelper>();
            helper.CreateAndAddTemplateFromTileLayer(source, "Fine");
            var template = start.Host.GetService<ITileSetTemplatesService>().Templates.Single(t => t.DisplayName == "Fine");

            // The layer takes its dwell time and tile size from the template; the position, name,
            // null and 0 arguments are not checked.
            var made = helper.CreateTileLayerFromTemplate(template, new AcquisitionPosition { X = 1e-3, Y = 2e-3 }, "T", null, 0);
            Assert.Equal(3e-6, cache.GetParameters(made).DwellTime.RawValue);
            Assert.Equal((768, 512), (made.TilePixelWidth, made.TilePixelHeight));

            // The copy takes its parameters straight from source, including the energy-level
            // count.
            var copy = helper.CopyAndUpdateTileLayer(source, new Rendario.Applications.Perseus.Base.Types.Position(1e-3, 0, null, null, null, null));
            Assert.Equal(3e-6, cache.GetParameters(copy).DwellTime.RawValue);
            Assert.Equal(2, cache.GetParameters(copy).MeaSettings.NumberOfEnergyLevels);
        }
    }

    [Fact]
    public void AFactoryTemplateForABeamTakesThatBeamAndTheAutofunctionStepsWithNoneSelected()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            var manager = Templates(start);
            var plugin = start.Host.GetService<IPluginDescriptor>().PluginGuid;

            // Asking for "Ion" templates yields exactly one, built through the given callback.
            var template = manager.CreateFactoryTemplates("Ion", guid => new TileSetTemplate(guid, new TileLayer { PluginGuid = plugin }) { Mode = "Ion" }).Single();

            var parameters = (SemAcquisitionParameters)template.PluginParametersObject;
            Assert.Equal(Rendario.Common.Metadata.BeamType.Ion, parameters.BeamType);
            Assert.Equal((1768, 2048), (parameters.ScanResolution.Width, parameters.ScanResolution.Height));
            Assert.NotEmpty(parameters.AutofunctionsDefinitions);
            // None of the autofunction steps may have any of its three selections set.
            Assert.DoesNotContain(parameters.AutofunctionsDefinitions, d => d.AlignSelected || d.BriefSelected || d.LocalSelected);
            // The template is serialized when it is created, so it can be stored without being
            // loaded first.
            Assert.NotNull(template.SerializedPluginParameters);
            Assert.True(manager.CanServe(template));

            // Another plug-in's factory template for a mode of its own takes its field width in micrometres.
            var handler = new Mock<Maps.Plugin.SEM.API.Services.Interfaces.IExternalTileSetTemplateHandler>();
            // The mocked handler answers only mode "Sparse" and builds its template through the
            // callback the manager passes in.
            handler.Setup(h => h.CreateFactoryTemplates("Sparse", It.IsAny<Func<Guid, ITileSetTemplate>>())).Returns((string mode, Func<Guid, ITileSetTemplate> create) =>
            {
                var sparse = new Mock<Maps.Plugin.SEM.API.Services.Interfaces.IExternalTileSetTemplate>();
                sparse.Setup(t => t.TileSetTemplate).Returns(create(Guid.NewGuid()));
                sparse.Setup(t => t.TileHfwInMicrons).Returns(200);
                sparse.Setup(t => t.ScanResolution).Returns(new Rendario.Applications.Perseus.Base.Types.ScanResolution(1024, 768));
                return new[] { sparse.Object };
            });
            Maps.Plugin.SEM.API.SemApi.Current.ExternalTileSetTemplateService.RegisterExternalTileSetTemplateHandler(handler.Object);
            // Once the handler is registered, the manager builds "Sparse" templates from the
            // handler's answer.
            var external = manager.CreateFactoryTemplates("Sparse", guid => new TileSetTemplate(guid, new TileLayer { PluginGuid = plugin }) { Mode = "Sparse" }).First();
            // A field width of 200 micrometres becomes 200e-6 metres, compared to 12 decimal
            // places.
            Assert.Equal(200e-6, external.TileLayer.TileHfw.Meters, 12);
        }
    }
}
