// Stand-in for the host's base types (Rendario.Applications.Perseus.Base.Types): lengths, angles,
// limits and stage positions as the host's screens use them.
using System;

namespace Rendario.Applications.Perseus.Base.Types
{
    [System.Runtime.Serialization.DataContract]
    public struct Length : IComparable<Length>
    {
        public enum LengthUnit
        {
            meter,
            m = meter,
            Meter = meter,
            Micrometer,
            millimeters
        }

        public Length(double meters)
            : this(meters, LengthUnit.meter)
        {
        }

        public Length(double value, LengthUnit unit)
        {
            Meters = unit == LengthUnit.Micrometer ? value * 1e-6 : unit == LengthUnit.millimeters ? value * 1e-3 : value;
        }

        [System.Runtime.Serialization.DataMember]
        public double Meters { get; private set; }
        public double Micrometers => Meters * 1e6;
        public double Value => Meters;

        public static Length Empty => default(Length);

        public static Length FromMeters(double meters) => new Length(meters, LengthUnit.meter);
        public static Length FromMicrometers(double micrometers) => new Length(micrometers, LengthUnit.Micrometer);
        public static Length FromNanometers(double nanometers) => FromMeters(nanometers * 1e-9);
        public static Length FromMillimeters(double millimeters) => new Length(millimeters, LengthUnit.millimeters);

        public static Length operator +(Length a, Length b) => FromMeters(a.Meters + b.Meters);
        public static Length operator -(Length a, Length b) => FromMeters(a.Meters - b.Meters);
        public static Length operator *(Length a, double b) => FromMeters(a.Meters * b);
        public static Length operator *(double a, Length b) => FromMeters(a * b.Meters);
        public static Length operator /(Length a, double b) => FromMeters(a.Meters / b);
        public static double operator /(Length a, Length b) => a.Meters / b.Meters;
        public static Length operator -(Length a) => FromMeters(-a.Meters);
        public static bool operator ==(Length a, Length b) => a.Meters == b.Meters;
        public static bool operator !=(Length a, Length b) => a.Meters != b.Meters;
        public static bool operator <(Length a, Length b) => a.Meters < b.Meters;
        public static bool operator >(Length a, Length b) => a.Meters > b.Meters;
        public static bool operator <=(Length a, Length b) => a.Meters <= b.Meters;
        public static bool operator >=(Length a, Length b) => a.Meters >= b.Meters;

        public int CompareTo(Length other) => Meters.CompareTo(other.Meters);
        public override bool Equals(object obj) => obj is Length other && this == other;
        public override int GetHashCode() => Meters.GetHashCode();
        public override string ToString() => $"{Micrometers} um";
    }

    /// <summary>Units of measure by name.</summary>
    public static class UOM
    {
        public const Length.LengthUnit Meters = Length.LengthUnit.meter;
    }

    [System.Runtime.Serialization.DataContract]
    public struct Angle
    {
        public enum AngleUnit
        {
            Radians,
            Degrees,
            Degree = Degrees
        }

        public Angle(double value, AngleUnit unit)
        {
            Radians = unit == AngleUnit.Degrees ? value * Math.PI / 180 : value;
        }

        [System.Runtime.Serialization.DataMember]
        public double Radians { get; private set; }
        public double Degrees => Radians * 180 / Math.PI;

        public static Angle FromDegrees(double degrees) => new Angle(degrees, AngleUnit.Degrees);
        public static Angle FromRadians(double radians) => new Angle(radians, AngleUnit.Radians);
        public static Angle Empty => default(Angle);

        public static Angle operator +(Angle a, Angle b) => FromRadians(a.Radians + b.Radians);
        public static Angle operator -(Angle a, Angle b) => FromRadians(a.Radians - b.Radians);
        public static Angle operator -(Angle a) => FromRadians(-a.Radians);
        public static bool operator ==(Angle a, Angle b) => a.Radians == b.Radians;
        public static bool operator !=(Angle a, Angle b) => a.Radians != b.Radians;
        public static bool operator <(Angle a, Angle b) => a.Radians < b.Radians;
        public static bool operator >(Angle a, Angle b) => a.Radians > b.Radians;

        public override bool Equals(object obj) => obj is Angle other && this == other;
        public override int GetHashCode() => Radians.GetHashCode();
        public override string ToString() => $"{Degrees} deg";
    }

    /// <summary>A scan's size in pixels.</summary>
    public struct ScanResolution
    {
        public ScanResolution(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }
    }

    /// <summary>A width and a height on the stage.</summary>
    public struct SizeLength
    {
        public SizeLength(Length width, Length height)
        {
            Width = width;
            Height = height;
        }

        public Length Width { get; }
        public Length Height { get; }
    }

    public struct Limits<T>
    {
        public Limits(T min, T max)
        {
            Min = min;
            Max = max;
        }

        public T Min { get; set; }
        public T Max { get; set; }
    }

    /// <summary>A field of view: its centre and size on the stage, the stage rotation and the scan rotation.</summary>
    public struct FovRectangle : Maps.Plugins.Interfaces.IFovRectangle
    {
        public FovRectangle(Length x, Length y, Length width, Length height, Angle stageRotation, Angle scanRotation)
        {
            X = x;
            Y = y;
            Width = new Maps.Plugins.DataTypes.PluginLength(width.Meters);
            Height = new Maps.Plugins.DataTypes.PluginLength(height.Meters);
            StageRotation = stageRotation;
            ScanRotation = scanRotation;
        }

        public Length X { get; }
        public Length Y { get; }
        public Maps.Plugins.DataTypes.PluginLength Width { get; }
        public Maps.Plugins.DataTypes.PluginLength Height { get; }
        public Angle StageRotation { get; }
        public Angle ScanRotation { get; }
    }

    /// <summary>The host's event data: the maker's, so a handler of the maker's events serves the host's too.</summary>
    public class EventArgs<T> : Rendario.EventArgs<T>
    {
        /// <summary>An event that carries no value.</summary>
        public EventArgs()
            : base(default(T))
        {
        }

        public EventArgs(T data)
            : base(data)
        {
        }
    }

    /// <summary>A stage position; an axis without a value is not given.</summary>
    public struct Position
    {
        public Position(Length? x, Length? y, Length? z, Angle? r = null, Angle? at = null, Angle? bt = null)
        {
            X = x;
            Y = y;
            Z = z;
            R = r;
            AT = at;
            BT = bt;
        }

        /// <summary>Axes in meters and radians.</summary>
        public Position(double? x, double? y, double? z, double? r, double? at, double? bt)
            : this(Meters(x), Meters(y), Meters(z), Radians(r), Radians(at), Radians(bt))
        {
        }

        public Length? X { get; set; }
        public Length? Y { get; set; }
        public Length? Z { get; set; }
        public Angle? R { get; set; }
        public Angle? AT { get; set; }
        public Angle? BT { get; set; }

        public static bool operator ==(Position a, Position b) =>
            a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.R == b.R && a.AT == b.AT && a.BT == b.BT;

        public static bool operator !=(Position a, Position b) => !(a == b);

        public override bool Equals(object obj) => obj is Position other && this == other;

        public override int GetHashCode() => (X, Y, Z, R, AT, BT).GetHashCode();

        static Length? Meters(double? value) => value.HasValue ? Length.FromMeters(value.Value) : (Length?)null;
        static Angle? Radians(double? value) => value.HasValue ? Angle.FromRadians(value.Value) : (Angle?)null;

        public override string ToString() => $"X={X} Y={Y} Z={Z} R={R} AT={AT} BT={BT}";
    }
}
