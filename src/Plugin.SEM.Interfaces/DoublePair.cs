namespace Plugin.SEM.Interfaces
{
    using Rendario;

    /// <summary>An X/Y pair of an optics setting (stigmator, source tilt, lens alignment, position shift).</summary>
    public class DoublePair : Pair<double>
    {
        public DoublePair()
        {
        }

        public DoublePair(double x, double y)
            : base(x, y)
        {
        }

        public DoublePair(Pair<double> other)
            : base(other.X, other.Y)
        {
        }
    }
}
