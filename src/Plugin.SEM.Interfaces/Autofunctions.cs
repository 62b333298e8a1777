namespace Plugin.SEM.Interfaces
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using AutoFunctionLibrarySem.Interfaces.Settings;
    using Plugin.SEM.Interfaces.Autofunctions;

    /// <summary>One autofunction step of a tile set: what runs, with which settings, when, and on which reduced area.</summary>
    public interface IAutofunctionDefinition
    {
        IAutofunctionDescription AutofunctionDescription { get; set; }
        ISettings Settings { get; }
        /// <summary>The step's name; a list tells its steps apart by it.</summary>
        string Name { get; }
        bool AlignSelected { get; set; }
        bool BriefSelected { get; set; }
        bool LocalSelected { get; set; }
        bool OnceSelected { get; set; }
        Guid? SelectedTilesListGuid { get; set; }
        /// <summary>The layer that shows the step's reduced area, if any.</summary>
        Guid? ReducedAreaGuid { get; set; }

        /// <summary>Takes the other step's choices and settings, and its reduced area when asked.</summary>
        void CopyFrom(IAutofunctionDefinition other, bool copyReducedAreas);

        /// <summary>Tells that the settings have changed.</summary>
        void NotifyChanged();
    }

    /// <summary>The thresholds by which the tiles of a stack are registered to each other.</summary>
    public interface IPositionAlignmentSettings : ISettings
    {
        double MaxInterRegistrationDifference { get; set; }
        double RegistrationMethodDifferenceThreshold { get; set; }
        double MinConfidenceThreshold { get; set; }
        double ElasticTransformationMaxThreshold { get; set; }
        int ImagesToTryRegisterBackwards { get; set; }
        double[] HFWsToUse { get; set; }
        bool PreferRegistrationRobustnessOverSpeed { get; set; }
        /// <summary>The size of the reference image that the tiles are registered to.</summary>
        Rendario.Applications.SAL.ScanResolution Resolution { get; set; }
        /// <summary>The dwell time of the reference image, in seconds.</summary>
        double DwellTime { get; set; }
    }

    /// <summary>An autofunction that can run on the microscope, with its settings.</summary>
    public interface IAutofunction
    {
        ISettings Settings { get; }
    }

    /// <summary>The outcome of an autofunction step that the acquisition engine ran on an energy level.</summary>
    public class AutofunctionResult
    {
    }

    /// <summary>The library function that a step runs, and the name the step is shown with.</summary>
    public class AutoFunctionInfo
    {
        public AutoFunctionInfo(string className, string displayName)
        {
            ClassName = className;
            DisplayName = displayName;
        }

        public string ClassName { get; }
        public string DisplayName { get; }
    }

    /// <summary>
    /// The autofunction steps that a tile set can take, by the library function they run. Where
    /// there are two, the first is for multi-energy jobs and the second for the others.
    /// </summary>
    public static class AutofunctionsHelper
    {
        public static readonly AutoFunctionInfo sourceTiltInfo = new AutoFunctionInfo("AutoSourceTilt", "Source Tilt");
        public static readonly AutoFunctionInfo sourceTiltMapsInfo = sourceTiltInfo;
        public static readonly AutoFunctionInfo contrastBrightnessInfo = new AutoFunctionInfo("AutoContrastBrightness", "Contrast/Brightness");
        public static readonly AutoFunctionInfo focusInfo = new AutoFunctionInfo("AutoFocus", "Focus");
        public static readonly AutoFunctionInfo focusMapsInfo = focusInfo;
        public static readonly AutoFunctionInfo lensAlignmentInfo = new AutoFunctionInfo("AutoLensAlignment", "Lens Alignment");
        public static readonly AutoFunctionInfo focusAfterLensAlignmentInfo = new AutoFunctionInfo("AutoFocus", "Focus after Lens Alignment");
        public static readonly AutoFunctionInfo focusAfterLensAlignmentMapsInfo = focusAfterLensAlignmentInfo;
        public static readonly AutoFunctionInfo stigmatorCenteringInfo = new AutoFunctionInfo("AutoStigmatorCentering", "Stigmator Centering");
        public static readonly AutoFunctionInfo stigmatorCenteringMapsInfo = stigmatorCenteringInfo;
        public static readonly AutoFunctionInfo stigmatorInfo = new AutoFunctionInfo("AutoStigmator", "Stigmator");
        public static readonly AutoFunctionInfo focusAfterStigmatorInfo = new AutoFunctionInfo("AutoFocus", "Focus after Stigmator");
        public static readonly AutoFunctionInfo focusAfterStigmatorMapsInfo = focusAfterStigmatorInfo;
        public static readonly AutoFunctionInfo roughPositionAlignmentInfo = new AutoFunctionInfo("PositionAlignment", "Rough Position Alignment");
        public static readonly AutoFunctionInfo finalContrastBrightnessInfo = new AutoFunctionInfo("AutoContrastBrightness", "Final Contrast/Brightness");
        public static readonly AutoFunctionInfo finalFocusInfo = new AutoFunctionInfo("AutoFocus", "Final Focus");
        public static readonly AutoFunctionInfo finalFocusMapsInfo = finalFocusInfo;
        public static readonly AutoFunctionInfo finePositionAlignmentInfo = new AutoFunctionInfo("PositionAlignment", "Fine Position Alignment");
        public static readonly AutoFunctionInfo positionAlignmentInfo = new AutoFunctionInfo("PositionAlignment", "Position Alignment");
    }

    public static class AutofunctionTypeExtensions
    {
        /// <summary>The image functions work on a square area; contrast and brightness and the position alignment do not.</summary>
        public static bool IsSquareAspectRatio(this AutofunctionType type) =>
            type != AutofunctionType.ContrastBrightness && type != AutofunctionType.PositionAlignment;
    }

    /// <summary>A list that tells its changes, and gives a copy of itself that is safe to go through while it changes.</summary>
    public class NotifyingList<T> : ObservableCollection<T>
    {
        private readonly object locker = new object();

        public void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                lock (locker)
                {
                    Add(item);
                }
            }
        }

        public List<T> ToSafeList()
        {
            lock (locker)
            {
                return this.ToList();
            }
        }
    }
}
