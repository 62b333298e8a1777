// Stand-in for the maker's acquisition metadata (Rendario.Common.Metadata: the metadata of an
// image as quantities, written as XML), the host's metadata providers
// (Maps.Common.Services.Metadata.Interfaces) and the file wrapper (SystemInterface.IO), which hands
// on to System.IO.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Rendario.Common.Quantities;

namespace Rendario.Common.Quantities
{
    /// <summary>Two values of one kind, such as a field of view, a beam shift or a stigmator setting.</summary>
    public class Point<T>
    {
        public Point()
        {
        }

        public Point(T x, T y)
        {
            X = x;
            Y = y;
        }

        public T X { get; set; }
        public T Y { get; set; }

        public static explicit operator System.Windows.Point(Point<T> point) => new System.Windows.Point(ToDouble(point.X), ToDouble(point.Y));

        static double ToDouble(T value) => value is Quantity quantity ? quantity.Value : Convert.ToDouble(value, CultureInfo.InvariantCulture);
    }
}

namespace Rendario.Common.Metadata
{
    public class PointUInt
    {
        public PointUInt(uint x, uint y)
        {
            X = x;
            Y = y;
        }

        public uint X { get; }
        public uint Y { get; }
    }

    public class BinaryResult
    {
        public PointUInt ImageSize { get; set; }
        public Point<Quantity> PixelSize { get; set; }
    }

    public class OpticsMetadata
    {
        public Point<Length> FullScanFieldOfView { get; set; }
    }

    public class StagePositionQuantified
    {
        public Length X { get; set; }
        public Length Y { get; set; }
        public Length Z { get; set; }
        public Angle Rotation { get; set; }
        public Angle Tilt { get; set; }
    }

    public class StageSettings
    {
        public StagePositionQuantified StagePosition { get; set; } = new StagePositionQuantified();
    }

    /// <summary>A part of the metadata that an application adds: its name and its text.</summary>
    public class CustomSection
    {
        public CustomSection(string name, string text)
        {
            Name = name;
            Text = text;
        }

        public string Name { get; }
        public string Text { get; }
    }

    /// <summary>The metadata of an acquired image; a value not given stays null.</summary>
    public class MetadataQuantified
    {
        public BinaryResult BinaryResult { get; set; } = new BinaryResult();
        public OpticsMetadata Optics { get; set; } = new OpticsMetadata();
        public StageSettings StageSettings { get; set; } = new StageSettings();
        public List<CustomSection> CustomSections { get; } = new List<CustomSection>();

        public string Serialize() => new XElement("Metadata",
            BinaryResult.ImageSize == null ? null : new XElement("ImageSize", new XAttribute("X", BinaryResult.ImageSize.X), new XAttribute("Y", BinaryResult.ImageSize.Y)),
            Pair("PixelSize", BinaryResult.PixelSize?.X, BinaryResult.PixelSize?.Y),
            Pair("FullScanFieldOfView", Optics.FullScanFieldOfView?.X, Optics.FullScanFieldOfView?.Y),
            new XElement("StagePosition", Value("X", StageSettings.StagePosition.X), Value("Y", StageSettings.StagePosition.Y), Value("Z", StageSettings.StagePosition.Z),
                Value("Rotation", StageSettings.StagePosition.Rotation), Value("Tilt", StageSettings.StagePosition.Tilt)),
            CustomSections.Select(s => new XElement("CustomSection", new XAttribute("Name", s.Name), s.Text))).ToString();

        public static MetadataQuantified Deserialize(string xml)
        {
            var root = XElement.Parse(xml);
            var metadata = new MetadataQuantified();
            var size = root.Element("ImageSize");
            if (size != null)
            {
                metadata.BinaryResult.ImageSize = new PointUInt((uint)size.Attribute("X"), (uint)size.Attribute("Y"));
            }
            var pixel = root.Element("PixelSize");
            if (pixel != null)
            {
                metadata.BinaryResult.PixelSize = new Point<Quantity>(Read(pixel, "X", v => new Length(v)), Read(pixel, "Y", v => new Length(v)));
            }
            var field = root.Element("FullScanFieldOfView");
            if (field != null)
            {
                metadata.Optics.FullScanFieldOfView = new Point<Length>(Read(field, "X", v => new Length(v)), Read(field, "Y", v => new Length(v)));
            }
            var stage = root.Element("StagePosition");
            metadata.StageSettings.StagePosition = new StagePositionQuantified
            {
                X = Read(stage, "X", v => new Length(v)), Y = Read(stage, "Y", v => new Length(v)), Z = Read(stage, "Z", v => new Length(v)),
                Rotation = Read(stage, "Rotation", v => new Angle(v, AngleUnit.Radians)), Tilt = Read(stage, "Tilt", v => new Angle(v, AngleUnit.Radians))
            };
            metadata.CustomSections.AddRange(root.Elements("CustomSection").Select(s => new CustomSection((string)s.Attribute("Name"), s.Value)));
            return metadata;
        }

        static XElement Pair(string name, Quantity x, Quantity y) => x == null ? null : new XElement(name, Value("X", x), Value("Y", y));

        static XAttribute Value(string name, Quantity quantity) => quantity == null ? null : new XAttribute(name, quantity.Value.ToString("R", CultureInfo.InvariantCulture));

        static T Read<T>(XElement element, string name, Func<double, T> create) where T : class
        {
            var attribute = element?.Attribute(name);
            return attribute == null ? null : create(double.Parse(attribute.Value, CultureInfo.InvariantCulture));
        }
    }
}

namespace Maps.Common.Services.Metadata.Interfaces
{
    /// <summary>Reads and writes the metadata kept in an image file.</summary>
    public interface IImageMetadataProvider
    {
        bool CanServe(Type metadataType);
        T GetMetadata<T>(Stream inputStream) where T : class;
        void SetMetadata<T>(Stream targetStream, T metaData) where T : class;
        /// <summary>All the metadata of the image, by the name of the file it would be kept in.</summary>
        IEnumerable<KeyValuePair<string, string>> GetAllImageMetadata(Stream inputStream);
    }

    /// <summary>Keeps the metadata of a layer.</summary>
    public interface ILayerMetadataProvider
    {
        bool CanServe(Type metadataType);
        bool CheckMetadata(Guid layerGuid);
        IEnumerable<KeyValuePair<string, string>> GetAllLayerMetadata(Guid layerGuid);
        T GetMetadata<T>(Guid layerGuid) where T : class;
        void SetMetadata<T>(Guid layerGuid, T metaData) where T : class;
        /// <summary>The metadata of the source layer's images, kept for the target layer.</summary>
        void StoreAllLayerMetadata(Guid sourceLayerGuid, Guid targetLayerGuid, int? sourcePlane = null, int? sourceChannel = null);
    }
}

namespace SystemInterface.IO
{
    /// <summary>The file operations, to be replaced in tests.</summary>
    public interface IFile
    {
        bool Exists(string path);
        string ReadAllText(string path);
        void WriteAllText(string path, string contents);
    }

    /// <summary>The file operations of System.IO.</summary>
    public class FileWrap : IFile
    {
        public bool Exists(string path) => File.Exists(path);

        public string ReadAllText(string path) => File.ReadAllText(path);

        public void WriteAllText(string path, string contents) => File.WriteAllText(path, contents);
    }
}
