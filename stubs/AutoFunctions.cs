// Stand-in for the autofunction library of the instrument (AutoFunctionLibrarySem.*): the
// functions it offers, each with its settings; the functions with a reduced area keep it in their
// settings.
using System;
using System.Collections.Generic;
using System.Linq;
using AutoFunctionLibrarySem.Interfaces;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Structures;
using AutoFunctionLibrarySem.Interfaces.Types;
using Rendario.Applications.SAL;

namespace AutoFunctionLibrarySem.Interfaces.Structures
{
    /// <summary>A part of the image as fractions of its width and height, from the top left.</summary>
    public interface IReducedAreaLocation
    {
        double Left { get; }
        double Top { get; }
        double Right { get; }
        double Bottom { get; }

        void Set(double left, double top, double right, double bottom);
    }

    public class ReducedAreaLocation : IReducedAreaLocation
    {
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; } = 1;
        public double Bottom { get; set; } = 1;

        public void Set(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }
    }

    public static class TypeNameExtensions
    {
        /// <summary>The member of an enumeration that a library type name names.</summary>
        public static T As<T>(this string typeName) where T : struct => (T)Enum.Parse(typeof(T), typeName);

        /// <summary>The member of an enumeration of the same name; a member of that enumeration itself stays as it is.</summary>
        public static T As<T>(this Enum type) where T : struct => type is T same ? same : type.ToString().As<T>();
    }
}

namespace AutoFunctionLibrarySem.Interfaces.Types
{
    /// <summary>The library's kinds of functions and steps; the automatic functions are named after the step they do.</summary>
    public enum AutoFunctionType
    {
        Focus,
        Stigmation,
        Brightness,
        Contrast,
        Astigmatizm,
        Wobbler,
        AutoWobbler,
        StageMovement,
        LensAlignment,
        StigmatorCentering,
        ContrastBrightness,
        SourceTilt,
        PositionAlignment,
        AutoFocus = Focus,
        AutoStigmator = Stigmation,
        AutoLensAlignment = LensAlignment,
        AutoStigmatorCentering = StigmatorCentering
    }
}

namespace AutoFunctionLibrarySem.Interfaces.Settings
{
    public interface ISettings
    {
        AutoFunctionType Type { get; }

        void CopyFrom(ISettings settings);
    }

    public interface IAutoFocusSettings : ISettings
    {
        IReducedAreaLocation ReducedAreaLocation { get; }
    }

    public interface IAutoStigmatorSettings : ISettings
    {
        IReducedAreaLocation ReducedAreaLocation { get; }
    }

    public interface IAutoStigmatorCenteringSettings : ISettings
    {
        IReducedAreaLocation ReducedAreaLocation { get; }
    }

    public interface IAutoLensAlignmentSettings : ISettings
    {
        IReducedAreaLocation ReducedAreaLocation { get; }
    }

    /// <summary>The settings of a library function; those with a reduced area keep its place.</summary>
    [System.Runtime.Serialization.DataContract]
    public class Settings : IAutoFocusSettings, IAutoStigmatorSettings, IAutoStigmatorCenteringSettings, IAutoLensAlignmentSettings
    {
        public Settings(AutoFunctionType type)
        {
            Type = type;
            ReducedAreaLocation = new ReducedAreaLocation();
        }

        [System.Runtime.Serialization.DataMember]
        public AutoFunctionType Type { get; private set; }

        [System.Runtime.Serialization.DataMember]
        public ReducedAreaLocation ReducedAreaLocation { get; private set; }

        IReducedAreaLocation IAutoFocusSettings.ReducedAreaLocation => ReducedAreaLocation;
        IReducedAreaLocation IAutoStigmatorSettings.ReducedAreaLocation => ReducedAreaLocation;
        IReducedAreaLocation IAutoStigmatorCenteringSettings.ReducedAreaLocation => ReducedAreaLocation;
        IReducedAreaLocation IAutoLensAlignmentSettings.ReducedAreaLocation => ReducedAreaLocation;

        public void CopyFrom(ISettings settings)
        {
            var area = ((Settings)settings).ReducedAreaLocation;
            ReducedAreaLocation.Set(area.Left, area.Top, area.Right, area.Bottom);
        }
    }
}

namespace AutoFunctionLibrarySem.Interfaces
{
    public interface IAutoFunctionDescription
    {
        /// <summary>The kind of function, by name: Focus, Stigmator, StigmatorCentering, LensAlignment, ContrastBrightness, SourceTilt.</summary>
        string Type { get; }
        string ClassName { get; }
        string Description { get; }
        string Name { get; }
        string Owner { get; }
    }

    public interface IAutoFunction
    {
        ISettings Settings { get; }
    }
}

namespace AutoFunctionLibrarySem
{
    /// <summary>The library: the functions it offers on a microscope, made by name.</summary>
    public class AutoFunctionLibrary
    {
        class FunctionDescription : IAutoFunctionDescription
        {
            public string Type { get; set; }
            public string ClassName => Name;
            public string Description { get; set; }
            public string Name { get; set; }
            public string Owner => "AutoFunctionLibrarySem";
            public AutoFunctionType SettingsType { get; set; }
        }

        class AutoFunction : IAutoFunction
        {
            public ISettings Settings { get; set; }
        }

        static readonly List<FunctionDescription> functions = new List<FunctionDescription>
        {
            new FunctionDescription { Name = "AutoFocus", Type = "Focus", Description = "Focus", SettingsType = AutoFunctionType.AutoFocus },
            new FunctionDescription { Name = "AutoStigmator", Type = "Stigmator", Description = "Stigmation", SettingsType = AutoFunctionType.AutoStigmator },
            new FunctionDescription { Name = "AutoStigmatorCentering", Type = "StigmatorCentering", Description = "Stigmator centering", SettingsType = AutoFunctionType.AutoStigmatorCentering },
            new FunctionDescription { Name = "AutoLensAlignment", Type = "LensAlignment", Description = "Lens alignment", SettingsType = AutoFunctionType.AutoLensAlignment },
            new FunctionDescription { Name = "AutoContrastBrightness", Type = "ContrastBrightness", Description = "Contrast and brightness", SettingsType = AutoFunctionType.ContrastBrightness },
            new FunctionDescription { Name = "AutoSourceTilt", Type = "SourceTilt", Description = "Source tilt", SettingsType = AutoFunctionType.SourceTilt }
        };

        public AutoFunctionLibrary(IMicroscope microscope, IConnection connection, string localSettingsPath)
        {
        }

        public List<IAutoFunctionDescription> GetAutoFunctions() => functions.Cast<IAutoFunctionDescription>().ToList();

        public IAutoFunction CreateAutoFunction(string name) =>
            new AutoFunction { Settings = new Settings(functions.Single(f => f.Name == name).SettingsType) };
    }
}
