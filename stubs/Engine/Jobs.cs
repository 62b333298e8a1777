// Stand-in for the acquisition engine's jobs (Rendario.Applications.Perseus.Plugin.SEM.MEA*): the
// job of one tile set, the serial block face job that runs all such tile sets together and the
// navigation camera's capture. They
// hold what the job director and the plug-in's job managers read and set; they acquire nothing.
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

        /// <summary>Binds the job to its tile layer and that layer's acquisition parameters.</summary>
        public void Initialize(ITileLayer tileLayer, ISemTileLayerManager tileLayerManager, SemAcquisitionParameters parameters)
        {
            TileLayerGuid = tileLayer.Guid;
            DisplayName = tileLayer.DisplayName;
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
    /// names by their Guids. It can be started while there is such a tile set.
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
