// Stand-in for the maker's common libraries Rendario.Common.* and Rendario.EventArgs: physical
// quantities in SI base units, beam types, limits and event arguments.
using System;

namespace Rendario
{
    public class EventArgs<T> : System.EventArgs
    {
        public EventArgs(T data)
        {
            Data = data;
        }

        public T Data { get; }
    }
}

namespace Rendario.Common.Metadata
{
    public enum BeamType
    {
        None,
        Electron,
        Ion,
        FIB,
        Navigation,
        Light,
        Xray,
        Unspecified
    }

    public enum VacuumMode
    {
        HighVacuum,
        LowVacuum,
        AtmosphericGas,
        Nmv
    }
}

namespace Rendario.Common.Quantities
{
    public enum SIPrefix
    {
        Nano = -9,
        Micro = -6,
        Milli = -3,
        None = 0
    }

    public enum AngleUnit
    {
        Unknown,
        Radians,
        Degrees
    }

    /// <summary>A value in its SI base unit; compares and converts as a double.</summary>
    public abstract class Quantity
    {
        protected Quantity(double value)
        {
            Value = value;
        }

        public double Value { get; }

        public double RawValue => Value;

        public double GetValue(SIPrefix prefix) => Value / Math.Pow(10, (int)prefix);

        public static implicit operator double(Quantity quantity) => quantity.Value;

        public static bool operator ==(Quantity a, Quantity b) => ReferenceEquals(a, b) || (!(a is null) && !(b is null) && a.GetType() == b.GetType() && a.Value == b.Value);

        public static bool operator !=(Quantity a, Quantity b) => !(a == b);

        public override bool Equals(object obj) => obj is Quantity other && this == other;

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

        protected static double Scale(double value, SIPrefix prefix) => value * Math.Pow(10, (int)prefix);
    }

    public abstract class Quantity<T> : Quantity where T : Quantity<T>
    {
        protected Quantity(double value) : base(value)
        {
        }

        protected abstract T Create(double value);

        public static T operator +(Quantity<T> a, Quantity<T> b) => a.Create(a.Value + b.Value);
        public static T operator -(Quantity<T> a, Quantity<T> b) => a.Create(a.Value - b.Value);
        public static T operator *(Quantity<T> a, double b) => a.Create(a.Value * b);
        public static T operator /(Quantity<T> a, double b) => a.Create(a.Value / b);
    }

    public class Length : Quantity<Length>
    {
        public Length(double meters) : base(meters)
        {
        }

        public Length(double value, SIPrefix prefix) : base(Scale(value, prefix))
        {
        }

        protected override Length Create(double value) => new Length(value);
    }

    public class Time : Quantity<Time>
    {
        public Time(double seconds) : base(seconds)
        {
        }

        public Time(double value, SIPrefix prefix) : base(Scale(value, prefix))
        {
        }

        protected override Time Create(double value) => new Time(value);
    }

    public class Voltage : Quantity<Voltage>
    {
        public Voltage(double volts) : base(volts)
        {
        }

        protected override Voltage Create(double value) => new Voltage(value);
    }

    public class Current : Quantity<Current>
    {
        public Current(double amperes) : base(amperes)
        {
        }

        protected override Current Create(double value) => new Current(value);
    }

    public class Velocity : Quantity<Velocity>
    {
        public Velocity(double metersPerSecond) : base(metersPerSecond)
        {
        }

        protected override Velocity Create(double value) => new Velocity(value);
    }

    /// <summary>An angle, kept in radians; an Unknown unit is taken as radians.</summary>
    public class Angle : Quantity<Angle>
    {
        public Angle(double radians) : this(radians, AngleUnit.Radians)
        {
        }

        public Angle(double value, AngleUnit unit) : base(unit == AngleUnit.Degrees ? value * Math.PI / 180 : value)
        {
        }

        public double GetValue(AngleUnit unit) => unit == AngleUnit.Degrees ? Value * 180 / Math.PI : Value;

        protected override Angle Create(double value) => new Angle(value, AngleUnit.Radians);
    }

    public class Limits<T>
    {
        public Limits(T min, T max)
        {
            Min = min;
            Max = max;
        }

        public T Min { get; }
        public T Max { get; }
    }
}

namespace Rendario
{
    public class Pair<T>
    {
        public Pair()
        {
        }

        public Pair(T x, T y)
        {
            X = x;
            Y = y;
        }

        public Pair(Pair<T> other)
            : this(other.X, other.Y)
        {
        }

        public T X { get; set; }
        public T Y { get; set; }
    }

    public static class Pair
    {
        public static Pair<T> Create<T>(T x, T y) => new Pair<T>(x, y);
    }
}
