// Stand-in for the data types of the instrument user interface's connection
// (WCFBidirectionalConnection).
namespace WCFBidirectionalConnection.Interfaces.Datastructures
{
    public class DoubleXY
    {
        public DoubleXY()
        {
        }

        public DoubleXY(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }
}
