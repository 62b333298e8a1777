namespace Plugin.SEM.AmiraInteroperability
{
    /// <summary>How the 3D viewer shows a dataset.</summary>
    public enum DatasetStatus
    {
        /// <summary>Nothing to show, or its processing is held back.</summary>
        Stop,
        /// <summary>Being acquired.</summary>
        Run,
        /// <summary>Ready in the viewer.</summary>
        Ready,
        /// <summary>Processing in progress.</summary>
        Error
    }

    /// <summary>A tile set or an image as the 3D viewer places it: a box on the stage, its grid and its status.</summary>
    public class Dataset
    {
        /// <summary>Counted from 1; 0 is kept for other uses.</summary>
        public int Id { get; set; }
        public string Name { get; set; }
        public bool Is2d { get; set; }
        public BoxCenter BoxCenter { get; set; }
        public BoxSize BoxSize { get; set; }
        public double RotationAngle { get; set; }
        public uint Rows { get; set; }
        public uint Columns { get; set; }
        /// <summary>In percent.</summary>
        public double OverlapX { get; set; }
        public double OverlapY { get; set; }
        public uint NumberOfCuts { get; set; }
        public uint EnergyLevels { get; set; }
        public LiveAcquisition LiveAcquisition { get; set; }
        public DatasetStatus Status { get; set; }
        /// <summary>The folder of the final images, relative to the project; empty when there are none.</summary>
        public string FinalImages { get; set; }
    }

    /// <summary>In meters.</summary>
    public class BoxCenter
    {
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        public double CenterZ { get; set; }
    }

    /// <summary>In meters.</summary>
    public class BoxSize
    {
        public double SizeX { get; set; }
        public double SizeY { get; set; }
        public double SizeZ { get; set; }
    }

    /// <summary>What the viewer shows while the tile set is acquired.</summary>
    public class LiveAcquisition
    {
        public uint DisplayedEnergyLevel { get; set; }
        public string ImagesPath { get; set; }
        public uint TileColumn { get; set; }
        public uint TileRow { get; set; }
    }
}
