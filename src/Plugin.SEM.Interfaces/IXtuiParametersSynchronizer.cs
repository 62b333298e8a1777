namespace Plugin.SEM.Interfaces
{
    /// <summary>The plug-in's parameters kept in step with the instrument's user interface.</summary>
    public interface IXtuiParametersSynchronizer
    {
        void NotifyState(SemPluginState reportedState);
        void LockSlicerControls();
        void UnlockSlicerControls();
        /// <summary>Tells the user interface the slicing done so far.</summary>
        void Update_SampleSlicingStatus();
    }

    /// <summary>The state of the plug-in as the instrument's user interface shows it.</summary>
    public enum SemPluginState
    {
        Idle
    }

    public static class SemPluginStateStates
    {
        /// <summary>Every state the plug-in may report, by name.</summary>
        public static string[] GetPossibleStates() => System.Enum.GetNames(typeof(SemPluginState));
    }
}
