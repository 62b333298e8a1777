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
        Finished,
        Archived,
        /// <summary>A job waiting in the queue.</summary>
        Pending
    }

    /// <summary>A job that the director queues and runs.</summary>
    public interface IJob
    {
        Guid Guid { get; }
        string DisplayName { get; }
        JobState JobState { get; set; }
        /// <summary>The job is chosen to run when the queue reaches it.</summary>
        bool IsScheduled { get; }
        /// <summary>Why the job stopped, or null.</summary>
        string ErrorMessage { get; }
    }

    /// <summary>The base of a job: what it is, whether it is scheduled, how far it got and why it stopped.</summary>
    public abstract class JobDescriptor : Rendario.Applications.Common.NotifyPropertyChanged, IJob
    {
        bool isScheduled;
        double progress;
        string errorMessage;

        public Guid Guid { get; protected set; } = Guid.NewGuid();
        public string DisplayName { get; protected set; }
        public JobState JobState { get; set; }

        public bool IsScheduled
        {
            get => isScheduled;
            set => Set(ref isScheduled, value, nameof(IsScheduled));
        }

        public double Progress
        {
            get => progress;
            set => Set(ref progress, value, nameof(Progress));
        }

        public string ErrorMessage
        {
            get => errorMessage;
            set => Set(ref errorMessage, value, nameof(ErrorMessage));
        }

        /// <summary>The job's work, which the director runs; the host's own jobs have none.</summary>
        public virtual void Run()
        {
        }

        void Set<T>(ref T field, T value, string propertyName)
        {
            if (!Equals(field, value))
            {
                field = value;
                OnPropertyChanged(propertyName);
            }
        }
    }

    public class JobEventArgs : EventArgs
    {
        public JobEventArgs(IJob job)
        {
            Job = job;
        }

        public IJob Job { get; }
    }

    public class CurrentJobChangedEventArgs : EventArgs
    {
        public CurrentJobChangedEventArgs(IJob currentJob)
        {
            CurrentJob = currentJob;
        }

        public IJob CurrentJob { get; }
    }

    /// <summary>A job that acquires a tile layer.</summary>
    public interface IAcquisitionJob : IJob
    {
    }

    /// <summary>Runs queued jobs one after the other.</summary>
    public interface IJobDirector
    {
        event EventHandler StateChanged;

        JobState State { get; }

        /// <summary>Runs the job ahead of the queued ones.</summary>
        void PreemptJob(IJob job);
    }

    /// <summary>A job that failed; the user is told its message, and the friendly one when there is one.</summary>
    public class JobExecutionException : Exception
    {
        public JobExecutionException(string message, string userFriendlyMessage = null)
            : base(message)
        {
            UserFriendlyMessage = userFriendlyMessage;
        }

        public string UserFriendlyMessage { get; }
    }

    /// <summary>The director of the acquisition jobs: its queue and the job it runs.</summary>
    public interface IAcquisitionJobDirector : IJobDirector
    {
        event EventHandler<CurrentJobChangedEventArgs> CurrentJobChanged;
        event EventHandler QueuedJobsChanged;
        /// <summary>Raised when the director has run every queued job.</summary>
        event EventHandler AcquisitionCompleted;
        /// <summary>A job stopped with an error and the director went idle.</summary>
        event EventHandler<JobEventArgs> AcqusitionIdleAfterError;
        /// <summary>The error of a job that failed, after the director went idle.</summary>
        event EventHandler<System.IO.ErrorEventArgs> Error;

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

namespace Maps.Host
{
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// Runs the queued jobs in order on a thread of its own once started: each becomes the current
    /// job, runs its work, is marked finished and leaves the queue. It never preempts the current
    /// job.
    /// </summary>
    public class AcquisitionJobDirector : IAcquisitionJobDirector
    {
        readonly object gate = new object();
        readonly List<IJob> queue = new List<IJob>();
        JobState state = JobState.Idle;

        public event EventHandler StateChanged;
        public event EventHandler<CurrentJobChangedEventArgs> CurrentJobChanged;
        public event EventHandler QueuedJobsChanged;
        public event EventHandler AcquisitionCompleted;
        public event EventHandler<JobEventArgs> AcqusitionIdleAfterError;
        public event EventHandler<System.IO.ErrorEventArgs> Error;

        public JobState State => state;

        public IJob CurrentJob { get; private set; }

        public IEnumerable<IJob> QueuedJobs
        {
            get
            {
                lock (gate)
                {
                    return queue.ToList();
                }
            }
        }

        public void Start()
        {
            lock (gate)
            {
                if (state == JobState.Racing)
                {
                    return;
                }
                state = JobState.Racing;
            }
            StateChanged?.Invoke(this, EventArgs.Empty);
            Task.Run(() => Run());
        }

        void Run()
        {
            while (true)
            {
                IJob job;
                lock (gate)
                {
                    job = queue.FirstOrDefault();
                    if (job == null)
                    {
                        state = JobState.Finished;
                        CurrentJob = null;
                        break;
                    }
                    CurrentJob = job;
                }
                CurrentJobChanged?.Invoke(this, new CurrentJobChangedEventArgs(job));
                try
                {
                    (job as JobDescriptor)?.Run();
                }
                catch (Exception e)
                {
                    ((JobDescriptor)job).ErrorMessage = e.Message;
                }
                job.JobState = JobState.Finished;
                ChangeQueue(() => queue.Remove(job));
                if (job.ErrorMessage != null)
                {
                    lock (gate)
                    {
                        state = JobState.Idle;
                        CurrentJob = null;
                    }
                    CurrentJobChanged?.Invoke(this, new CurrentJobChangedEventArgs(null));
                    StateChanged?.Invoke(this, EventArgs.Empty);
                    AcqusitionIdleAfterError?.Invoke(this, new JobEventArgs(job));
                    Error?.Invoke(this, new System.IO.ErrorEventArgs(new JobExecutionException(job.ErrorMessage)));
                    return;
                }
            }
            CurrentJobChanged?.Invoke(this, new CurrentJobChangedEventArgs(null));
            StateChanged?.Invoke(this, EventArgs.Empty);
            AcquisitionCompleted?.Invoke(this, EventArgs.Empty);
        }

        void ChangeQueue(Action change)
        {
            lock (gate)
            {
                change();
            }
            QueuedJobsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void QueueJob(IJob job) => QueueJobs(new[] { job });

        /// <summary>A job that joins the queue waits there, even one that ran before.</summary>
        public void QueueJobs(IEnumerable<IJob> jobs) => ChangeQueue(() =>
        {
            foreach (var job in jobs.Where(j => !queue.Contains(j)).ToList())
            {
                job.JobState = JobState.Pending;
                queue.Add(job);
            }
        });

        public void DequeueJob(IJob job) => DequeueJobs(new[] { job });

        public void DequeueJobs(IEnumerable<IJob> jobs) => ChangeQueue(() => queue.RemoveAll(j => jobs.Contains(j) && j != CurrentJob));

        public bool CanDequeueJob(IJob job)
        {
            lock (gate)
            {
                return queue.Contains(job) && job != CurrentJob;
            }
        }

        public void BringJobToFront(IJob job) => ChangeQueue(() =>
        {
            if (queue.Remove(job))
            {
                queue.Insert(CurrentJob != null && queue.Contains(CurrentJob) ? 1 : 0, job);
            }
        });

        public bool TryPreemptJob(IJob job) => false;

        /// <summary>The job goes to the front of the queue and the director runs.</summary>
        public void PreemptJob(IJob job)
        {
            ChangeQueue(() => queue.Insert(0, job));
            Start();
        }

        public T FindJob<T>(Func<T, bool> predicate) where T : class, IJob
        {
            lock (gate)
            {
                return queue.OfType<T>().FirstOrDefault(predicate);
            }
        }
    }
}

namespace Maps.Plugins.Interfaces.Implementation
{
    using Maps.Common.PerseusBase;
    using Maps.Plugins.Interfaces.Services;

    /// <summary>
    /// The base of a plug-in's job creator, which the host asks for the acquisition job of each
    /// tile layer that should have one: by default a layer of the creator's plug-in with tiles
    /// still to acquire.
    /// </summary>
    public abstract class BaseTileLayerJobCreator
    {
        protected readonly IAcquisitionJobDirector jobDirector;
        protected readonly ILayersManagerService layersManagerService;

        protected BaseTileLayerJobCreator(IAcquisitionJobDirector jobDirector, ILayersManagerService layersManagerService)
        {
            this.jobDirector = jobDirector;
            this.layersManagerService = layersManagerService;
        }

        public Guid PluginGuid { get; protected set; }

        public abstract IAcquisitionJob CreateJobForTileLayer(ITileLayer tileLayer);

        public virtual bool ShouldCreateJobForTileLayer(ITileLayer tileLayer) => tileLayer.PluginGuid == PluginGuid && !tileLayer.AllTilesAreAcquired;
    }
}
