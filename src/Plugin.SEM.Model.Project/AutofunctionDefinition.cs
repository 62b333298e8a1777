/*
 * Holds one autofunction step of a tile set as data-contract members kept through the BindableBase
 * store, with unset flags read as false. CopyFrom brings another step's choices into this one and
 * then raises a single change. AutofunctionDescription is a plain record of a library function.
 */
namespace Plugin.SEM.Model.Project
{
    using System;
    using System.Runtime.Serialization;
    using AutoFunctionLibrarySem.Interfaces.Settings;
    using Plugin.SEM.Infrastructure.Shared;
    using Plugin.SEM.Interfaces;
    using Plugin.SEM.Interfaces.Autofunctions;

    /// <summary>One autofunction step of a tile set.</summary>
    [DataContract]
    public class AutofunctionDefinition : BindableBase, IAutofunctionDefinition
    {
        [DataMember]
        public IAutofunctionDescription AutofunctionDescription { get => Get(); set => Set(value); }
        [DataMember]
        public ISettings Settings { get => Get(); set => Set(value); }
        [DataMember]
        public string Name { get => Get(); set => Set(value); }
        [DataMember]
        public bool AlignSelected { get => Get() ?? false; set => Set(value); }
        [DataMember]
        public bool BriefSelected { get => Get() ?? false; set => Set(value); }
        [DataMember]
        public bool LocalSelected { get => Get() ?? false; set => Set(value); }
        [DataMember]
        public bool OnceSelected { get => Get() ?? false; set => Set(value); }
        [DataMember]
        public Guid? SelectedTilesListGuid { get => Get(); set => Set(value); }
        [DataMember]
        public Guid? ReducedAreaGuid { get => Get(); set => Set(value); }

        /// <summary>
        /// Name and AutofunctionDescription are not copied. When copyReducedAreas is false, this
        /// step keeps its own ReducedAreaGuid.
        /// </summary>
        public void CopyFrom(IAutofunctionDefinition other, bool copyReducedAreas)
        {
            AlignSelected = other.AlignSelected;
            BriefSelected = other.BriefSelected;
            LocalSelected = other.LocalSelected;
            OnceSelected = other.OnceSelected;
            SelectedTilesListGuid = other.SelectedTilesListGuid;
            // Values are copied into the existing Settings object rather than replacing it, so
            // Settings must already be set on this step.
            Settings.CopyFrom(other.Settings);
            if (copyReducedAreas)
            {
                ReducedAreaGuid = other.ReducedAreaGuid;
            }
            // Settings changes in place without a Set call. This single notification is what tells
            // listeners the step has changed.
            NotifyChanged();
        }

        public void NotifyChanged() => OnPropertyChanged(nameof(Settings));
    }

    /// <summary>A function that the autofunction library offers, as the plug-in names it.</summary>
    [DataContract]
    public class AutofunctionDescription : IAutofunctionDescription
    {
        [DataMember]
        public AutofunctionType Type { get; set; }
        [DataMember]
        public string ClassName { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Owner { get; set; }
    }
}
