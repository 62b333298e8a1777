/*
 * Exercises the SEM project helper on a host whose microscope manager is mocked: per-project
 * settings files, switching the job type and its effect on existing layers, and picking layers
 * that belong to a queued serial job. Helper sets up the mock microscope and then resolves the
 * helper service. Open makes the folder and sets it as the host's current project, which is when
 * the project's settings file appears. The tests act through the helper's job type, job director
 * and acquisition selection services, and each disposes the helper itself at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Maps.Host;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.Layers.DataCache;
using Maps.Plugins.ViewModels.Messaging;
using Moq;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.Enums;
using Plugin.SEM.Model.Project;
using Rendario.Applications.Perseus.Plugin.SEM.MEA;
using Rendario.Applications.Perseus.Plugin.SEM.Manager;
using Unity;
using Xunit;

/// <summary>The open project and its job type, with a mock of the microscope manager.</summary>
[Collection("Instrument")]
public class ProjectTests
{
    static SemProjectHelper Helper(PluginStart start)
    {
        start.UseMockMicroscope();
        return (SemProjectHelper)start.Host.GetService<ISemProjectHelper>();
    }

    static Project Open(ApplicationService application, string folder)
    {
        // The folder is created first, because the project's settings file is written into it as
        // soon as the project is set.
        Directory.CreateDirectory(folder);
        return (Project)(application.CurrentProject = new Project(folder));
    }

    [Fact]
    public void AProjectsSettingsAreStoredWithItAndReadBackWhenItIsOpenedAgain()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            var helper = Helper(start);
            var application = (ApplicationService)start.Host.GetService<IApplicationService>();

            Open(application, Path.Combine(folder.Path, "A"));
            // Opening a project writes its settings file at once, and a new project starts with
            // the Bulk job type.
            Assert.True(File.Exists(Path.Combine(folder.Path, "A", "SEM.project.xml")));
            var settings = (SemProjectSettings)helper.SemProjectSettings;
            Assert.Equal(JobType.Bulk, settings.JobType);
            // 30 nm, distinct from the 50 nm default that project B reads back.
            settings.VsJobSettings.SliceThickness = 30e-9;
            helper.JobTypeService.JobType = JobType.Mea;

            Open(application, Path.Combine(folder.Path, "B"));
            // Project B is new, so it gets the default slice thickness rather than the value
            // changed in A.
            Assert.Equal(50e-9, helper.SemProjectSettings.VsJobSettings.SliceThickness);
            // A new project made while the service already has the job type stores it too.
            Open(application, Path.Combine(folder.Path, "D"));
            Assert.Equal(JobType.Bulk, helper.SemProjectSettings.JobType);

            // Reopening A reads its stored file back: the 30 nm set earlier comes back, and the
            // service's job type follows the stored Bulk rather than the Mea set later.
            Open(application, Path.Combine(folder.Path, "A"));
            Assert.Equal(30e-9, helper.SemProjectSettings.VsJobSettings.SliceThickness);
            Assert.Equal(JobType.Bulk, helper.JobTypeService.JobType);
            helper.Dispose();
        }
    }

    [Fact]
    public void ChangingTheJobTypeRewritesTheLayersNotYetAcquiredFromTheActiveTemplate()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            var helper = Helper(start);
            Open((ApplicationService)start.Host.GetService<IApplicationService>(), Path.Combine(folder.Path, "A"));
            // The active template asks for processing after acquisition; the fresh layer takes
            // this value when the job type switches to Mea.
            var template = new SemAcquisitionParameters();
            template.ProcessingParameters.ProcessAfterAcquisition = true;
            ((TileSetTemplatesService)start.Host.GetService<ITileSetTemplatesService>()).ActivateTemplate = new TileSetTemplate(Guid.NewGuid(), new TileLayer()) { PluginParametersObject = template };
            var messages = new List<object>();
            ((EventAggregator)start.Host.GetService<IEventAggregator>()).Subscribe(messages.Add);
            var layers = start.Host.GetService<ILayersManagerService>();
            var cache = start.Host.GetService<ILayerDataCache<SemAcquisitionParameters>>();
            // Both layers start as Bulk with focus stacking on; only the second is marked as
            // having acquired tiles, which keeps it out of the rewrite.
            var (fresh, acquired) = (layers.CreateNewTileLayer(new TileLayerCreationParameters()), (TileLayer)layers.CreateNewTileLayer(new TileLayerCreationParameters()));
            foreach (var layer in new[] { fresh, acquired })
            {
                var p = cache.GetOrCreateParameters(layer);
                p.CurrentJobType = JobType.Bulk;
                p.FocusSettings.FocusStackingData.IsFocusStackEnabled = true;
            }
            acquired.HasAcquiredTiles = true;
            // These parameter objects are captured before the switch and checked after it, so the
            // rewrite has to change them in place rather than replace them in the cache.
            var (freshParameters, acquiredParameters) = (cache.GetParameters(fresh), cache.GetParameters(acquired));

            helper.JobTypeService.JobType = JobType.Mea;

            // Only the fresh layer becomes Mea; the acquired one keeps Bulk and gets no
            // autofunctions.
            Assert.Equal((JobType.Mea, JobType.Bulk), (freshParameters.CurrentJobType, acquiredParameters.CurrentJobType));
            Assert.True(freshParameters.ProcessingParameters.ProcessAfterAcquisition);
            Assert.False(freshParameters.FocusSettings.FocusStackingData.IsFocusStackEnabled);
            // The rewritten layer gets the source tilt autofunction first, focus stacking turned
            // off, and processing after acquisition taken from the template.
            Assert.Equal(AutofunctionsHelper.sourceTiltInfo.DisplayName, freshParameters.AutofunctionsDefinitions.First().Name);
            Assert.Empty(acquiredParameters.AutofunctionsDefinitions);
            Assert.Equal(JobType.Mea, helper.SemProjectSettings.JobType);
            // Subscribe records every published message, so Last is the one sent by the switch,
            // and it has IsAtlas set.
            Assert.True(((MainTabControlViewModelStatusChanged)messages.Last()).IsAtlas);

            // Switching back to Bulk rewrites the fresh layer again: processing after acquisition
            // goes off instead of keeping the template's value, and the source tilt autofunction
            // is removed.
            helper.JobTypeService.JobType = JobType.Bulk;

            Assert.Equal(JobType.Bulk, freshParameters.CurrentJobType);
            Assert.False(freshParameters.ProcessingParameters.ProcessAfterAcquisition);
            Assert.DoesNotContain(freshParameters.AutofunctionsDefinitions, d => d.Name == AutofunctionsHelper.sourceTiltInfo.DisplayName);
            helper.Dispose();
        }
    }

    [Fact]
    public void PickingALayerOfAQueuedSerialJobSchedulesTheJobOnTheFirstPickOnly()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            var helper = Helper(start);
            var layers = start.Host.GetService<ILayersManagerService>();
            var (a, b) = (layers.CreateNewTileLayer(new TileLayerCreationParameters()), layers.CreateNewTileLayer(new TileLayerCreationParameters()));
            var serial = new SbfiJobParameters(null, helper, null, new Mock<ISemTileLayerListService>().Object);
            serial.ListTileLayersGuids.AddRange(new[] { a.Guid, b.Guid });
            // The serial job lists both layers and is queued with the acquisition job director, so
            // picking either layer concerns this job.
            helper.JobDirectorService.AcquisitionJobDirector.QueueJob(serial);
            var selection = helper.JobAcquisitionSelectionService;
            var picked = new List<ITileLayer>();
            selection.CheckedForAcquisitionChanged += (s, e) => picked.Add(e.Data);

            selection.SetFlag_IsPlannedForAcquisition(a.Guid, true);
            // The first pick of a layer in the queued job marks the job as scheduled; the flag is
            // then cleared to see whether later picks set it again.
            Assert.True(serial.IsScheduled);
            serial.IsScheduled = false;
            selection.SetFlag_IsPlannedForAcquisition(b.Guid, true);
            selection.SetFlag_IsPlannedForAcquisition(a.Guid, false);

            // Neither picking b nor unpicking a schedules the job again.
            Assert.False(serial.IsScheduled);
            Assert.False(selection.GetFlag_IsPlannedForAcquisition(a.Guid));
            Assert.True(selection.GetFlag_IsPlannedForAcquisition(b.Guid));
            // Every flag change raises CheckedForAcquisitionChanged, the unpick included, so a
            // appears twice.
            Assert.Equal(new[] { a, b, a }, picked);
            helper.Dispose();
        }
    }
}
