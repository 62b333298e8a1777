// Stand-in for the acquisition engine that runs jobs on the instrument
// (Rendario.Applications.Perseus.Plugin.SEM.MEA*): scripted scanning, off unless a script is set.
// Built with the plug-in, because the scripts reach the plug-in's project helper.
using System;
using Rendario.Applications.SAL.Imaging;
using Plugin.SEM.Interfaces;
using Rendario.Imaging;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA.Helpers
{
    public static class PythonScanning
    {
        public enum ScanSequence
        {
            Sequential,
            ParallelWhileSaving
        }

        public static bool Enabled { get; set; }

        /// <summary>The project helper that the scripts reach: the one made last.</summary>
        public static ISemProjectHelper SemProjectHelper { get; set; }

        public static ScanSequence Sequence { get; set; }

        /// <summary>The script's grab; with no script set, no image.</summary>
        public static Func<ImageGrabSettings, AdornedImage> Grab { get; set; }

        public static event Action<ImageGrabSettings> ImageGrabbing;

        public static event Action<string> ImageSaved;

        /// <summary>The stand-in is configured through its properties; there is no file to read again.</summary>
        public static void ReadConfiguration()
        {
        }

        public static AdornedImage GrabImage(ImageGrabSettings settings) => Grab?.Invoke(settings);

        public static void BeforeImageGrabbed(ImageGrabSettings settings) => ImageGrabbing?.Invoke(settings);

        public static void AfterImageSaved(string path) => ImageSaved?.Invoke(path);
    }
}
