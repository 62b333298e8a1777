// Stand-in for the maker's image processing library (Common.SimpleImageProcessing): label colours,
// images read and written through System.Drawing, and INI metadata.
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

namespace Common.SimpleImageProcessing
{
    using System;
    using System.Collections.Generic;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using Rendario.Imaging;
    using Rendario.Imaging.RawImage;

    /// <summary>Images read and written through System.Drawing; an image's context is its description tag.</summary>
    public static class ImageIO
    {
        const int ImageDescriptionTag = 270;

        public static AdornedImage Load(string fileName)
        {
            using (var bitmap = new Bitmap(fileName))
            {
                var image = new GrayImage(bitmap.Width, bitmap.Height, 8);
                for (int y = 0; y < bitmap.Height; y++)
                {
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        var pixel = bitmap.GetPixel(x, y);
                        image.Pixels[y * bitmap.Width + x] = (ushort)((pixel.R + pixel.G + pixel.B) / 3);
                    }
                }
                var description = bitmap.PropertyIdList.Contains(ImageDescriptionTag)
                    ? System.Text.Encoding.UTF8.GetString(bitmap.GetPropertyItem(ImageDescriptionTag).Value).TrimEnd('\0')
                    : null;
                return new AdornedImage(image, null, null, description);
            }
        }

        /// <summary>Saves the image in the format that the file's extension names (TIFF when it names none known).</summary>
        public static void Save(AdornedImage image, string fileName)
        {
            var extension = Path.GetExtension(fileName).ToLowerInvariant();
            var format = extension == ".jpg" || extension == ".jpeg" ? ImageFormat.Jpeg : extension == ".png" ? ImageFormat.Png : ImageFormat.Tiff;
            using (var bitmap = Rendario.Imaging.RawImage.Export.ExportExtensions.ToBitmap(image.Image))
            {
                bitmap.Save(fileName, format);
            }
        }
    }

    /// <summary>Metadata as sections of keys and values, read from INI text.</summary>
    public class MetaData
    {
        readonly Dictionary<string, Dictionary<string, string>> sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public static MetaData CreateFromStringINI(string text)
        {
            var metaData = new MetaData();
            Dictionary<string, string> section = null;
            foreach (var line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = metaData.sections[line.Substring(1, line.Length - 2)] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                else if (section != null && line.Contains("="))
                {
                    int separator = line.IndexOf('=');
                    section[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }
            return metaData;
        }

        public bool TryGetItemString(string section, string key, out string value)
        {
            value = null;
            return sections.TryGetValue(section, out var items) && items.TryGetValue(key, out value);
        }
    }
}
