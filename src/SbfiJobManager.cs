/*
 * Keeps one aggregate bulk acquisition job that bundles the SBFI-mode tile-layer jobs, and puts it
 * on or takes it off the job director's queue. Handlers for tile-layer list changes, tile-layer
 * resets, project changes, director state changes and queue changes rebuild the job's sub-job
 * lists, or recompute whether it may start. The aggregate is created lazily by SBFIJob and shared
 * by every handler. ReAddSbfiSubjobs refreshes its GUID lists from the tile-layer list service and
 * saves each sub-job before the aggregate. Handlers are attached in the constructor and stay
 * attached until Dispose is called.
 */
namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    using Maps.Plugins.Interfaces.Services;
    using Maps.Common.PerseusBase;
    using Maps.Plugins.Services.JobEngine;

    using global::Plugin.SEM.Infrastructure;
    using Rendario.Applications.Perseus.Plugin.SEM.MEA;
    using global::Plugin.SEM.Interfaces;
    using Rendario.Applications.Perseus.Base;

    using System;
    using System.Collections.Generic;

    using System.ComponentModel;

    using System.Linq;

    using System.Diagnostics;

    using Maps.LoggingService;

    /// <summary>
    /// Manage the SBFI Job.
    /// 
    /// 1) Listen to changes in the list of tilelayers, when the list changes, the job gets the new tilesets
    /// 2) listen to changes in the queue, to enable/disable the start button when needed
    /// 3) it also aggregates all the tilelayers in one job, which is sent to QueueManager
    /// </summary>
    public class SbfiJobManager : JobManagerBase<SbfiJobParameters>, ISbfiJobManager, IDisposable
    {
        readonly ISemTileLayerListService semTileLayerListService;
        readonly SemJobManager semJobManager;
        readonly IAcquisitionJobDirector jobDirector;
        readonly ISemMicroscopeManager microscopeManager;
        readonly ISemProjectHelper projectHelper;
        readonly ISemTileLayerManager tileLayerManager;
        /// <summary>
        /// Backing field for SBFIJob. It is null until first access and is set back to null on a
        /// project change, so the next access builds a fresh object with its PropertyChanged
        /// handler attached.
        /// </summary>
        SbfiJobParameters sbfiJobParameters;

        /// <summary>
        /// Set after the first Dispose, so a second call neither detaches handlers again nor
        /// suppresses finalization again.
        /// </summary>
        bool disposed;
        public SbfiJobManager(IConfigurationProvider configurationProvider,
                              ISemTileLayerListService semTileLayerListService,
                              SemJobManager semJobManager,
                              IAcquisitionJobDirector jobDirector,
                              ISemMicroscopeManager microscopeManager,
                              ISemProjectHelper projectHelper,
                              ISemTileLayerManager tileLayerManager)
            :
            base(PluginGuidHolder.Guid, configurationProvider)
        {
            this.semTileLayerListService = semTileLayerListService;
            this.semJobManager = semJobManager;
            this.jobDirector = jobDirector;
            this.microscopeManager = microscopeManager;
            this.projectHelper = projectHelper;
            this.tileLayerManager = tileLayerManager;

            // Handlers are subscribed here and removed in OnDispose.
            semTileLayerListService.ListOfTilelayersChanged += JobEngineAdapter_ListOfTilelayersChanged;
            projectHelper.ApplicationService.CurrentProjectChanged += ApplicationService_CurrentProjectChanged;

            jobDirector.StateChanged += MapsJobDirector_StateChanged;
            jobDirector.QueuedJobsChanged += JobDirector_QueuedJobsChanged;

            projectHelper.Maps.LayersManagerService.TileLayerReset += LayersManagerService_TileLayerReset;
        }
       
        private void JobDirector_QueuedJobsChanged(object sender, EventArgs e)
        {
            // Queue changes can add or remove the SBFI job, which changes the IsSBFIJobInQueue
            // part of the startability check.
            UpdateSbfiStartability();
        }

        void LayersManagerService_TileLayerReset(object sender, Maps.Plugins.Interfaces.Services.TileLayerEventArgs e)
        {
            // Only a job that already lists sub-jobs is rebuilt and then queued or dequeued
            // according to the current job type.
            if (SBFIJob != null && SBFIJob.ListTileLayersJobParsGuids.Count > 0)
            {

                ReAddSbfiSubjobs(SBFIJob);
                EnqueueOrDequeueSBFIJob();
            }
        }

        void JobEngineAdapter_ListOfTilelayersChanged(object sender, EventArgs e)
        {
            if (SBFIJob != null)
            {
                ReAddSbfiSubjobs(SBFIJob);
                // After the rebuild, the aggregate is dequeued when no SBFI tile layers remain.
                RemoveSbfiJobIfNeeded();
            }
        }

        void ApplicationService_CurrentProjectChanged(object sender, EventArgs e)
        {
            // New project, cleanup SBFI job
            if (sbfiJobParameters != null)
            {
                // Dequeues the job and detaches its handler before dropping the reference, so the
                // old project's job neither stays queued nor keeps triggering startability
                // updates.
                jobDirector.DequeueJob(sbfiJobParameters);
                sbfiJobParameters.PropertyChanged -= SbfiJobParameters_PropertyChanged;
                sbfiJobParameters = null;
            }
        }
        
        public override bool CanServe(Maps.Common.PerseusBase.IJob job)
        {
            return job is SbfiJobParameters;
        }
        
        /// <summary>
        /// Loads each listed sub-job through semJobManager, copies the stored job's Guid onto the
        /// shared SBFIJob and returns that shared instance rather than the argument. A null
        /// argument returns null.
        /// </summary>
        public override SbfiJobParameters InitializeJob(SbfiJobParameters job)
        {
            if (job != null)
            {
                foreach(var guid in job.ListTileLayersJobParsGuids)
                {
                    semJobManager.LoadJob(guid);
                }
                SBFIJob.SetGuid(job.Guid);

                return SBFIJob;
            }
            
            return null;
        }
        
        public override void SaveJob(Maps.Common.PerseusBase.IJob job)
        {
            if (job is SbfiJobParameters sbfiJob)
            {
                // Saving rebuilds the sub-job lists from the current SBFI tilesets, so what is
                // stored reflects the tile-layer service at that moment.
                ReAddSbfiSubjobs(sbfiJob);
            }          
        }

        public override Maps.Common.PerseusBase.IJob LoadJob(Guid jobGuid)
        {
            Maps.Common.PerseusBase.IJob job = base.LoadJob(jobGuid);
            if (job is SbfiJobParameters sbfiJob)
            {
                // The loaded job's lists are replaced by the current SBFI tilesets and saved again
                // before the job is returned.
                ReAddSbfiSubjobs(sbfiJob);
            }

            return job;
        }

        /// <summary>
        /// Clears both lists and refills them from SbfiModeTilesetsParameters, so entry i of each
        /// list comes from the same parameters object. With three SBFI tilesets, both lists end
        /// with three entries, and four saves occur: three sub-jobs, then the aggregate.
        /// </summary>
        void ReAddSbfiSubjobs(SbfiJobParameters job)
        {
            if (job != null)
            {
                job.ListTileLayersJobParsGuids.Clear();
                job.ListTileLayersGuids.Clear();
                foreach (var p in semTileLayerListService.SbfiModeTilesetsParameters)
                {
                    job.ListTileLayersJobParsGuids.Add(p.Guid);
                    job.ListTileLayersGuids.Add(p.TileLayerGuid);
                    semJobManager.SaveJob(p);
                }

                // Calls the base SaveJob rather than this class's override, which would call back
                // into this method.
                base.SaveJob(job);
            }
        }

        void RemoveSbfiJobIfNeeded()
        {
            // ListTileLayersGuids was just refilled by ReAddSbfiSubjobs, so zero means there are
            // no SBFI tilesets left.
            if (SBFIJob.ListTileLayersGuids.Count == 0)
            {
                DequeueSBFIJob();
            }
        }
        
        /// <summary>
        /// These overrides do nothing, so the shared SBFIJob instance is dropped only on a project
        /// change.
        /// </summary>
        public override void DisposeJob(Maps.Common.PerseusBase.IJob job)
        {
        }
        
        public override void RemoveJob(Maps.Common.PerseusBase.IJob job)
        {
        }

        void MapsJobDirector_StateChanged(object sender, EventArgs e)
        {
            var jd = (IJobDirector)sender;
            // The scanning configuration is re-read only when the director finishes racing or
            // turns off. Startability is recomputed on every state change.
            if (jd.State == JobState.RacingFinished || jd.State == JobState.Off)
            {
                Rendario.Applications.Perseus.Plugin.SEM.MEA.Helpers.PythonScanning.ReadConfiguration();
            }

            UpdateSbfiStartability();
        }

        void UpdateSbfiStartability()
        {
            var jobState = jobDirector.State;
            // Start is allowed only when the director is Idle or Racing, an SBFI job is queued,
            // and SBFIJob is both startable and scheduled. For example, a queued, scheduled job
            // yields false while the director is in any other state.
            var sbfiCanStart = (jobState == JobState.Idle || jobState == JobState.Racing) &&
                    IsSBFIJobInQueue() &&
                     SBFIJob.CanBeStarted &&
                     SBFIJob.IsScheduled;
            // Publishes the result as a shared state flag.
            PublicStates.S.SBFIJob_CanStart.Set(sbfiCanStart);
        }

        /// <summary>
        /// Never returns null; the first read creates the job and subscribes to its property
        /// changes.
        /// </summary>
        public SbfiJobParameters SBFIJob
        {
            get
            {
                if (sbfiJobParameters == null)
                {
                    sbfiJobParameters = new SbfiJobParameters(microscopeManager, projectHelper, tileLayerManager, semTileLayerListService);
                    sbfiJobParameters.PropertyChanged += SbfiJobParameters_PropertyChanged;
                }

                return sbfiJobParameters;
            }
        }

        void SbfiJobParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these two properties feed the startability check; other property changes are
            // ignored.
            switch(e.PropertyName)
            {
                case "IsScheduled":
                case "CanBeStarted":
                    UpdateSbfiStartability();
                    break;
            }
        }

        public bool IsSBFIJobInQueue()
        {
            // True when any SbfiJobParameters is queued, not necessarily the SBFIJob instance.
            return jobDirector.FindJob<SbfiJobParameters>((job) => job != null) != null;
        }

        void DequeueSEMTileLayerJobs()
        {
            jobDirector.DequeueJobs(semTileLayerListService.CurrentModeTilesetsParameters);
        }
        
        /// <summary>
        /// Queues SBFIJob at the front if no SBFI job is queued, and marks it scheduled. It then
        /// removes the current-mode tile-layer jobs from the queue and reinitializes them. Returns
        /// false only when no SBFI job is found in the queue afterwards.
        /// </summary>
        bool TryEnqueueSBFIJob(SbfiJobParameters sbfiJobPar)
        {
            if (!IsSBFIJobInQueue())
            {
                // Add Sbfi job to queue
                jobDirector.QueueJob(SBFIJob);
                Log.Trace(this, "SBFI job enqued");
                jobDirector.BringJobToFront(SBFIJob);
            }

            // Set even when the job was already queued, which restores a job that
            // TryDequeueSBFIJob only marked unscheduled.
            SBFIJob.IsScheduled = true;

            if (IsSBFIJobInQueue())
            {

                // The individual tile-layer jobs leave the queue while the aggregate holding them
                // is queued.
                DequeueSEMTileLayerJobs();

                // Reinitialize SEM Jobs, if they are aggregated by SBFI
                foreach (var par in semTileLayerListService.CurrentModeTilesetsParameters)
                {
                    if (par is SemTilelayerAcquisitionJobParameters tileLayerJob)
                    {
                        tileLayerJob.Reinitialize();
                    }
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Refuses, and logs the call stack, while an SBFI job is running. Otherwise, SBFI jobs
        /// stay queued but unscheduled while SBFI tilesets exist, and are removed when none remain.
        /// Unscheduled current-mode tileset jobs are then queued individually. Returns true
        /// whenever the running check passes.
        /// </summary>
        bool TryDequeueSBFIJob()
        {
            var jobState = projectHelper.JobDirectorService.State;
            if (jobState.AJobIsRunning && jobState.CurrentJob is SbfiJobParameters)
            {
                Log.Warning(this, $"SBFI job cannot be dequeued while running!\r\nCall stack: {new StackTrace()}");
                return false;
            }

            List<IJob> sbfiJobsToRemove = new List<IJob>();
            // Iterates over a reversed copy of the queue, not the director's collection itself.
            var reversedQueuedJobs = new List<IJob>(jobDirector.QueuedJobs);
            reversedQueuedJobs.Reverse();
            foreach (var j in reversedQueuedJobs)
            {
                if (j is SbfiJobParameters sbfiJob)
                {
                    if (semTileLayerListService.SbfiModeTilesetsParameters.Any())
                    {
                        // Set to unscheduled instead of remove from list...
                        sbfiJob.IsScheduled = false;
                    }
                    else
                    {
                        sbfiJobsToRemove.Add(sbfiJob);
                    }
                }
            }
            jobDirector.DequeueJobs(sbfiJobsToRemove);

            var jobsToAdd = new List<IJob>();
            foreach (var j in semTileLayerListService.CurrentModeTilesetsParameters)
            {
                // Only tileset jobs whose IsScheduled is false are added back to the queue
                // individually.
                if (!j.IsScheduled)
                {
                    jobsToAdd.Add(j);
                    Log.Trace(this, "   " + j.DisplayName);
                }
            }
            jobDirector.QueueJobs(jobsToAdd);

            Log.Trace(this, "   Above Job");
            return true;
        }

        void EnqueueSBFIJob()
        {
            Log.Trace(this, "Enqueue SBFI job");
            var success = TryEnqueueSBFIJob(SBFIJob);
            Log.Trace(this, $"enq. ok={success}");
        }

        void DequeueSBFIJob()
        {
            Log.Trace(this, "Dequeue SBFI job");
            var success = TryDequeueSBFIJob();
            Log.Trace(this, $"deq. ok={success}");
        }

        // Enqueue if we're in SBFI mode
        public void EnqueueOrDequeueSBFIJob()
        {
            // Nothing happens without an open project. The Bulk job type queues the aggregate; any
            // other type dequeues it.
            if (projectHelper.CurrentProject != null)
            {
                if (JobType == global::Plugin.SEM.Interfaces.Enums.JobType.Bulk)
                {
                    EnqueueSBFIJob();
                }
                else
                {
                    DequeueSBFIJob();
                }
            }
        }

        public global::Plugin.SEM.Interfaces.Enums.JobType JobType => projectHelper.JobTypeService.JobType;

        #region IDisposable implementation

        /// <summary>
        /// Releases all resource used by the <see cref="Rendario.Applications.Perseus.Plugin.SEM.Manager.SbfiJobManager"/>
        /// object.
        /// </summary>
        /// <remarks>Call <see cref="Dispose"/> when you are finished using the <see cref="Rendario.Applications.Perseus.Plugin.SEM.Manager.SbfiJobManager"/> object. The 
        /// <see cref="Dispose"/> method leaves the <see cref="Rendario.Applications.Perseus.Plugin.SEM.Manager.SbfiJobManager"/> in an unusable state.
        /// After
        /// calling <see cref="Dispose"/>, you must release all references to the
        /// <see cref="Rendario.Applications.Perseus.Plugin.SEM.Manager.SbfiJobManager"/> so the garbage
        /// collector can reclaim the memory that the <see cref="Rendario.Applications.Perseus.Plugin.SEM.Manager.SbfiJobManager"/>
        /// was occupying.</remarks>
        public void Dispose()
        {
            if (!disposed)
            {
                OnDispose(true);
                disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Releases unmanaged resources and performs other cleanup operations before the
        /// <see cref="Rendario.Applications.Perseus.Plugin.SEM.Manager.SbfiJobManager"/> is reclaimed by garbage
        /// collection.
        /// </summary>
        /// <remarks>This method overrides Object.Finalize(). Do not provide finalizer in types
        /// derived from this class.</remarks>
        ~SbfiJobManager()
        {
            // OnDispose releases the handlers only on an explicit Dispose, so the finalizer releases
            // nothing.
            OnDispose(false);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">If set to <see langword="true"/> then do release .</param>
        protected virtual void OnDispose(bool disposing)
        {
            // Debug trace written on both the explicit and the finalizer path.
            System.Diagnostics.Debug.WriteLine($"{typeof(SbfiJobManager)}.OnDispose");
            if (disposing)
            {
                semTileLayerListService.ListOfTilelayersChanged -= JobEngineAdapter_ListOfTilelayersChanged;
                projectHelper.ApplicationService.CurrentProjectChanged -= ApplicationService_CurrentProjectChanged;
                jobDirector.StateChanged -= MapsJobDirector_StateChanged;
                jobDirector.QueuedJobsChanged -= JobDirector_QueuedJobsChanged;
                projectHelper.Maps.LayersManagerService.TileLayerReset -= LayersManagerService_TileLayerReset;
            }
        }

        #endregion
    }
}
