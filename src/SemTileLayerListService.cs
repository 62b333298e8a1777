/*
 * Keeps an ordered list of tile-layer acquisition job records and answers the scheduling questions
 * asked during an SBFI round. Jobs come in through AddTilelayerJob or TileLayerJobCreated and
 * leave through RemoveTilelayerJobs or Clear. While a job is in the list, its PropertyChanged is
 * handled here, so error and scheduling changes are re-published. A round runs in this order: the
 * Mark methods reset the per-record flags, then the GetNext methods hand out records in list
 * order. Each handed-out record is flagged by the matching Finished call until GetNext returns
 * null. Filtered views are copies taken under the lock.
 */
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Plugin.SEM.MEA;
using Maps.Common.PerseusBase;
using Maps.LoggingService;
using Maps.Plugins.Interfaces;
using static Plugin.SEM.Infrastructure.PublicStates;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.Enums;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    /// <summary>
    /// Holds the ordered job list; list order is the run order used by GetNextForAcquisition and
    /// GetNextForBriefAligning. List access is under lock_addRemoveToList, and events are raised
    /// after the lock is released.
    /// </summary>
    public class SemTileLayerListService : ISemTileLayerListService
    {
        /// <summary>
        /// Looks up tile layers and their tileset parameters by guid, and supplies the current job
        /// type.
        /// </summary>
        private readonly ISemProjectHelper semProjectHelper;
        /// <summary>
        /// Told when a job's scheduling changes while an SBFI job is running.
        /// </summary>
        private readonly ISemParametersSynchronizer parametersSynchronizer;

        /// <summary>
        /// Raised after jobs are added, removed or moved, after a job type change, or on request
        /// through NotifyTileLayerReset.
        /// </summary>
        public event EventHandler ListOfTilelayersChanged;
        /// <summary>
        /// Carries a snapshot of every listed job whose ErrorMessage is not null, across all job
        /// types.
        /// </summary>
        public event EventHandler<IReadOnlyCollection<ISemTilelayerAcquisitionJobParameters>> JobsScheduledOrErrorChanged;

        /// <summary>
        /// Guards every read and write of availableTileLayers; Monitor locks are reentrant, so
        /// nested calls such as Clear into RemoveTilelayerJobs do not block themselves.
        /// </summary>
        private readonly object lock_addRemoveToList = new object();
        /// <summary>
        /// List order is the run order; each record wraps one job parameters object, and no two
        /// records hold the same object.
        /// </summary>
        private List<TileLayerJobRecord> availableTileLayers = new List<TileLayerJobRecord>();

        public SemTileLayerListService(ISemProjectHelper semProjectHelper, IJobTypeService jobTypeService, ISemParametersSynchronizer parametersSynchronizer)
        {
            this.semProjectHelper = semProjectHelper;
            this.parametersSynchronizer = parametersSynchronizer;

            // A job type change alters what the current-mode views and GetNext methods return, so
            // it is forwarded as a list change.
            jobTypeService.JobTypeChanged += JobTypeService_JobTypeChanged;
        }

        private void JobTypeService_JobTypeChanged(object sender, EventArgs e)
        {
            OnListOfTilelayersChanged();
        }

        public void InitializeAfterProjectChanged()
        {
            Log.Trace(this, "Initialize tilelayer jobs after project has been changed.");
            // Sorts the project's tile layers by acquisition order before every job record is
            // dropped.
            semProjectHelper.GetAllTileLayers().Sort(semProjectHelper.CompareTilelayersWithRespectToAcquisitionOrder);
            Clear();
        }

        public void TileLayerJobCreated(ISemTilelayerAcquisitionJobParameters tilelayerJobPar)
        {
            Log.Info(this, "TileLayerJobCreated", nameof(TileLayerJobCreated));
            // The parameters are cast with as, so only SemTilelayerAcquisitionJobParameters
            // instances arrive as non-null.
            AddTilelayerJob(tilelayerJobPar as SemTilelayerAcquisitionJobParameters);
        }

        public void TileLayerJobRemoved(ISemTilelayerAcquisitionJobParameters tilelayerJobPar)
        {
            Log.Info(this, "TileLayerJobRemoved", nameof(TileLayerJobRemoved));
            RemoveTilelayerJobs(new List<SemTilelayerAcquisitionJobParameters>() { tilelayerJobPar as SemTilelayerAcquisitionJobParameters });
        }

        public ISemTilelayerAcquisitionJobParameters FindExistingJobForLayer(ITileLayer tileLayer)
        {
            lock (lock_addRemoveToList)
            {
                // Matches by tile-layer guid rather than by reference, returning the first match
                // in list order or null.
                return availableTileLayers.Select(x => x.JobPar).FirstOrDefault(job => job.TileLayerGuid == tileLayer.Guid);
            }
        }

        public bool IsTilsetAcquiredInThisSBFIRound(ITileLayer tileLayer)
        {
            lock (lock_addRemoveToList)
            {
                // A layer with no record counts as not acquired.
                return availableTileLayers.FirstOrDefault(job => job.JobPar.TileLayerGuid == tileLayer.Guid)?.IsAcquired ?? false;
            }
        }

        private JobType JobType => semProjectHelper.JobTypeService.JobType;

        public void MoveTilelayerJobInList(ISemTilelayerAcquisitionJobParameters job, int relativeShift)
        {
            // Contains and the index lookup run under the lock; the move takes it again, so the
            // list can change before the move when other threads add or remove jobs.
            int newIndex;
            lock (lock_addRemoveToList)
            {
                if (!Contains(job)) { return; }

                int currentIndex = GetTileLayerJobRecordIndexOrMinusOne(job);
                // Clamps to the existing indices: with 5 jobs, current index 3 and shift +4,
                // min(max(0, 7), 4) gives 4; with shift -10 the result is 0.
                newIndex = Math.Min(Math.Max(0, currentIndex + relativeShift), availableTileLayers.Count - 1);
            }
            MoveTilelayerJobToIndex(job, newIndex);
        }

        public void MoveTilelayerJobToIndex(ISemTilelayerAcquisitionJobParameters job, int index)
        {
            bool shouldNotify = false;
            lock (lock_addRemoveToList)
            {
                // Records are found by reference, so an equal but distinct parameters object is
                // treated as absent and nothing moves.
                var jobRecord = GetTileLayerJobRecordOrNull(job);
                if (jobRecord == null) { return; }
                // Removing first means index refers to the list without this job. For A,B,C,
                // moving A to 2 gives B,C and then B,C,A.
                availableTileLayers.Remove(jobRecord);

                int numOfTilelayers = availableTileLayers.Count;
                if (index < 0) { index = 0; }
                // An index equal to the remaining count appends; anything larger is pulled back to
                // that.
                if (index > numOfTilelayers) { index = numOfTilelayers; }

                availableTileLayers.Insert(index, jobRecord);
                shouldNotify = true;
            }
            if (shouldNotify) { OnListOfTilelayersChanged(); }
        }

        private int GetTileLayerJobRecordIndexOrMinusOne(ISemTilelayerAcquisitionJobParameters job)
        {
            int index = 0;
            foreach (TileLayerJobRecord record in availableTileLayers)
            {
                // Reference identity, not Equals, defines membership everywhere the list is
                // searched by job.
                if (ReferenceEquals(record.JobPar, job))
                {
                    return index;
                }
                ++index;
            }
            return -1;
        }

        private TileLayerJobRecord GetTileLayerJobRecordOrNull(ISemTilelayerAcquisitionJobParameters job)
        {
            foreach (TileLayerJobRecord record in availableTileLayers)
            {
                if (ReferenceEquals(record.JobPar, job)) { return record; }
            }
            return null;
        }

        public ReadOnlyCollection<ISemTilelayerAcquisitionJobParameters> SbfiModeTilesetsParametersSelectedForAcquisition
        {
            get
            {
                lock (lock_addRemoveToList)
                {
                    // Returns a copy, so later list changes do not show in it. Only Bulk records
                    // that are selected are kept, whatever the current job type is.
                    return new ReadOnlyCollection<ISemTilelayerAcquisitionJobParameters>(
                        availableTileLayers
                            .Where(x => x.JobType == JobType.Bulk && x.SelectedForAcquisition)
                            .Select(x => x.JobPar)
                            .ToList());
                }
            }
        }

        public ReadOnlyCollection<ISemTilelayerAcquisitionJobParameters> SbfiModeTilesetsParameters
        {
            get
            {
                lock (lock_addRemoveToList)
                {
                    return new ReadOnlyCollection<ISemTilelayerAcquisitionJobParameters>(
                        availableTileLayers
                            .Where(x => x.JobType == JobType.Bulk)
                            .Select(x => x.JobPar)
                            .ToList());
                }
            }
        }

        public ReadOnlyCollection<ISemTilelayerAcquisitionJobParameters> CurrentModeTilesetsParameters
        {
            get
            {
                lock (lock_addRemoveToList)
                {
                    // JobType here is the property, read from the project helper's job type
                    // service on each evaluation.
                    return new ReadOnlyCollection<ISemTilelayerAcquisitionJobParameters>(
                        availableTileLayers
                            .Where(x => x.JobType == JobType)
                            .Select(x => x.JobPar)
                            .ToList());
                }
            }
        }

        private bool Contains(ISemTilelayerAcquisitionJobParameters job)
        {
            return GetTileLayerJobRecordOrNull(job) != null;
        }

        public void ResetProgresses()
        {
            // Filters on the current job type, not only SBFI, under the lock; only scheduled
            // JobDescriptor jobs have their progress set back to 0.
            IEnumerable<TileLayerJobRecord> selectedRecords;
            lock (lock_addRemoveToList)
            {
                // The records are copied under the lock, and Progress is then written outside it.
                selectedRecords = availableTileLayers.Where(x => x.SelectedForAcquisition && x.JobType == JobType).ToList();
            }
            foreach (TileLayerJobRecord record in selectedRecords)
            {
                var jobDescriptor = record.JobPar as JobDescriptor;
                if (jobDescriptor != null && jobDescriptor.IsScheduled)
                {
                    jobDescriptor.Progress = 0;
                }
            }
        }

        public void NotifyTileLayerReset()
        {
            OnListOfTilelayersChanged();
        }

        private void OnListOfTilelayersChanged()
        {
            // Invoked on the caller's thread.
            ListOfTilelayersChanged?.Invoke(this, EventArgs.Empty);
        }

        public void AddTilelayerJob(ISemTilelayerAcquisitionJobParameters job)
        {
            bool shouldNotify = false;
            lock (lock_addRemoveToList)
            {
                // A job object already in the list is ignored, so a duplicate add neither
                // subscribes twice nor raises the event.
                if (Contains(job) == false)
                {
                    ITileLayer tilelayer = semProjectHelper.FindTilelayer(job.TileLayerGuid);
                    ISemAcquisitionParameters tilesetPars = semProjectHelper.GetTilesetParameters(tilelayer);
                    // The record is built from the tileset parameters as they are when the job is
                    // added.
                    var record = new TileLayerJobRecord(job, tilesetPars);
                    availableTileLayers.Add(record);
                    // Subscribing lets error and scheduling changes reach Job_PropertyChanged;
                    // RemoveTilelayerJobs undoes it.
                    job.PropertyChanged += Job_PropertyChanged;
                    shouldNotify = true;
                }
            }
            if (shouldNotify) { OnListOfTilelayersChanged(); }
        }

        public void RemoveTilelayerJobs(IEnumerable<ISemTilelayerAcquisitionJobParameters> jobs)
        {
            var shouldNotify = false;
            lock (lock_addRemoveToList)
            {
                foreach (var job in jobs)
                {
                    var jobRecord = GetTileLayerJobRecordOrNull(job);
                    // Jobs that are not in the list are skipped and not disposed.
                    if (!(jobRecord is null))
                    {
                        availableTileLayers.Remove(jobRecord);
                        job.PropertyChanged -= Job_PropertyChanged;
                        (job as IDisposable)?.Dispose();
                        shouldNotify = true;
                    }
                }
            }
            // One event is raised for the whole batch, and only if at least one job was removed.
            if(shouldNotify) { OnListOfTilelayersChanged(); }
        }

        private void Job_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IJob.ErrorMessage) || e.PropertyName == nameof(IJob.IsScheduled))
            {
                List<ISemTilelayerAcquisitionJobParameters> jobsWithError;
                lock (lock_addRemoveToList)
                {
                    // The collection is rebuilt from the whole list on each change, so handlers
                    // get the full current error set, not just the sender.
                    jobsWithError = availableTileLayers.Where(x => x.JobPar.ErrorMessage != null).Select(x => x.JobPar).ToList();
                }
                JobsScheduledOrErrorChanged?.Invoke(this, new ReadOnlyCollection<ISemTilelayerAcquisitionJobParameters>(jobsWithError));
            }
            // S.SBFIJob_IsRunning gates this path, so outside a running SBFI job scheduling
            // changes are not forwarded.
            if (e.PropertyName == nameof(IJob.IsScheduled) && S.SBFIJob_IsRunning.Value)
            {
                if(sender is ISemTilelayerAcquisitionJobParameters job)
                {
                    var tilelayer = semProjectHelper.FindTilelayer(job.TileLayerGuid);
                    // Passes the negation of the job's IsScheduled value together with true.
                    parametersSynchronizer.OnTileLayerIncludedExcluded(tilelayer, !job.IsScheduled, true);
                }
            }


        }

        public List<Guid> GetTilelayerGuidsInList()
        {
            lock (lock_addRemoveToList)
            {
                // A new list of guids in run order.
                return availableTileLayers.ConvertAll(record => record.JobPar.TileLayerGuid);
            }
        }

        public void MarkAllTileLayerJobForAligningInSBFIRound()
        {
            lock (lock_addRemoveToList)
            {
                // Begins an aligning pass: each record becomes eligible again for
                // GetNextForBriefAligning.
                availableTileLayers.ForEach(x => x.IsAligned = false);
            }
        }
        public void MarkAllTileLayerJobForRunInSBFIRound()
        {
            lock (lock_addRemoveToList)
            {
                // Begins an acquisition pass: each record becomes eligible again for
                // GetNextForAcquisition.
                availableTileLayers.ForEach(x => x.IsAcquired = false);
            }
        }
        public void AcquisitionFinishedForThisSbfiRound(ISemTilelayerAcquisitionJobParameters parameters)
        {
            // Compares with ==, which is reference equality for these interface values; a job no
            // longer in the list is left alone.
            lock (lock_addRemoveToList)
            {
                // Compares with ==, which is reference equality for these interface values; a job
                // no longer in the list is left alone.
                var record = availableTileLayers.FirstOrDefault(x => x.JobPar == parameters);
                if (record != null) { record.IsAcquired = true; }
            }
        }
        public void AligningFinishedForThisSBFIRound(ISemTilelayerAcquisitionJobParameters parameters)
        {
            lock (lock_addRemoveToList)
            {
                var record = availableTileLayers.FirstOrDefault(x => x.JobPar == parameters);
                if (record != null) { record.IsAligned = true; }
            }
        }

        public ISemTilelayerAcquisitionJobParameters GetNextForAcquisition()
        {
            lock (lock_addRemoveToList)
            {
                foreach (TileLayerJobRecord item in availableTileLayers)
                {
                    // Returns the first record in list order that is selected, of the current job
                    // type and not yet marked acquired; null ends the pass.
                    if (item.SelectedForAcquisition && item.JobType == JobType && !item.IsAcquired)
                    {
                        return item.JobPar;
                    }
                }
                return null;
            }
        }

        public bool IsTileLayerUsedBySomeOtherTilelayerThatIsSelectedForAcquisition(ITileLayer tsLayer)
        {
            // Returns true when some selected record of the current job type uses non-custom MEA
            // settings that reference this layer's guid.
            var tsLayerGuid = tsLayer.Guid;
            lock (lock_addRemoveToList)
            {
                foreach (var item in availableTileLayers)
                {
                    var tilelayer = semProjectHelper.FindTilelayer(item.JobPar.TileLayerGuid);
                    var tilesetPars = semProjectHelper.GetTilesetParameters(tilelayer);
                    // Records whose layer or tileset parameters cannot be found are skipped.
                    if (tilelayer != null && tilesetPars != null)
                    {
                        if (item.JobType == JobType && item.SelectedForAcquisition)
                        {
                            if (!tilesetPars.MeaSettings.IsCustom && tilesetPars.MeaSettings.ReferencedTileLayerGuid == tsLayerGuid)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        public ISemTilelayerAcquisitionJobParameters GetNextForBriefAligning()
        {
            lock (lock_addRemoveToList)
            {
                foreach (TileLayerJobRecord item in availableTileLayers)
                {
                    var tilelayer = semProjectHelper.FindTilelayer(item.JobPar.TileLayerGuid);
                    var tilesetPars = semProjectHelper.GetTilesetParameters(tilelayer);
                    if (tilelayer != null && tilesetPars != null)
                    {
                        if (item.JobType == JobType && tilesetPars.MeaSettings.IsCustom)
                        {
                            // A custom-MEA layer qualifies if it is selected, or if a selected
                            // non-custom layer references it. For example, unselected custom A is
                            // still returned when selected B references A. The nested call takes
                            // the same lock reentrantly.
                            if (item.SelectedForAcquisition || (!item.SelectedForAcquisition && IsTileLayerUsedBySomeOtherTilelayerThatIsSelectedForAcquisition(tilelayer)))
                            {
                                // Only layers not yet aligned in this round are returned, first in
                                // list order.
                                if (!item.IsAligned)
                                    return item.JobPar;
                            }
                        }
                    }
                }
                return null;
            }
        }

        public void Clear()
        {
            lock (lock_addRemoveToList)
            {
                // Copying first lets RemoveTilelayerJobs remove from the list without enumerating
                // it at the same time.
                var jobs = availableTileLayers.ToList();
                RemoveTilelayerJobs(jobs.Select(c => c.JobPar));
            }
        }
    }
}
