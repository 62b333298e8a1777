namespace Plugin.SEM.Model.Project
{
    using System;
    using AutoFunctionLibrarySem.Interfaces.Settings;
    using Plugin.SEM.Infrastructure.Shared;
    using Plugin.SEM.Interfaces;
    using Plugin.SEM.Interfaces.Autofunctions;

    /// <summary>One autofunction step of a tile set.</summary>
    public class AutofunctionDefinition : BindableBase, IAutofunctionDefinition
    {
        public IAutofunctionDescription AutofunctionDescription { get => Get(); set => Set(value); }
        public ISettings Settings { get => Get(); set => Set(value); }
        public string Name { get => Get(); set => Set(value); }
        public bool AlignSelected { get => Get() ?? false; set => Set(value); }
        public bool BriefSelected { get => Get() ?? false; set => Set(value); }
        public bool LocalSelected { get => Get() ?? false; set => Set(value); }
        public bool OnceSelected { get => Get() ?? false; set => Set(value); }
        public Guid? SelectedTilesListGuid { get => Get(); set => Set(value); }
        public Guid? ReducedAreaGuid { get => Get(); set => Set(value); }

        public void CopyFrom(IAutofunctionDefinition other, bool copyReducedAreas)
        {
            AlignSelected = other.AlignSelected;
            BriefSelected = other.BriefSelected;
            LocalSelected = other.LocalSelected;
            OnceSelected = other.OnceSelected;
            SelectedTilesListGuid = other.SelectedTilesListGuid;
            Settings.CopyFrom(other.Settings);
            if (copyReducedAreas)
            {
                ReducedAreaGuid = other.ReducedAreaGuid;
            }
            NotifyChanged();
        }

        public void NotifyChanged() => OnPropertyChanged(nameof(Settings));
    }

    /// <summary>A function that the autofunction library offers, as the plug-in names it.</summary>
    public class AutofunctionDescription : IAutofunctionDescription
    {
        public AutofunctionType Type { get; set; }
        public string ClassName { get; set; }
        public string Description { get; set; }
        public string Name { get; set; }
        public string Owner { get; set; }
    }
}
