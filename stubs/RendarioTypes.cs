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
