namespace Plugin.SEM.Interfaces
{
    using System;

    /// <summary>Whether a tile layer of a project is being processed.</summary>
    public interface ILayerProcessingStatus
    {
        Guid ProjectGuid { get; }
        Guid LayerGuid { get; }
        bool IsBeingProcessed { get; }
    }
}
