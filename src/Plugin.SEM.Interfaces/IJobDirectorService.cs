namespace Plugin.SEM.Interfaces
{
    using System;
    using System.ComponentModel;
    using Maps.Common.PerseusBase;

    /// <summary>The acquisition job director and its state.</summary>
    public interface IJobDirectorService : INotifyPropertyChanged, IDisposable
    {
        event EventHandler<JobDirectorState> StateChanged;

        IAcquisitionJobDirector AcquisitionJobDirector { get; }

        JobDirectorState State { get; }
    }

    /// <summary>The job director as it was when taken: the job it runs, and whether it is running one.</summary>
    public class JobDirectorState
    {
        public JobDirectorState(IAcquisitionJobDirector jobDirector)
        {
            CurrentJob = jobDirector.CurrentJob;
            AJobIsRunning = CurrentJob != null && jobDirector.State == JobState.Racing;
        }

        public IJob CurrentJob { get; }

        public bool AJobIsRunning { get; }
    }
}
