// Stand-in for the maker's image processing library (Common.SimpleImageProcessing).
using System.Drawing;

namespace Common.SimpleImageProcessing
{
    public static class ColorUtilities
    {
        /// <summary>Black on light colours and white on dark ones, by perceived brightness.</summary>
        public static Color DetermineTextColor(Color background) =>
            0.299 * background.R + 0.587 * background.G + 0.114 * background.B > 128 ? Color.Black : Color.White;
    }
}
