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
    public class ReducedAreaLoc : IReducedAreaLoc
    {
        public ReducedAreaLoc(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; }
        public double Top { get; }
        public double Right { get; }
        public double Bottom { get; }
        public double Width => Right - Left;
        public double Height => Bottom - Top;
    }
}
