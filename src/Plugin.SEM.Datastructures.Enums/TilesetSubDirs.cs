namespace Plugin.SEM.Datastructures.Enums
{
    /// <summary>The sub folders of a tile set's data folder.</summary>
    public enum TilesetSubDirs
    {
        Raws,
        FinalImages,
        Processed,
        LiveMode,
        Tiles,
        ProcessedHybrid,
        ProcessedHybridInLambda,
        OverviewImageDir,
        Image,
        AmiraInfoFiles,
        VsData
    }

    /// <summary>The version of the volume workflow whose folder layout a path is asked for.</summary>
    public enum VsVersion
    {
        NotSpecified,
        V2,
        v2_8,
        V4,
        Vs15
    }
}
