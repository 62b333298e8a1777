// Stand-in for the host's conversions (Maps.Common.Extensions) between the instrument's
// quantities, the maker's value types and the host's base types, and for its utilities
// (Maps.Common.Utils).
using Rendario.Applications.Perseus.Base.Types;
using Quantities = Rendario.Common.Quantities;

namespace Maps.Common.Extensions
{
    public static class ConversionExtensions
    {
        public static Length ToBaseType(this Quantities.Length length) => Length.FromMeters(length.Value);

        public static Limits<Length> ToBaseType(this Rendario.Common.Quantities.Limits<Quantities.Length> limits) =>
            new Limits<Length>(limits.Min.ToBaseType(), limits.Max.ToBaseType());

        /// <summary>Meters as a length.</summary>
        public static Length ToLength(this double meters) => Length.FromMeters(meters);

        public static Angle ToBaseType(this Quantities.Angle angle) => Angle.FromRadians(angle.Value);

        public static Quantities.Length ToQuantity(this Length length) => new Quantities.Length(length.Meters);

        public static Quantities.Angle ToQuantity(this Angle angle) => new Quantities.Angle(angle.Radians);

        public static Position ToBaseType(this Rendario.Applications.SAL.Position position) => new Position(
            position.X?.ToBaseType(), position.Y?.ToBaseType(), position.Z?.ToBaseType(),
            position.R?.ToBaseType(), position.AT?.ToBaseType(), position.BT?.ToBaseType());

        public static Length ToBaseType(this Maps.Plugins.DataTypes.PluginLength length) => Length.FromMeters(length.Meters);

        public static Quantities.Length ToQuantity(this Maps.Plugins.DataTypes.PluginLength length) => new Quantities.Length(length.Meters);

        public static Length ToBaseType(this Rendario.Types.Length length) => Length.FromMeters(length.Meters);

        public static Maps.Plugins.DataTypes.PluginLength ToPluginType(this Length length) => new Maps.Plugins.DataTypes.PluginLength(length.Meters);

        public static Rendario.Types.Length ToRendarioType(this Maps.Plugins.DataTypes.PluginLength length) => new Rendario.Types.Length(length.Meters);

        public static Rendario.Types.Length ToRendarioType(this Length length) => new Rendario.Types.Length(length.Meters);

        public static Rendario.Types.Length ToRendarioType(this Quantities.Length length) => new Rendario.Types.Length(length.Value);

        public static Rendario.Types.Dwell ToRendarioType(this Quantities.Time time) => new Rendario.Types.Dwell(time.Value);

        public static Quantities.Length ToQuantity(this Rendario.Types.Length length) => new Quantities.Length(length.Meters);

        public static Quantities.Time ToQuantity(this Rendario.Types.Dwell dwell) => new Quantities.Time(dwell.RawValue);

        public static Quantities.Voltage ToQuantity(this Rendario.Types.Volt volt) => new Quantities.Voltage(volt.Volts);

        public static Quantities.Current ToQuantity(this Rendario.Types.Ampere ampere) => new Quantities.Current(ampere.Amperes);

        public static ScanResolution ToBaseType(this Rendario.Applications.SAL.ScanResolution resolution) => new ScanResolution(resolution.Width, resolution.Height);

        public static Rendario.Applications.SAL.ScanResolution ToSal(this ScanResolution resolution) => new Rendario.Applications.SAL.ScanResolution(resolution.Width, resolution.Height);

        /// <summary>The layers keep their place and turn in the base types already.</summary>
        public static Position ToBaseType(this Position position) => position;

        public static Angle ToBaseType(this Angle angle) => angle;

        public static Rendario.Types.Angle ToRendarioType(this Angle angle) => new Rendario.Types.Angle(angle.Radians, Rendario.Types.AngleUnit.Radians);

        /// <summary>An overlap given as a fraction of a tile.</summary>
        public static Rendario.Types.Percentage ToRendarioType(this double fraction) => new Rendario.Types.Percentage(fraction * 100);

        public static Rendario.Types.PointLength ToPointLength(this Position position) =>
            new Rendario.Types.PointLength(new Rendario.Types.Length(position.X?.Meters ?? 0), new Rendario.Types.Length(position.Y?.Meters ?? 0));

        public static Position ToBaseType(this Rendario.Types.PointLength point) => new Position(Length.FromMeters(point.X.Meters), Length.FromMeters(point.Y.Meters), null);

        public static Rendario.Applications.SAL.Position ToSal(this Position position) => new Rendario.Applications.SAL.Position
        {
            X = position.X?.ToQuantity(), Y = position.Y?.ToQuantity(), Z = position.Z?.ToQuantity(),
            R = position.R?.ToQuantity(), AT = position.AT?.ToQuantity(), BT = position.BT?.ToQuantity()
        };
    }
}

namespace Maps.Common.Utils
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Threading;

    /// <summary>Writes and reads an object as a data contract; the types behind interfaces are written by name.</summary>
    public static class DataContractSerializer
    {
        public static void Serialize<T>(Stream stream, T value) =>
            new System.Runtime.Serialization.DataContractSerializer(typeof(T), new DataContractSerializerSettings { DataContractResolver = new Maps.Host.TypeNameResolver() }).WriteObject(stream, value);

        /// <summary>The object read, or the default when the stream holds none that reads.</summary>
        public static T Deserialize<T>(Stream stream, DataContractResolver resolver)
        {
            try
            {
                return (T)new System.Runtime.Serialization.DataContractSerializer(typeof(T), new DataContractSerializerSettings { DataContractResolver = resolver }).ReadObject(stream);
            }
            catch (Exception e) when (e is SerializationException || e is System.Xml.XmlException)
            {
                return default(T);
            }
        }
    }

    /// <summary>Runs a block of code under the invariant culture.</summary>
    public static class CultureBlock
    {
        public static IDisposable UseInvariantCulture() => new Block(CultureInfo.InvariantCulture);

        sealed class Block : IDisposable
        {
            readonly CultureInfo previous = Thread.CurrentThread.CurrentCulture;

            public Block(CultureInfo culture)
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            public void Dispose() => Thread.CurrentThread.CurrentCulture = previous;
        }
    }
}
