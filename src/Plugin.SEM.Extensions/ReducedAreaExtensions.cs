namespace Plugin.SEM.Extensions
{
    using System.Windows;
    using Plugin.SEM.Interfaces;

    public static class ReducedAreaExtensions
    {
        /// <summary>The reduced area as a rectangle of fractions of the full field.</summary>
        public static Rect ToWindowsRect(this IReducedAreaLoc location) =>
            new Rect(new Point(location.Left, location.Top), new Point(location.Right, location.Bottom));
    }
}
