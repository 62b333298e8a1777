namespace Plugin.SEM.AmiraInteroperability
{
    using System.Collections.Generic;
    using System.IO;
    using System.Xml.Serialization;

    /// <summary>The application that wrote a project description.</summary>
    public enum ApplicationId
    {
        MAPS
    }

    /// <summary>A project as the 3D viewer reads it: its datasets, the viewer's turn and the spacing of the cuts.</summary>
    public class EMProject
    {
        public string ApplicationName { get; set; }
        public string ApplicationVersion { get; set; }
        public ApplicationId ApplicationId { get; set; }
        public string ProjectName { get; set; }
        /// <summary>In radians.</summary>
        public double ViewerRotation { get; set; }
        /// <summary>In meters.</summary>
        public double ZCutSpacing { get; set; }
        public List<Dataset> Datasets { get; set; } = new List<Dataset>();
    }

    public static class AmiraInteroperability
    {
        /// <summary>Writes the project description as XML; true once it is written.</summary>
        public static bool SaveProjectInfo(string path, EMProject project)
        {
            using (var stream = File.Create(path))
            {
                new XmlSerializer(typeof(EMProject)).Serialize(stream, project);
            }
            return true;
        }
    }
}
