// Stand-in for the maker's common library Rendario.Types: plain value types.
namespace Rendario.Types
{
    public struct PointD
    {
        public PointD(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }
}

namespace Rendario.Types
{
    /// <summary>A dwell time in seconds.</summary>
    public class Dwell
    {
        public Dwell(double seconds)
        {
            RawValue = seconds;
        }

        public double RawValue { get; }
    }
}
