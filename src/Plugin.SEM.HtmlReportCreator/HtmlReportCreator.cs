/*
 * Renders an HtmlReport as one HTML5 file. It builds the head and body as XML, has each element
 * render itself against the report's folder, and then writes the result after a doctype line.
 */
namespace Plugin.SEM.HtmlReportCreator
{
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using Plugin.SEM.HtmlReportCreator.Datastructure;

    public static class HtmlReportCreator
    {
        /// <summary>Writes the report as one HTML file at the path, its folder created as needed.</summary>
        public static void CreateReport(HtmlReport report, string path, bool createSubdirectories)
        {
            // Elements get the full folder, so images copied to images/ land beside the file even
            // when the path is relative.
            var directory = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(directory);
            var html = new XElement("html",
                new XElement("head", new XElement("meta", new XAttribute("charset", "utf-8")), new XElement("title", report.Title)),
                new XElement("body", new XElement("h1", report.Heading), report.Elements.Select(x => x.ToHtml(directory))));
            // XElement.ToString indents the markup, and WriteAllText overwrites any earlier
            // report.
            File.WriteAllText(path, "<!DOCTYPE html>\n" + html);
        }
    }
}
