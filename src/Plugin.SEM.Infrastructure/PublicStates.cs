/*
 * Shares one set of observable values through the single instance S. Each PublicState keeps its
 * last value, which only Set can change. ValueChanged carries no arguments, so handlers read Value
 * themselves once it fires. A new state starts at default(T): false, 0 or null.
 */
namespace Plugin.SEM.Infrastructure
{
    using System;

    /// <summary>
    /// States of the SEM plug-in that others may read and follow.
    /// </summary>
    public class PublicStates
    {
        public static PublicStates S { get; } = new PublicStates();

        public PublicState<bool> MicroscopeIsAvailable { get; } = new PublicState<bool>();
        public PublicState<bool> Slicer_IsAvailable { get; } = new PublicState<bool>();
        public PublicState<bool> Slicer_EncodersOn { get; } = new PublicState<bool>();
        public PublicState<double> Slicer_Feed { get; } = new PublicState<double>();
        public PublicState<double> Slicer_Knife { get; } = new PublicState<double>();
        public PublicState<string> Slicer_FeedState { get; } = new PublicState<string>();
        public PublicState<string> Slicer_KnifeState { get; } = new PublicState<string>();
        public PublicState<bool> SBFIJob_IsRunning { get; } = new PublicState<bool>();
        public PublicState<bool> SBFIJob_CanStart { get; } = new PublicState<bool>();
        public PublicState<bool> XTUIConnected { get; } = new PublicState<bool>();
        public PublicState<bool> PolishingIsRunning { get; } = new PublicState<bool>();
    }

    public class PublicState<T>
    {
        public event Action ValueChanged;

        public T Value { get; private set; }

        public void Set(T value)
        {
            // Compares with object.Equals, so setting a value equal to the current one raises
            // nothing: the first Set(false) on a new bool state, or a repeated 0.0, stays silent.
            if (!Equals(Value, value))
            {
                Value = value;
                // Handlers run on the caller's thread, after Value already holds the new value.
                ValueChanged?.Invoke();
            }
        }
    }
}
