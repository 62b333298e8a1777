/*
 * Describes tile layers and image layers as Amira datasets through the ToAmiraDatasetInfo
 * extensions, over mocks of the layer, the job settings and the processing service. The
 * constructor sets up a shared 3 × 4 tile layer, 100 × 80 µm at 1 mm, 2 mm, with two energy levels
 * and 50 nm cuts. Each test adds planes or changes parameters, then reads the box, the cut count
 * and the status. Dispose clears the process-wide serial block face running flag, which one test
 * sets, and removes the temporary project folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Maps.Common.PerseusBase;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.Layers.DataCache;
using Moq;
using Plugin.SEM.AmiraInteroperability;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Model.Project;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.SEM.Manager;
using Xunit;

// The serial block face job's running state is the process's own.
[Collection("Instrument")]
public class AmiraDatasetTests : IDisposable
{
    readonly TempFolder project = new TempFolder();
    readonly Mock<ITileLayer> layer = new Mock<ITileLayer>();
    /// <summary>
    /// PlaneInfos returns this same dictionary, so planes added after setup are seen by every later
    /// description.
    /// </summary>
    readonly Dictionary<int, IPlaneInfo> planes = new Dictionary<int, IPlaneInfo>();
    readonly SemAcquisitionParameters acq = new SemAcquisitionParameters();
    readonly Mock<IVsJobSettings> jobSettings = new Mock<IVsJobSettings>();
    readonly Mock<IProcessingManagerService> processing = new Mock<IProcessingManagerService>();
    readonly Mock<IImageDataService> images = new Mock<IImageDataService>();
    readonly DataStorageSettings storage;

    public AmiraDatasetTests()
    {
        var application = new Mock<IApplicationService>();
        application.Setup(a => a.CurrentProject.FileSystemLocation).Returns(project.Path);
        // Storage resolves paths against the temporary project folder through the mocked
        // application service.
        storage = new DataStorageSettings(application.Object, null, null, images.Object);

        layer.Setup(l => l.DisplayName).Returns("Block");
        layer.Setup(l => l.Origin).Returns(new Position(1e-3, 2e-3, null, null, null, null));
        layer.Setup(l => l.TotalHfw).Returns(new PluginLength(100e-6));
        layer.Setup(l => l.TotalVfw).Returns(new PluginLength(80e-6));
        layer.Setup(l => l.ScanRotation).Returns(Angle.FromRadians(0.5));
        layer.Setup(l => l.Rows).Returns(3);
        layer.Setup(l => l.Columns).Returns(4);
        layer.Setup(l => l.HorizontalOverlap).Returns(0.1);
        layer.Setup(l => l.VerticalOverlap).Returns(0.2);
        layer.Setup(l => l.PlaneSpacing).Returns(new PluginLength(10e-9));
        layer.Setup(l => l.PlaneInfos).Returns(planes);

        // Two energy levels 30 nm apart; cuts of 50 nm.
        acq.MeaSettings.UsedEnergyLevels = new List<ISemMeaEnergyLevel> { new SemMeaEnergyLevel(), new SemMeaEnergyLevel { Depth = new Rendario.Types.Length(30e-9) } };
        // Index 1 comes back as the dataset's displayed energy level.
        acq.MeaSettings.ReferenceEnergyIndex = 1;
        jobSettings.Setup(j => j.SliceThickness).Returns(50e-9);
        jobSettings.Setup(j => j.TotalDepthOfCuts).Returns(1e-6);
        jobSettings.Setup(j => j.NumberOfSlicesToPerform).Returns(5);
    }

    public void Dispose()
    {
        // Resetting the flag keeps a running job from leaking into later tests, since the state
        // belongs to the whole process.
        PublicStates.S.SBFIJob_IsRunning.Set(false);
        project.Dispose();
    }

    /// <summary>
    /// Each depth gets the next free index as its key, and the layer is then marked as having
    /// acquired tiles.
    /// </summary>
    void AddPlanes(params double[] depths)
    {
        foreach (var depth in depths)
        {
            var plane = new Mock<IPlaneInfo>();
            plane.Setup(p => p.PlaneDepth).Returns(new PluginLength(depth));
            planes[planes.Count] = plane.Object;
        }
        layer.Setup(l => l.HasAcquiredTiles).Returns(true);
    }

    Dataset Describe(SbfiJobManager sbfiJobManager = null) =>
        layer.Object.ToAmiraDatasetInfo(storage, processing.Object, jobSettings.Object, acq, null, sbfiJobManager);

    [Fact]
    public void ProcessedTileSetIsABoxOverItsPlanesWithItsGridAndFinalImages()
    {
        AddPlanes(0, 30e-9, 50e-9, 80e-9);

        var dataset = Describe();

        Assert.Equal(("Block", false), (dataset.Name, dataset.Is2d));
        // Four planes from 0 to 80 nm give a box 80 nm deep centred at 40 nm; X and Y come from
        // the layer origin.
        Assert.Equal((1e-3, 2e-3, 40e-9), (dataset.BoxCenter.CenterX, dataset.BoxCenter.CenterY, dataset.BoxCenter.CenterZ));
        Assert.Equal((100e-6, 80e-6, 80e-9), (dataset.BoxSize.SizeX, dataset.BoxSize.SizeY, dataset.BoxSize.SizeZ));
        // Overlaps of 0.1 and 0.2 come out as 10 and 20.
        Assert.Equal((0.5, 3u, 4u, 10.0, 20.0), (dataset.RotationAngle, dataset.Rows, dataset.Columns, dataset.OverlapX, dataset.OverlapY));
        Assert.Equal((2u, 2u, 1u), (dataset.NumberOfCuts, dataset.EnergyLevels, dataset.LiveAcquisition.DisplayedEnergyLevel));
        Assert.Equal(Path.Combine("Block", "Raws"), dataset.LiveAcquisition.ImagesPath);
        Assert.Equal(DatasetStatus.Ready, dataset.Status);
        // With no final images on disk the path is empty. The next lines create one file under
        // FinalImages, and the path then appears relative to the project.
        Assert.Equal("", dataset.FinalImages);

        var finalImages = Path.Combine(project.Path, "Block", "FinalImages", "z0");
        Directory.CreateDirectory(finalImages);
        File.WriteAllText(Path.Combine(finalImages, "tile.tif"), "");
        Assert.Equal(Path.Combine("Block", "FinalImages"), Describe().FinalImages);
    }

    [Fact]
    public void SelectedTileSetSpansItsPlannedCutsBeyondTheDepthCutAndItsReducedArea()
    {
        acq.IsSelectedForAcquisition = true;
        var reducedArea = (ReducedAreaParameters)acq.ReducedAreaParameters;
        reducedArea.IsUsed = true;
        // The reduced area spans 0.25 to 0.75 across and 0 to 0.5 down, halving both sides of the
        // box: 100 µm becomes 50 µm and 80 µm becomes 40 µm.
        reducedArea.Location = new ReducedAreaLoc(0.25, 0, 0.75, 0.5);

        var dataset = Describe();

        // 5 cuts of 50 nm span 4 gaps and one 30 nm energy stack: 230 nm, centred past 1 µm.
        Assert.Equal((5u, 230e-9), (dataset.NumberOfCuts, dataset.BoxSize.SizeZ));
        // The centre is the 1 µm already cut plus half of the 230 nm box: 1 µm + 115 nm.
        Assert.Equal(1.115e-6, dataset.BoxCenter.CenterZ, 15);
        Assert.Equal((50e-6, 40e-6), (dataset.BoxSize.SizeX, dataset.BoxSize.SizeY));
        Assert.Equal(DatasetStatus.Stop, dataset.Status);
    }

    [Fact]
    public void DuringTheRunningJobPlanesBeforeItsFirstCutAreEarlierDataAndItsOwnAreInProcess()
    {
        acq.IsSelectedForAcquisition = true;
        jobSettings.Setup(j => j.NumberOfSlicesToPerform).Returns(3);
        AddPlanes(0, 30e-9, 50e-9, 80e-9);
        var sbfi = SbfiJobManager();
        sbfi.SBFIJob.CuttingParameters.StartingCutPlane = 2;
        // With the job running and no processing info, the status is Run.
        PublicStates.S.SBFIJob_IsRunning.Set(true);
        Assert.Equal(DatasetStatus.Run, Describe(sbfi).Status);

        // With one of four processing tasks done, the status turns from Run to Error, as the
        // assert below checks.
        processing.Setup(p => p.GetTaskGroupInfo(It.Is<TileLayerInfo>(i => i.Guid == layer.Object.Guid)))
            .Returns(Mock.Of<ITaskGroupInfo>(i => i.TaskCount == 4 && i.AlreadyProcessedCount == 1));
        var dataset = Describe(sbfi);

        // The first cut (planes 0 and 1) is earlier data: 30 nm, joined by the 20 nm that the
        // pending stack adds to the 130 nm of the 3 cuts still to come.
        Assert.Equal(4u, dataset.NumberOfCuts);
        // Adding 30, 20 and 130 nm makes the 180 nm box; with a centre of 90 nm it starts at depth
        // 0.
        Assert.Equal((90e-9, 180e-9), (dataset.BoxCenter.CenterZ, dataset.BoxSize.SizeZ));
        Assert.Equal(DatasetStatus.Error, dataset.Status);
    }

    [Fact]
    public void StatusIsStopWhilePrecomputeIsHeldBackAndErrorWhileProcessingRuns()
    {
        AddPlanes(0, 30e-9);
        processing.Setup(p => p.GetTaskGroupInfo(It.IsAny<TileLayerInfo>()))
            .Returns(Mock.Of<ITaskGroupInfo>(i => i.TaskCount == 4 && i.AlreadyProcessedCount == 3));
        // Three of four tasks processed, on a layer not selected for acquisition, gives Error.
        Assert.Equal(DatasetStatus.Error, Describe().Status);

        ((ProcessingParameters)acq.ProcessingParameters).AmiraPrecomputeSuspended = true;
        // Holding back the precompute turns the same unfinished processing into Stop.
        Assert.Equal(DatasetStatus.Stop, Describe().Status);
    }

    [Fact]
    public void ImageIsAFlatReadyBoxPointingAtItsFolder()
    {
        var image = new Mock<IImageLayer>();
        image.Setup(i => i.Guid).Returns(Guid.NewGuid());
        image.Setup(i => i.DisplayName).Returns("Overview");
        image.Setup(i => i.StagePosition).Returns(new Position(1e-3, 2e-3, null, null, null, null));
        image.Setup(i => i.Width).Returns(new PluginLength(30e-6));
        image.Setup(i => i.Height).Returns(new PluginLength(20e-6));
        images.Setup(i => i.GetImagePath(image.Object.Guid)).Returns(Path.Combine(project.Path, "Images", "overview.tif"));

        var dataset = image.Object.ToAmiraDatasetInfo(storage, processing.Object, jobSettings.Object, images.Object);

        Assert.Equal(("Overview", true, DatasetStatus.Ready), (dataset.Name, dataset.Is2d, dataset.Status));
        Assert.Equal((1e-3, 2e-3, 0.0), (dataset.BoxCenter.CenterX, dataset.BoxCenter.CenterY, dataset.BoxCenter.CenterZ));
        // An image layer is flat: its Z centre and depth are 0, it has no cuts and it has one
        // energy level.
        Assert.Equal((30e-6, 20e-6, 0.0), (dataset.BoxSize.SizeX, dataset.BoxSize.SizeY, dataset.BoxSize.SizeZ));
        Assert.Equal((0u, 1u), (dataset.NumberOfCuts, dataset.EnergyLevels));
        // The final-images path is the folder holding the image file, relative to the project.
        Assert.Equal("Images", dataset.FinalImages);
    }

    /// <summary>
    /// Builds a serial block face job manager over mocks and null arguments; the helper mock
    /// returns nested mocks for any member it is asked for.
    /// </summary>
    SbfiJobManager SbfiJobManager()
    {
        var helper = new Mock<ISemProjectHelper> { DefaultValue = DefaultValue.Mock };
        var list = new Mock<ISemTileLayerListService>();
        var jobs = new SemJobManager(null, Mock.Of<ILayersManagerService>(), Mock.Of<ILayerDataCache<SemAcquisitionParameters>>(), Mock.Of<ISemTileLayerManager>(), list.Object);
        return new SbfiJobManager(null, list.Object, jobs, Mock.Of<IAcquisitionJobDirector>(), Mock.Of<ISemMicroscopeManager>(), helper.Object, Mock.Of<ISemTileLayerManager>());
    }
}
