/*
 * Holder definitions are read from XML files, copied and saved back. CreateFromFile first reads
 * the root Parameters element against default values as the shared master set. Each Fiducial
 * element is then read with that master through SemHolderProvider.ReadAcquisitionParameters. The
 * fiducials are kept in a dictionary keyed by their GUID. Save writes each fiducial with its full
 * parameter set and writes no root Parameters element.
 */
namespace Plugin.SEM.Model.Project
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;
    using Maps.Plugins.Data.Holder;
    using Maps.Plugins.Interfaces;
    using Rendario.Applications.Perseus.Plugin.SEM.Manager;

    /// <summary>How a fiducial is acquired: the acquisition parameters and the gain offset.</summary>
    public class SemFiducialParameters
    {
        public SemAcquisitionParameters AcquisitionParameters { get; } = new SemAcquisitionParameters();

        public double GainOffset { get; set; }

        /// <summary>Takes the other's values; null leaves these as they are.</summary>
        public void CopyFrom(SemFiducialParameters other)
        {
            // A null source is ignored rather than resetting these values.
            if (other != null)
            {
                AcquisitionParameters.CopyFrom(other.AcquisitionParameters);
                GainOffset = other.GainOffset;
            }
        }

        /// <summary>
        /// The copy gets its own AcquisitionParameters object, which CopyFrom fills, so changing
        /// one copy does not touch the other.
        /// </summary>
        public SemFiducialParameters CreateCopy()
        {
            var copy = new SemFiducialParameters();
            copy.CopyFrom(this);
            return copy;
        }
    }

    /// <summary>A fiducial of a holder and how it is acquired.</summary>
    public class SemFiducialDefinition : IFiducialInfo
    {
        /// <summary>
        /// Only the GUID and the name are taken from the given fiducial. CreateFromDefnition uses
        /// this to pair an existing fiducial with copied parameters.
        /// </summary>
        public SemFiducialDefinition(IFiducialInfo fiducial, SemFiducialParameters parameters)
            : this(fiducial.FiducialGuid, fiducial.Name, parameters)
        {
        }

        private SemFiducialDefinition(Guid fiducialGuid, string name, SemFiducialParameters parameters)
        {
            FiducialGuid = fiducialGuid;
            Name = name;
            Parameters = parameters;
        }

        public Guid FiducialGuid { get; }
        public string Name { get; }
        public SemFiducialParameters Parameters { get; }

        /// <summary>
        /// Both the Guid and the Name attributes must exist; a missing one makes the .Value access
        /// throw, and a malformed GUID throws FormatException.
        /// </summary>
        internal static SemFiducialDefinition Read(XmlNode node, SemFiducialParameters masterParameters) =>
            new SemFiducialDefinition(new Guid(node.Attributes["Guid"].Value), node.Attributes["Name"].Value,
                SemHolderProvider.ReadAcquisitionParameters(node.SelectSingleNode("Parameters"), masterParameters));
    }

    /// <summary>
    /// A holder's definition in its file: the parameters shared by its fiducials, and each fiducial
    /// with the parameters that differ, as Parameter elements with a Name and a Value (numbers in
    /// SI units, the scan resolution as width x height).
    /// </summary>
    public class SemHolderDefinition : IHolderDefinition
    {
        public IDictionary<Guid, object> FiducialDefinitions { get; } = new Dictionary<Guid, object>();

        public static SemHolderDefinition CreateFromFile(string path)
        {
            var document = new XmlDocument();
            document.Load(path);
            // The shared values are read on top of a fresh default set, and that result is passed
            // to every fiducial read below.
            var master = SemHolderProvider.ReadAcquisitionParameters(document.DocumentElement.SelectSingleNode("Parameters"), new SemFiducialParameters());
            var definition = new SemHolderDefinition();
            foreach (XmlNode node in document.DocumentElement.SelectNodes("Fiducial"))
            {
                var fiducial = SemFiducialDefinition.Read(node, master);
                // The indexer is used instead of Add, so a repeated GUID keeps the later fiducial
                // instead of throwing.
                definition.FiducialDefinitions[fiducial.FiducialGuid] = fiducial;
            }
            return definition;
        }

        /// <summary>A copy, whose fiducials can be replaced without changing the original.</summary>
        public static SemHolderDefinition CreateFromDefnition(IHolderDefinition source)
        {
            var definition = new SemHolderDefinition();
            // Every value must be a SemFiducialDefinition, or Cast throws InvalidCastException
            // while the loop runs.
            foreach (var fiducial in source.FiducialDefinitions.Values.Cast<SemFiducialDefinition>())
            {
                // Copying the parameters keeps edits made through the new definition from reaching
                // the source's objects.
                definition.FiducialDefinitions[fiducial.FiducialGuid] = new SemFiducialDefinition(fiducial, fiducial.Parameters.CreateCopy());
            }
            return definition;
        }

        public void Save(Stream stream)
        {
            // The result is a Holder element that holds one Fiducial element per definition, each
            // with Guid and Name attributes and its own Parameters child.
            new XElement("Holder", FiducialDefinitions.Values.Cast<SemFiducialDefinition>().Select(f =>
                new XElement("Fiducial", new XAttribute("Guid", f.FiducialGuid), new XAttribute("Name", f.Name), Write(f.Parameters)))).Save(stream);
        }

        private static XElement Write(SemFiducialParameters parameters)
        {
            var acquisition = parameters.AcquisitionParameters;
            var level = acquisition.MeaSettings.ReferenceEnergyLevel;
            // These six entries are always written, and the scan resolution is written as width x
            // height, so 1024 by 768 becomes "1024x768".
            var values = new List<(string, string)>
            {
                ("GainOffset", Number(parameters.GainOffset)),
                ("BeamType", acquisition.BeamType.ToString()),
                ("NumberOfFrames", acquisition.MeaSettings.ReferenceNumberOfFrames.ToString(CultureInfo.InvariantCulture)),
                ("ScanResolution", $"{acquisition.ScanResolution.Width}x{acquisition.ScanResolution.Height}"),
                ("BeamHighVoltage", Number(level.BeamHighVoltage.Volts)),
                ("BeamCurrent", Number(level.BeamCurrent.Amperes))
            };
            // Hfw and DwellTime are written only when they are set, so a saved fiducial can lack
            // them.
            if (acquisition.Hfw != null)
            {
                values.Add(("Hfw", Number(acquisition.Hfw.Meters)));
            }
            if (acquisition.DwellTime != null)
            {
                values.Add(("DwellTime", Number(acquisition.DwellTime.RawValue)));
            }
            return new XElement("Parameters", values.Select(v => new XElement("Parameter", new XAttribute("Name", v.Item1), new XAttribute("Value", v.Item2))));
        }

        /// <summary>
        /// The "R" format round-trips the double, and the invariant culture keeps '.' as the
        /// decimal point. For example, 1.5e-9 is written as "1.5E-09" and 0.1 as "0.1".
        /// </summary>
        private static string Number(double value) => value.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>A fiducial's image and the conditions it was taken with.</summary>
    public class AcquisitionInfo : IFiducialAcquisitionInfo
    {
        /// <summary>
        /// Every value is fixed at construction, and no copy is made of the parameters, the
        /// position or the field of view.
        /// </summary>
        public AcquisitionInfo(string imagePath, SemFiducialParameters parameters, Rendario.Applications.Perseus.Base.Types.Position stagePosition,
            IFovRectangle fieldOfView, int pixelWidth, int pixelHeight, Rendario.Applications.Perseus.Base.Types.SizeLength pixelSize)
        {
            ImagePath = imagePath;
            Parameters = parameters;
            StagePosition = stagePosition;
            FieldOfView = fieldOfView;
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
            PixelSize = pixelSize;
        }

        public string ImagePath { get; }
        public SemFiducialParameters Parameters { get; }
        public Rendario.Applications.Perseus.Base.Types.Position StagePosition { get; }
        public IFovRectangle FieldOfView { get; }
        public int PixelWidth { get; }
        public int PixelHeight { get; }
        public Rendario.Applications.Perseus.Base.Types.SizeLength PixelSize { get; }
    }
}
