namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    using System.Globalization;
    using global::Plugin.SEM.Interfaces;
    using Maps.Plugins.Interfaces;

    /// <summary>The 3D viewer's info files, which place an image as a slice of a stack.</summary>
    public static class AmiraHelper
    {
        /// <summary>
        /// A stacked slices info file with one slice: the image's file name at the depth of the
        /// cuts, with the tile's pixel size, all in micrometers.
        /// </summary>
        public static string CreateInfoFileContent(ITileLayer tileLayer, ISemAcquisitionParameters parameters, string imageFileName,
            Rendario.Pair<int> tileCoordinates, double totalDepthOfCuts, int cutIndex)
        {
            var culture = CultureInfo.InvariantCulture;
            double pixelWidth = tileLayer.TileHfw.Meters * 1e6 / parameters.ScanResolution.Width;
            double pixelHeight = tileLayer.TileVfw.Meters * 1e6 / parameters.ScanResolution.Height;
            return "# Amira Stacked Slices\n\n" +
                   $"# tile {tileCoordinates.X},{tileCoordinates.Y} of cut {cutIndex}\n" +
                   "pixelsize " + pixelWidth.ToString(culture) + " " + pixelHeight.ToString(culture) + "\n\n" +
                   imageFileName + " " + (totalDepthOfCuts * 1e6).ToString(culture);
        }
    }
}
