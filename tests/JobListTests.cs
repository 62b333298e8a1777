/*
 * Tests SemTileLayerListService on its own, built over mocks of the project helper, the job type
 * service and the parameters synchronizer. The Job helper makes a job for a new TileLayer and sets
 * up the helper mock to return that layer and its parameters. The list therefore reads each job's
 * type, selection and energy-level reference through the mock. The tests cover list order and
 * moves, the per-round choice of layers to acquire or to align briefly, and reports of jobs with
 * errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Host;
using Maps.Plugins.Interfaces;
using Moq;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.Enums;
using Plugin.SEM.Model.Project;
using Rendario.Applications.Perseus.Plugin.SEM.MEA;
using Rendario.Applications.Perseus.Plugin.SEM.Manager;
using Xunit;

/// <summary>The ordered job list of the tile layers and the layers picked for acquisition.</summary>
// The serial block face job's running state is the process's own.
[Collection("Instrument")]
public class JobListTests
{
    readonly Mock<ISemProjectHelper> projectHelper = new Mock<ISemProjectHelper>();
    readonly Mock<IJobTypeService> jobTypeService = new Mock<IJobTypeService>();
    readonly Mock<ISemParametersSynchronizer> synchronizer = new Mock<ISemParametersSynchronizer>();
    readonly SemTileLayerListService list;

    public JobListTests()
    {
        // Bulk is the project's job type in every test here.
        jobTypeService.Setup(s => s.JobType).Returns(JobType.Bulk);
        projectHelper.Setup(h => h.JobTypeService).Returns(jobTypeService.Object);
        
        
        list = new SemTileLayerListService(projectHelper.Object, jobTypeService.Object, synchronizer.Object);
    }

    /// <summary>
    /// Each call sets up the mock for its own layer GUID, so jobs made earlier keep their layer and
    /// parameters.
    /// </summary>
    SemTilelayerAcquisitionJobParameters Job(JobType jobType, bool selected, bool custom = true, Guid? reference = null)
    {
        var layer = new TileLayer();
        var job = new SemTilelayerAcquisitionJobParameters();
        // Initializing with the layer gives the job the TileLayerGuid on which the mock setups and
        // the list's results are keyed.
        job.Initialize(layer, null, null);
        var p = new SemAcquisitionParameters { CurrentJobType = jobType, IsSelectedForAcquisition = selected };
        p.MeaSettings.IsCustom = custom;
        // A setting that is not custom, with a reference, ties this layer to another layer's
        // energy levels.
        p.MeaSettings.ReferencedTileLayerGuid = reference;
        projectHelper.Setup(h => h.FindTilelayer(layer.Guid)).Returns(layer);
        projectHelper.Setup(h => h.GetTilesetParameters(layer)).Returns(p);
        return job;
    }

    [Fact]
    public void JobsAreListedOnceMovedWithinTheListAndTakenForAcquisitionInListOrderOncePerRound()
    {
        var (a, b, c, mea) = (Job(JobType.Bulk, true), Job(JobType.Bulk, true), Job(JobType.Bulk, false), Job(JobType.Mea, true));
        int changes = 0;
        list.ListOfTilelayersChanged += (s, e) => changes++;

        // a is offered twice and the list keeps one entry; with the two moves below, the 6 counted
        // events mean the repeat raised none.
        foreach (var job in new[] { a, b, c, a, mea })
        {
            list.TileLayerJobCreated(job);
        }
        // A move past the start stops at the first place: from a, b, c, mea, c moves from index 2
        // to 0.
        list.MoveTilelayerJobInList(c, -5);
        // An index past the end puts a last, giving c, b, mea, a.
        list.MoveTilelayerJobToIndex(a, 9);

        Assert.Equal(6, changes);
        Assert.Equal(new[] { c, b, mea, a }.Select(j => j.TileLayerGuid), list.GetTilelayerGuidsInList());
        // The SBFI mode lists keep list order but leave out the MEA job, and the selected list
        // also drops c, which is not selected.
        Assert.Equal(new[] { c, b, a }, list.SbfiModeTilesetsParameters);
        Assert.Equal(new[] { b, a }, list.SbfiModeTilesetsParametersSelectedForAcquisition);

        // Selected jobs are handed out once per round in list order; after both finish the next is
        // null until all are marked again for a new round.
        Assert.Same(b, list.GetNextForAcquisition());
        list.AcquisitionFinishedForThisSbfiRound(b);
        Assert.Same(a, list.GetNextForAcquisition());
        list.AcquisitionFinishedForThisSbfiRound(a);
        Assert.Null(list.GetNextForAcquisition());
        list.MarkAllTileLayerJobForRunInSBFIRound();
        Assert.Same(b, list.GetNextForAcquisition());
    }

    [Fact]
    public void ALayerNotSelectedIsAlignedWhenASelectedLayerTakesItsEnergyLevels()
    {
        // reference is not selected, but the selected user takes its energy levels, so reference
        // must be aligned; other is neither selected nor referenced.
        var reference = Job(JobType.Bulk, false);
        var user = Job(JobType.Bulk, true, custom: false, reference: reference.TileLayerGuid);
        var other = Job(JobType.Bulk, false);
        list.AddTilelayerJob(other);
        list.AddTilelayerJob(user);
        list.AddTilelayerJob(reference);

        Assert.Same(reference, list.GetNextForBriefAligning());
        // Once aligned for this round it is not offered again.
        list.AligningFinishedForThisSBFIRound(reference);
        Assert.Null(list.GetNextForBriefAligning());
    }

    [Fact]
    public void AnErrorOrScheduleChangeReportsTheJobsWithErrorsUntilTheJobIsRemoved()
    {
        var (a, b) = (Job(JobType.Bulk, true), Job(JobType.Bulk, true));
        list.AddTilelayerJob(a);
        list.AddTilelayerJob(b);
        var reports = new List<IReadOnlyCollection<ISemTilelayerAcquisitionJobParameters>>();
        list.JobsScheduledOrErrorChanged += (s, e) => reports.Add(e);

        a.ErrorMessage = "stage stopped";
        // While the serial block face job runs, the parameters synchronizer is told of a layer
        // included in it.
        Plugin.SEM.Infrastructure.PublicStates.S.SBFIJob_IsRunning.Set(true);
        // Scheduling b while the SBFI job runs is passed to the synchronizer once as an inclusion;
        // the report it raises still lists only a, the job with an error.
        b.IsScheduled = true;
        Plugin.SEM.Infrastructure.PublicStates.S.SBFIJob_IsRunning.Set(false);
        // With a removed first, clearing its error afterwards raises no report.
        list.TileLayerJobRemoved(a);
        a.ErrorMessage = null;

        // Two reports, one for the error on a and one for the scheduling of b, each listing a
        // alone.
        Assert.Equal(2, reports.Count);
        Assert.All(reports, r => Assert.Equal(new[] { a }, r));
        synchronizer.Verify(s => s.OnTileLayerIncludedExcluded(It.Is<ITileLayer>(l => l.Guid == b.TileLayerGuid), false, true), Times.Once);
    }
}
