namespace Plugin.SEM.Model.Project
{
    using Plugin.SEM.Interfaces;
    using Rendario.Applications.SAL;

    /// <summary>
    /// A beam mode of the microscope with the name the microscope shows for it.
    /// </summary>
    public class BeamModeDescription : IBeamModeDescription
    {
        public BeamModeDescription(string userString, BeamMode mode)
        {
            UserString = userString;
            Mode = mode;
        }

        public string UserString { get; }
        public BeamMode Mode { get; }
    }

    /// <summary>
    /// A reduced area as fractions of the full field, from its left-top to its right-bottom corner.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class ReducedAreaLoc : IReducedAreaLoc
    {
        public ReducedAreaLoc(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        [System.Runtime.Serialization.DataMember]
        public double Left { get; private set; }
        [System.Runtime.Serialization.DataMember]
        public double Top { get; private set; }
        [System.Runtime.Serialization.DataMember]
        public double Right { get; private set; }
        [System.Runtime.Serialization.DataMember]
        public double Bottom { get; private set; }
        public double Width => Right - Left;
        public double Height => Bottom - Top;

        public void SetLeft(double value) => Left = value;
        public void SetTop(double value) => Top = value;
        public void SetRight(double value) => Right = value;
        public void SetBottom(double value) => Bottom = value;
    }
}
