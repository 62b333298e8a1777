// Stand-in for the maker's common library Rendario.Types: plain value types.
namespace Rendario.Types
{
    public struct PointD
    {
        /// <summary>No point.</summary>
        public static readonly PointD NULL = new PointD(double.NaN, double.NaN);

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
    public enum TimeUnit
    {
        Seconds,
        MicroSeconds
    }

    /// <summary>A dwell time in seconds.</summary>
    [System.Runtime.Serialization.DataContract]
    public class Dwell
    {
        public Dwell(double seconds)
        {
            RawValue = seconds;
        }

        /// <summary>Seconds, written with a point.</summary>
        public Dwell(string seconds)
            : this(double.Parse(seconds, System.Globalization.CultureInfo.InvariantCulture))
        {
        }

        public Dwell(double value, TimeUnit unit)
            : this(unit == TimeUnit.MicroSeconds ? value * 1e-6 : value)
        {
        }

        [System.Runtime.Serialization.DataMember]
        public double RawValue { get; private set; }

        public double GetValue(TimeUnit unit) => unit == TimeUnit.MicroSeconds ? RawValue * 1e6 : RawValue;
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

    public enum AngleUnit
    {
        Radians,
        Degrees
    }

    public class Angle
    {
        public Angle(double value, AngleUnit unit)
        {
            Radians = unit == AngleUnit.Degrees ? value * System.Math.PI / 180 : value;
        }

        public double Radians { get; }

        public double GetValue(AngleUnit unit) => unit == AngleUnit.Degrees ? Radians * 180 / System.Math.PI : Radians;
    }

    /// <summary>A point on the stage.</summary>
    public class PointLength
    {
        public static PointLength Empty => new PointLength(new Length(0), new Length(0));

        public PointLength(Length x, Length y)
        {
            X = x;
            Y = y;
        }

        public Length X { get; }
        public Length Y { get; }
    }

    /// <summary>A length in meters.</summary>
    [System.Runtime.Serialization.DataContract]
    public class Length
    {
        public Length(double meters)
        {
            Meters = meters;
        }

        /// <summary>Meters, written with a point.</summary>
        public Length(string meters)
            : this(double.Parse(meters, System.Globalization.CultureInfo.InvariantCulture))
        {
        }

        [System.Runtime.Serialization.DataMember]
        public double Meters { get; private set; }
        public double RawValue => Meters;

        public static Length operator /(Length length, double divisor) => new Length(length.Meters / divisor);

        public static Length Empty => new Length(0);

        public static Length operator *(Length length, double factor) => new Length(length.Meters * factor);

        public static bool operator ==(Length a, Length b) => a?.Meters == b?.Meters;

        public static bool operator !=(Length a, Length b) => !(a == b);

        public override bool Equals(object obj) => obj is Length other && this == other;

        public override int GetHashCode() => Meters.GetHashCode();

        public static bool operator >(Length length, double meters) => length.Meters > meters;

        public static bool operator <(Length length, double meters) => length.Meters < meters;
    }

    [System.Runtime.Serialization.DataContract]
    public class Volt
    {
        public Volt(double value, VoltUnit unit)
        {
            Volts = value;
        }

        /// <summary>Volts, written with a point.</summary>
        public Volt(string volts)
            : this(double.Parse(volts, System.Globalization.CultureInfo.InvariantCulture), VoltUnit.Volts)
        {
        }

        [System.Runtime.Serialization.DataMember]
        public double Volts { get; private set; }
        public double RawValue => Volts;
    }

    [System.Runtime.Serialization.DataContract]
    public class Ampere
    {
        public Ampere(double value, AmpereUnit unit)
        {
            Amperes = value;
        }

        /// <summary>Amperes, written with a point.</summary>
        public Ampere(string amperes)
            : this(double.Parse(amperes, System.Globalization.CultureInfo.InvariantCulture), AmpereUnit.Ampere)
        {
        }

        [System.Runtime.Serialization.DataMember]
        public double Amperes { get; private set; }
        public double RawValue => Amperes;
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
