// Stand-in for the acquisition engine's jobs (Rendario.Applications.Perseus.Plugin.SEM.MEA*): the
// job of one tile set, the serial block face job that runs all such tile sets together and the
// navigation camera's capture. They hold what the job director and the plug-in's job managers
// read and set; a tile set's job takes its tiles with the microscope that the plug-in drives, and
// the serial block face job has each of its tile sets take each planned cut.
// Built with the plug-in, because they take and return its own types.
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Model.Project;
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs
{
    /// <summary>A job on one tile layer.</summary>
    public abstract class SemTileLayerJobParameters : JobDescriptor, IAcquisitionJob
    {
        public Guid TileLayerGuid { get; protected set; }
    }

    /// <summary>Captures the navigation camera's image of a quad.</summary>
    public class NavcamJobParameters : JobDescriptor
    {
        public int Quad { get; set; }
    }
}

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    /// <summary>The acquisition job of one SEM tile set.</summary>
    public class SemTilelayerAcquisitionJobParameters : SemTileLayerJobParameters, ISemTilelayerAcquisitionJobParameters
    {
        public SemTilelayerAcquisitionJobParameters()
        {
        }

        public SemTilelayerAcquisitionJobParameters(ITileLayer tileLayer, ISemTileLayerManager tileLayerManager, SemAcquisitionParameters parameters)
        {
            Initialize(tileLayer, tileLayerManager, parameters);
        }

        ITileLayer tileLayer;
        SemAcquisitionParameters parameters;

        /// <summary>Binds the job to its tile layer and that layer's acquisition parameters.</summary>
        public void Initialize(ITileLayer tileLayer, ISemTileLayerManager tileLayerManager, SemAcquisitionParameters parameters)
        {
            TileLayerGuid = tileLayer.Guid;
            DisplayName = tileLayer.DisplayName;
            this.tileLayer = tileLayer;
            this.parameters = parameters;
        }

        /// <summary>
        /// Takes the next cut of the layer: each tile at each used energy level, grabbed from the
        /// microscope, saved among the plug-in's tile images and handed to the plug-in as taken.
        /// </summary>
        public override void Run()
        {
            if (tileLayer == null)
            {
                return;
            }
            var synchronizer = Maps.Common.Services.MapsServices.GetService<ISemParametersSynchronizer>();
            var dataStorage = Maps.Common.Services.MapsServices.GetService<global::Plugin.SEM.Infrastructure.DataStorageSettings>();
            var source = Maps.Common.Services.MapsServices.GetService<ISemMicroscopeManager>().SalMicroscope.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(parameters.BeamType);
            var levels = parameters.MeaSettings.UsedEnergyLevels;
            int cut = tileLayer.PlaneInfos.Count == 0 ? 0 : tileLayer.PlaneInfos.Keys.Max() / levels.Count + 1;
            int taken = 0, total = (int)(tileLayer.Rows * tileLayer.Columns) * levels.Count;
            synchronizer.OnJobStarted();
            try
            {
                for (int row = 0; row < tileLayer.Rows; row++)
                {
                    for (int column = 0; column < tileLayer.Columns; column++)
                    {
                        for (int level = 0; level < levels.Count; level++)
                        {
                            var path = dataStorage.GetTileImagePath(tileLayer.DisplayName, global::Plugin.SEM.Datastructures.Enums.TilesetSubDirs.Image, cut, level, levels.Count, 0, column, row);
                            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                            using (var image = source.GrabImage(new Rendario.Applications.SAL.Imaging.ImageGrabSettings(parameters.ScanResolution,
                                new Rendario.Common.Quantities.Time(parameters.DwellTime?.RawValue ?? 1e-6), levels[level].NumberOfFrames)))
                            {
                                Rendario.Imaging.IO.AdornedImageIO.Save(path, image);
                            }
                            var index = new Rendario.Pair<int>(column, row);
                            synchronizer.SendImageToMapsAndSetVizualizationPlane(tileLayer.Guid, path, index, cut * levels.Count + level, 0, cut,
                                levels[level].Depth?.Meters ?? 0, level, levels.Count, System.Drawing.Rectangle.Empty, autoNotifyStarted: true);
                            synchronizer.NotifyMapsCoreTileAcquiringFinished(tileLayer.Guid, index);
                            Progress = (double)++taken / total;
                        }
                    }
                }
            }
            finally
            {
                synchronizer.OnJobEnded();
            }
        }

        /// <summary>Makes a job that ran ready to run again.</summary>
        public void Reinitialize()
        {
            JobState = JobState.Idle;
        }
    }

    /// <summary>Where the serial block face job starts cutting.</summary>
    public class CuttingParameters
    {
        /// <summary>The first cut plane of this run, counted from 1.</summary>
        public int StartingCutPlane { get; set; } = 1;
    }

    /// <summary>
    /// The serial block face job: one job over the jobs of all serial block face tile sets, which it
    /// names by their Guids and runs cut by cut. It can be started while there is such a tile set.
    /// </summary>
    public class SbfiJobParameters : JobDescriptor, ISbfiJobParamaters, IAcquisitionJob
    {
        readonly ISemTileLayerListService tileLayerListService;

        public SbfiJobParameters(ISemMicroscopeManager microscopeManager, ISemProjectHelper projectHelper, ISemTileLayerManager tileLayerManager, ISemTileLayerListService tileLayerListService)
        {
            this.tileLayerListService = tileLayerListService;
            DisplayName = "SBFI";
            tileLayerListService.ListOfTilelayersChanged += (sender, e) => OnPropertyChanged(nameof(CanBeStarted));
        }

        public List<Guid> ListTileLayersJobParsGuids { get; } = new List<Guid>();

        public List<Guid> ListTileLayersGuids { get; } = new List<Guid>();

        public CuttingParameters CuttingParameters { get; } = new CuttingParameters();

        IEnumerable<Guid> ISbfiJobParamaters.TileLayerGuids => ListTileLayersGuids;

        public bool CanBeStarted => tileLayerListService.SbfiModeTilesetsParameters.Any();

        /// <summary>Takes the Guid of a saved job that this one continues.</summary>
        public void SetGuid(Guid guid)
        {
            Guid = guid;
        }

        /// <summary>
        /// The engine's part: tells the plug-in that the job starts and locks the slicer controls;
        /// for each planned cut tells the plug-in of the cut and lets each serial block face tile
        /// set take it with its own job's work; at the end, or when a tile set's work throws,
        /// tells the plug-in that the job stopped and unlocks the controls. It cuts nothing itself.
        /// </summary>
        public override void Run()
        {
            var synchronizer = Maps.Common.Services.MapsServices.GetService<ISemParametersSynchronizer>();
            synchronizer.OnSBFIJobStarting();
            synchronizer.LockSlicerControls();
            bool stoppedPrematurely = true;
            try
            {
                for (int cut = CuttingParameters.StartingCutPlane; cut <= synchronizer.GetNumberOfPlannedCutsInSBFIJob(); cut++)
                {
                    synchronizer.UpdateCutIndex();
                    synchronizer.UpdateCurrentSliceInSBFIJob(cut);
                    foreach (var tileset in tileLayerListService.SbfiModeTilesetsParameters.OfType<JobDescriptor>())
                    {
                        tileset.Run();
                    }
                }
                stoppedPrematurely = false;
            }
            finally
            {
                synchronizer.OnSBFIJobStopped(stoppedPrematurely);
                synchronizer.UnlockSlicerControls();
            }
        }
    }
}

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    /// <summary>When the serial block face job aligns its tile sets briefly: after so many cuts, after so many minutes.</summary>
    public class BriefAlignmentTriggerSettings
    {
        public bool DoBriefAlignmentsAfterSeveralSlices { get; set; }
        public int NumberOfCutsToDoBriefAlignments { get; set; }
        public bool DoBriefAlignmentsAfterSeveralMinutes { get; set; }
        public int NumberOfMinutesToDoBriefAlignments { get; set; }
    }
}

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    using global::Plugin.SEM.Interfaces.DataStructures;

    /// <summary>A quad of the acquisition: its index and the detector it takes the image with.</summary>
    public class Quad
    {
        public int Index { get; set; }
        public Rendario.Applications.SAL.Detector Detector { get; set; }
    }

    public static class QuadExtensions
    {
        public static Quad ToQuad(this IQuadDefinition quad) => new Quad { Index = quad.QuadIndex, Detector = quad.Detector };
    }

    /// <summary>What a tile set's acquisition does besides taking its tiles.</summary>
    public class TilesetParameters
    {
        public Guid TilesetGuid { get; set; }
        public string Name { get; set; }
        public bool DoAcquisitionFlag { get; set; }
        public bool UseLongTermDriftCorrection { get; set; }
        public bool UseForDebrisAnalysis { get; set; }
    }

    /// <summary>A tile set as the engine acquires it: its grid and the energy levels it is taken at.</summary>
    public class Tileset
    {
        public TilesetParameters TilesetParameters { get; } = new TilesetParameters();
        public uint Columns { get; private set; }
        public uint Rows { get; private set; }
        public IList<ISemMeaEnergyLevel> EnergyLevels { get; private set; }

        /// <summary>Takes the layer's grid, its levels (those used, or all) and whether it is acquired, drift corrected and checked for debris.</summary>
        public void FromTileLayer(ITileLayer layer, ISemAcquisitionParameters parameters, bool onlySelectedEnergyLevels)
        {
            TilesetParameters.TilesetGuid = layer.Guid;
            TilesetParameters.Name = layer.DisplayName;
            TilesetParameters.DoAcquisitionFlag = parameters.IsSelectedForAcquisition;
            TilesetParameters.UseLongTermDriftCorrection = parameters.VsAcquisitionParameters.DriftCorrected;
            TilesetParameters.UseForDebrisAnalysis = parameters.IsUsedInDebrisAnalysis;
            (Columns, Rows) = (layer.Columns, layer.Rows);
            EnergyLevels = (onlySelectedEnergyLevels ? parameters.MeaSettings.UsedEnergyLevels : parameters.MeaSettings.EnergyLevels).ToList();
        }
    }

    /// <summary>Takes one image at a place with the settings given.</summary>
    public class SnapshotJobParameters : JobDescriptor
    {
        public Rendario.Applications.Perseus.Base.Types.Position? Position { get; set; }
        public AqSetting AcquisitionSettings { get; set; }
        public Rendario.Common.Metadata.BeamType BeamType { get; set; }
        public Quad Quad { get; set; }
        public AbsoluteOpticalSettings OpticalSettings { get; set; }
        public int CutIndex { get; set; }
    }
}
