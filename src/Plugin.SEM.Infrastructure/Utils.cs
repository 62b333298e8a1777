namespace Plugin.SEM.Infrastructure
{
    using System;

    public static class Utils
    {
        /// <summary>True when the two differ by less than a millionth of the larger one.</summary>
        public static bool DoublesAreCloseEnough(this double a, double b) => Math.Abs(a - b) <= 1e-6 * Math.Max(Math.Abs(a), Math.Abs(b));

        /// <summary>True when two horizontal field widths in meters differ by less than a nanometer.</summary>
        public static bool AreHFWToUseTheSame(double hfw1, double hfw2) => Math.Abs(hfw1 - hfw2) < 1e-9;
    }

    public static class MathEx
    {
        public static double Deg2Rad(double degrees) => degrees * Math.PI / 180;

        /// <summary>The same angle within -180 to +180 degrees, e.g. 270 gives -90.</summary>
        public static double NormalizeAngleToRange_180plus180(double degrees)
        {
            var normalized = degrees % 360;
            return normalized > 180 ? normalized - 360 : normalized <= -180 ? normalized + 360 : normalized;
        }
    }

    public static class DirUtils
    {
        /// <summary>Creates the folder and those above it that are missing.</summary>
        public static void CreateDirectoryRecursively(string path) => System.IO.Directory.CreateDirectory(path);
    }

    public static class RangeComparer
    {
        /// <summary>Compares two values as equal when they differ by at most one percent of the second.</summary>
        public static int Compare(double value, double target) =>
            Math.Abs(value - target) <= Math.Abs(target) * 0.01 ? 0 : value.CompareTo(target);
    }
}
