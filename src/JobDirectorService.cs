using System;
using System.Linq;

using Rendario.Applications.Perseus.Base.Types;

using Maps.Common.PerseusBase;
using Maps.LoggingService;

using Plugin.SEM.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    /// <summary>
    /// Wraps the acquisition job director, relays its state changes and hands out tasks that
    /// complete once a started or stopping job is seen as finished.
    /// </summary>
    public sealed class JobDirectorService : IJobDirectorService
    {
        private readonly object jobDirectorChangeLock = new object();

        /// <summary>
        /// Every entry is guarded by jobDirectorChangeLock; its task is completed and the entry
        /// removed by CheckFinishedAwaitingJobsSync.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<IJob, System.Threading.Tasks.TaskCompletionSource<object>> awaitingJobs;

        #region IDisposable
        private bool disposedValue = false; // To detect redundant calls

        private void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Unsubscribing also drops all outside subscribers, so no events reach them
                    // after disposal.
                    SetHandlers(false);
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion

        #region IJobDirectorService
        /// <inheritdoc/>
        public IAcquisitionJobDirector AcquisitionJobDirector { get; }

        /// <inheritdoc/>
        public event EventHandler<JobDirectorState> StateChanged;

        private JobDirectorState state;

        /// <inheritdoc/>
        public JobDirectorState State
        {
            get
            {
                return state;
            }

            private set
            {
                if (value != state)
                {
                    state = value;
                    // Raised while the caller holds jobDirectorChangeLock, so PropertyChanged
                    // handlers must not wait on another thread that takes that lock.
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(State)));
                }
            }
        }
        #endregion

        /// <inheritdoc/>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public JobDirectorService(IAcquisitionJobDirector acqJobDirector)
        {
            AcquisitionJobDirector = acqJobDirector;
            // awaitingJobs is assigned before subscribing, so a director event arriving at once
            // finds it.
            awaitingJobs = new System.Collections.Generic.Dictionary<IJob, System.Threading.Tasks.TaskCompletionSource<object>>();

            SetHandlers(trueToSubscribe: true);
        }

        private void SetHandlers(bool trueToSubscribe)
        {
            if (trueToSubscribe)
            {
                lock (jobDirectorChangeLock)
                {
                    AcquisitionJobDirector.StateChanged += JobDirector_StateChanged;
                    AcquisitionJobDirector.CurrentJobChanged += JobDirector_CurrentJobChanged;
                    AcquisitionJobDirector.QueuedJobsChanged += JobDirector_QueuedJobsChanged;
                    // Seeds State from the director so it is valid before the first event arrives.
                    State = new JobDirectorState(AcquisitionJobDirector);
                }
            }
            else
            {
                AcquisitionJobDirector.StateChanged -= JobDirector_StateChanged;
                AcquisitionJobDirector.CurrentJobChanged -= JobDirector_CurrentJobChanged;
                AcquisitionJobDirector.QueuedJobsChanged -= JobDirector_QueuedJobsChanged;
                StateChanged = null;
                PropertyChanged = null;
            }
        }

        /// <summary>
        /// Director events arrive on another thread, so shared state is touched only under
        /// jobDirectorChangeLock.
        /// </summary>
        private void JobDirector_QueuedJobsChanged(object sender, EventArgs e)
        {
            // maps sends events in another thread, need a lock!
            CheckFinishedAwaitingJobsSync();
        }

        private void JobDirector_CurrentJobChanged(object sender, CurrentJobChangedEventArgs e)
        {
            // maps sends events in another thread, need a lock!
            TriggerStateChangeSync();
        }

        private void JobDirector_StateChanged(object sender, EventArgs e)
        {
            // maps sends events in another thread, need a lock!
            TriggerStateChangeSync();
        }

        private void TriggerStateChangeSync()
        {
            lock (jobDirectorChangeLock)
            {
                var state = new JobDirectorState(AcquisitionJobDirector);
                // StateChanged fires before State is updated, so handlers reading State still see
                // the previous value.
                StateChanged?.Invoke(this, state);
                State = state;

                // The lock is reentrant for the same thread, so this nested acquisition does not
                // deadlock.
                CheckFinishedAwaitingJobsSync();
            }
        }

        private void CheckFinishedAwaitingJobsSync()
        {
            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<IJob, System.Threading.Tasks.TaskCompletionSource<object>>> finishedJobs = null;
            lock (jobDirectorChangeLock)
            {
                // Remove finished jobs within the locked region.
                var queuedJobs = AcquisitionJobDirector.QueuedJobs.ToList();
                // An awaited job is done once it is Finished or has left the director: neither
                // queued nor running.
                finishedJobs = awaitingJobs.Where(j =>
                {
                    var job = j.Key;
                    return job.JobState == JobState.Finished || (!queuedJobs.Contains(job) && AcquisitionJobDirector.CurrentJob != job);
                }).ToList();

                // Entries are removed inside the lock so a later event cannot complete the same
                // source twice.
                foreach (var job in finishedJobs)
                {
                    awaitingJobs.Remove(job.Key);
                }
            }

            // in another thread notify someone about finished job.
            foreach (var finished in finishedJobs)
            {
                // Results are set outside the lock so continuations that call back into this
                // service do not run while it is held.
                finished.Value.SetResult(null);
            }
        }

        public System.Threading.Tasks.Task StartJobAsync(IJob job)
        {
            var task = new System.Threading.Tasks.TaskCompletionSource<object>();

            lock (jobDirectorChangeLock)
            {
                // Registered before the director is touched, and under the same lock as the
                // preemption or queueing, so no finish check sees the job before it is in the
                // director; adding the same job twice throws.
                awaitingJobs.Add(job, task);

                if (AcquisitionJobDirector.TryPreemptJob(job))
                {
                    return task.Task;
                }

                AcquisitionJobDirector.QueueJob(job);

                // Start the AcquisitionJobDirector if it's stopped or if it finished the jobs. If neither then either:
                //   * it is paused and will start again with the job added
                //   * it is running and will pick-up the job when it get chance
                //   * it has stopped in error with exception
                //   * it is in a transition state so will be a new state we're not considering
                JobState state = AcquisitionJobDirector.State;
                // Only Idle and Finished need an explicit Start; other states either resume with
                // the queue or are left to the director.
                if (state == JobState.Idle || state == JobState.Finished) AcquisitionJobDirector.Start();
            }

            return task.Task;
        }

        public System.Threading.Tasks.Task StopOrDequeueJobAsync(IJob job)
        {
            lock (jobDirectorChangeLock)
            {
                // The queue is copied so the check does not enumerate the director's collection
                // while it changes.
                bool inQueue = AcquisitionJobDirector.QueuedJobs.ToList().Contains(job);
                bool isCurrentJob = AcquisitionJobDirector.CurrentJob == job;
                // Neither queued nor running means the job already finished or was never started.
                if (!inQueue && !isCurrentJob)
                    return System.Threading.Tasks.Task.CompletedTask; // already done

                // A job that can be dequeued never ran, so it is removed at once with no finish
                // event to wait for.
                if (AcquisitionJobDirector.CanDequeueJob(job))
                {
                    AcquisitionJobDirector.DequeueJob(job);
                    return System.Threading.Tasks.Task.CompletedTask;
                }

                // Otherwise the returned task completes only when the finish check later sees the
                // job done; no stop request is sent from here. A job already awaited shares its task.
                if (!awaitingJobs.TryGetValue(job, out var task))
                {
                    task = new System.Threading.Tasks.TaskCompletionSource<object>();
                    awaitingJobs.Add(job, task);
                }
                return task.Task;
            }
        }
    }
}
