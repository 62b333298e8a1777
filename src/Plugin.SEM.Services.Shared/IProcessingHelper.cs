namespace Plugin.SEM.Services.Shared
{
    using Maps.Plugins.Interfaces;
    using Plugin.SEM.Interfaces;

    /// <summary>What the processing needs of the project without the host's types beyond the layer.</summary>
    public interface IProcessingHelperNoExtDep
    {
        ISemSettingsServiceNoExtDep SemSettingsService { get; }

        ISemAcquisitionParametersNoExtDep GetTilesetParameters(ITileLayer tileLayer);
    }

    /// <summary>The project as the processing of its tile sets reaches it.</summary>
    public interface IProcessingHelper : IProcessingHelperNoExtDep
    {
    }
}
