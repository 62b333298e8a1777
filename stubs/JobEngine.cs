// Stand-in for the host's job engine (Maps.Common.PerseusBase, Maps.Plugins.Services.JobEngine):
// jobs, the director that queues and runs them, and the base of a plug-in's job manager, which
// keeps saved jobs in memory.
using System;
using System.Collections.Generic;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Common.PerseusBase
{
    public enum JobState
    {
        Off,
        Idle,
        Racing,
        RacingFinished,
        Finished
    }

    /// <summary>A job that the director queues and runs.</summary>
    public interface IJob
    {
        Guid Guid { get; }
        string DisplayName { get; }
        JobState JobState { get; }
    }

    public class CurrentJobChangedEventArgs : EventArgs
    {
        public CurrentJobChangedEventArgs(IJob currentJob)
        {
            CurrentJob = currentJob;
        }

        public IJob CurrentJob { get; }
    }

    /// <summary>Runs queued jobs one after the other.</summary>
    public interface IJobDirector
    {
        event EventHandler StateChanged;

        JobState State { get; }
    }

    /// <summary>The director of the acquisition jobs: its queue and the job it runs.</summary>
    public interface IAcquisitionJobDirector : IJobDirector
    {
        event EventHandler<CurrentJobChangedEventArgs> CurrentJobChanged;
        event EventHandler QueuedJobsChanged;

        IJob CurrentJob { get; }
        IEnumerable<IJob> QueuedJobs { get; }

        void Start();
        void QueueJob(IJob job);
        void QueueJobs(IEnumerable<IJob> jobs);
        void DequeueJob(IJob job);
        void DequeueJobs(IEnumerable<IJob> jobs);
        bool CanDequeueJob(IJob job);
        void BringJobToFront(IJob job);
        /// <summary>Runs the job at once in place of the current one, when the director allows it.</summary>
        bool TryPreemptJob(IJob job);
        T FindJob<T>(Func<T, bool> predicate) where T : class, IJob;
    }
}

namespace Maps.Plugins.Services.JobEngine
{
    /// <summary>The base of a plug-in's job manager: it saves and loads the jobs it serves.</summary>
    public abstract class JobManagerBase<T> where T : class, IJob
    {
        readonly Dictionary<Guid, IJob> savedJobs = new Dictionary<Guid, IJob>();

        protected JobManagerBase(Guid pluginGuid, IConfigurationProvider configurationProvider)
        {
        }

        public abstract bool CanServe(IJob job);

        /// <summary>Makes a loaded job ready to run; null when it can no longer run.</summary>
        public abstract T InitializeJob(T job);

        public virtual void SaveJob(IJob job)
        {
            lock (savedJobs)
            {
                savedJobs[job.Guid] = job;
            }
        }

        /// <summary>The saved job with that Guid, initialized; null when none is saved.</summary>
        public virtual IJob LoadJob(Guid jobGuid)
        {
            IJob job;
            lock (savedJobs)
            {
                savedJobs.TryGetValue(jobGuid, out job);
            }
            return job is T served ? InitializeJob(served) : null;
        }

        public virtual void DisposeJob(IJob job)
        {
        }

        public virtual void RemoveJob(IJob job)
        {
            lock (savedJobs)
            {
                savedJobs.Remove(job.Guid);
            }
        }
    }
}
