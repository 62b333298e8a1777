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

    /// <summary>The job director's state when it was taken: its own state and the job it runs.</summary>
    public class JobDirectorState
    {
        public JobDirectorState(IAcquisitionJobDirector jobDirector)
        {
            DirectorState = jobDirector.State;
            CurrentJob = jobDirector.CurrentJob;
        }

        public JobState DirectorState { get; }

        public IJob CurrentJob { get; }

        public bool AJobIsRunning => CurrentJob != null && DirectorState == JobState.Racing;
    }
}
