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

namespace Rendario.Types
{
    public enum VoltUnit
    {
        Volts
    }

    public enum AmpereUnit
    {
        Ampere
    }

    /// <summary>A length in meters.</summary>
    public class Length
    {
        public Length(double meters)
        {
            Meters = meters;
        }

        public double Meters { get; }
        public double RawValue => Meters;
    }

    public class Volt
    {
        public Volt(double value, VoltUnit unit)
        {
            Volts = value;
        }

        public double Volts { get; }
    }

    public class Ampere
    {
        public Ampere(double value, AmpereUnit unit)
        {
            Amperes = value;
        }

        public double Amperes { get; }
    }

    public class Percentage
    {
        public Percentage(double percent)
        {
            Percent = percent;
        }

        public double Percent { get; }
    }
}
