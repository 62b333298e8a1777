// Stand-in for the acquisition engine's processing types (Rendario.Applications.Perseus.Plugin.SEM.MEAProcessing):
// what a tile set's processing is set up with, and the tasks made from it. Built with the plug-in,
// because they name its data storage.
using BraroTec.ProcessingService.TaskDefinitions;
using Plugin.SEM.Datastructures.Enums;
using Plugin.SEM.Infrastructure;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEAProcessing
{
    /// <summary>The tile set whose processing is set up.</summary>
    public class TilesetParameters
    {
        public string Name { get; set; }
    }

    /// <summary>The folder layout the processing writes in.</summary>
    public class TilesetProcessingOptions
    {
        public VsVersion VsVersion { get; set; }
    }

    /// <summary>A tile set's processing set-up: the tile set, its options and where its data is stored.</summary>
    public class ProcessingParametersHolder
    {
        public TilesetParameters TilesetParameters { get; set; }
        public TilesetProcessingOptions TilesetProcessingOptions { get; set; }
        public DataStorageSettings DataStorage { get; set; }
    }

    public static class ProcessingTaskCreator
    {
        /// <summary>The task that removes a tile set's processing data from the given folders.</summary>
        public static TaskParameters CreateTilesetCleanUpTask(ProcessingParametersHolder parameters, string hybridLdmFileDirectoryPath,
            string liveTrackingDirectoryPath, string processedDirectoryPath) => new TilesetCleanUpTaskParameters
        {
            HybridLdmFileDirectoryPath = hybridLdmFileDirectoryPath,
            LiveTrackingDirectoryPath = liveTrackingDirectoryPath,
            ProcessedDirectoryPath = processedDirectoryPath
        };
    }
}
