namespace Plugin.SEM.Interfaces.EventArgs
{
    using Rendario.Common.Metadata;
    using Rendario.Common.Quantities;

    /// <summary>A value of one beam that changed.</summary>
    public class BeamPropertyChangedEventArgs<T> : System.EventArgs
    {
        public BeamPropertyChangedEventArgs(BeamType beamType, T value)
        {
            BeamType = beamType;
            Data = value;
        }

        public BeamType BeamType { get; }
        public T Data { get; }
    }

    /// <summary>The limits of a value of one beam that changed.</summary>
    public class LimitsChangeEventArgs<T> : System.EventArgs
    {
        public LimitsChangeEventArgs(BeamType beamType, Limits<T> data)
        {
            BeamType = beamType;
            Data = data;
        }

        public BeamType BeamType { get; }
        public Limits<T> Data { get; }
    }
}
