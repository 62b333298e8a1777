// Stand-in for the maker's common library Rendario.Types: plain value types.
using System;
using System.Linq;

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

        public TimeSpan GetTimeSpan() => TimeSpan.FromTicks((long)(RawValue * TimeSpan.TicksPerSecond));

        public static Dwell operator *(Dwell dwell, int factor) => new Dwell(dwell.RawValue * factor);

        public override string ToString() => RawValue * 1e6 + " µs";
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

        public static Length Zero => new Length(0);

        public static Length operator *(double factor, Length length) => new Length(length.Meters * factor);

        public static bool operator >(Length a, Length b) => a.Meters > b.Meters;

        public static bool operator <(Length a, Length b) => a.Meters < b.Meters;

        /// <summary>In the unit that suits its size, e.g. "1.5000 mm" with format F4.</summary>
        public string ToString(string format) => Scaled(Meters, "m", format);

        public override string ToString() => ToString("G4");

        internal static string Scaled(double value, string unit, string format)
        {
            var prefixes = new[] { (1.0, ""), (1e-3, "m"), (1e-6, "µ"), (1e-9, "n"), (1e-12, "p") };
            var (factor, prefix) = prefixes.FirstOrDefault(p => System.Math.Abs(value) >= p.Item1);
            if (prefix == null)
            {
                (factor, prefix) = value == 0 ? (1.0, "") : prefixes.Last();
            }
            return (value / factor).ToString(format, System.Globalization.CultureInfo.InvariantCulture) + " " + prefix + unit;
        }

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

        public static Volt operator /(Volt volt, int divisor) => new Volt(volt.Volts / divisor, VoltUnit.Volts);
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

        public static Ampere Empty => new Ampere(0, AmpereUnit.Ampere);

        public static Ampere operator +(Ampere a, Ampere b) => new Ampere(a.Amperes + b.Amperes, AmpereUnit.Ampere);

        public static Ampere operator /(Ampere a, int divisor) => new Ampere(a.Amperes / divisor, AmpereUnit.Ampere);

        public override bool Equals(object obj) => obj is Ampere other && other.Amperes == Amperes;

        public override int GetHashCode() => Amperes.GetHashCode();

        public override string ToString() => Length.Scaled(Amperes, "A", "G4");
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
