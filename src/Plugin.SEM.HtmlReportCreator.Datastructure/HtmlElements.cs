namespace Plugin.SEM.HtmlReportCreator.Datastructure
{
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>A part of an HTML report; it is written for the report's folder, where its files go.</summary>
    public interface IHtmlElement
    {
        XNode ToHtml(string reportDirectory);
    }

    /// <summary>A piece of plain text.</summary>
    public class HtmlText : IHtmlElement
    {
        /// <summary>A value that is not known.</summary>
        public static HtmlText NA => new HtmlText("N/A");

        private readonly string text;

        public HtmlText(string text)
        {
            this.text = text;
        }

        public XNode ToHtml(string reportDirectory) => new XText(text ?? string.Empty);

        public override string ToString() => text;
    }

    public class HtmlLink : IHtmlElement
    {
        private readonly string url;
        private readonly string text;

        public HtmlLink(string url, string text)
        {
            this.url = url;
            this.text = text;
        }

        public XNode ToHtml(string reportDirectory) => new XElement("a", new XAttribute("href", url), text);
    }

    /// <summary>
    /// An image file; with sub directories it is copied to the report's images folder and
    /// referenced there, else it is referenced where it is. A file that is not there shows nothing.
    /// </summary>
    public class HtmlImage : IHtmlElement
    {
        private readonly string path;
        private readonly bool copyToReport;
        private readonly XAttribute[] attributes;

        public HtmlImage(string path, bool createSubdirectories, params XAttribute[] attributes)
        {
            this.path = path;
            this.copyToReport = createSubdirectories;
            this.attributes = attributes;
        }

        public XNode ToHtml(string reportDirectory)
        {
            if (!File.Exists(path))
            {
                return new XText(string.Empty);
            }
            string source = "file://" + path;
            if (copyToReport)
            {
                var imagesDirectory = Directory.CreateDirectory(Path.Combine(reportDirectory, "images"));
                File.Copy(path, Path.Combine(imagesDirectory.FullName, Path.GetFileName(path)), true);
                source = "images/" + Path.GetFileName(path);
            }
            return new XElement("img", new XAttribute("src", source), attributes);
        }
    }

    /// <summary>Rows of a name and its value; a separator row parts groups of rows.</summary>
    public class HtmlDataGrid : IHtmlElement, IEnumerable<KeyValuePair<string, IHtmlElement>>
    {
        /// <summary>A row that parts the rows before it from those after it.</summary>
        public static KeyValuePair<string, IHtmlElement> Separator => default(KeyValuePair<string, IHtmlElement>);

        private readonly List<KeyValuePair<string, IHtmlElement>> rows = new List<KeyValuePair<string, IHtmlElement>>();
        private readonly string title;
        private readonly XAttribute[] attributes;

        public HtmlDataGrid(string title = null, params XAttribute[] attributes)
        {
            this.title = title;
            this.attributes = attributes;
        }

        public void Add(string name, IHtmlElement value) => rows.Add(new KeyValuePair<string, IHtmlElement>(name, value ?? HtmlText.NA));

        public void Add(string name, string value) => Add(name, string.IsNullOrEmpty(value) ? HtmlText.NA : new HtmlText(value));

        public void Add(KeyValuePair<string, IHtmlElement> row) => rows.Add(row);

        public XNode ToHtml(string reportDirectory) => new XElement("table", new XAttribute("class", "grid"), attributes,
            title == null ? null : new XElement("caption", title),
            rows.Select(row => row.Key == null
                ? new XElement("tr", new XAttribute("class", "separator"), new XElement("td", new XAttribute("colspan", 2)))
                : new XElement("tr", new XElement("th", row.Key), new XElement("td", row.Value.ToHtml(reportDirectory)))));

        public IEnumerator<KeyValuePair<string, IHtmlElement>> GetEnumerator() => rows.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum HtmlSectionInnerLayout
    {
        MultiRow,
        SingleColumn
    }

    /// <summary>A titled part of a report that holds other elements, laid out in rows or in one column.</summary>
    public class HtmlSection : IHtmlElement
    {
        private readonly List<IHtmlElement> elements = new List<IHtmlElement>();
        private readonly string title;
        private readonly HtmlSectionInnerLayout? layout;
        private readonly string cssClass;
        private readonly int? columns;
        private readonly XAttribute[] attributes;

        public HtmlSection(string title, HtmlSectionInnerLayout? layout, string cssClass = null, int? columns = null, params XAttribute[] attributes)
        {
            this.title = title;
            this.layout = layout;
            this.cssClass = cssClass;
            this.columns = columns;
            this.attributes = attributes;
        }

        public void AddElement(IHtmlElement element) => elements.Add(element);

        public XNode ToHtml(string reportDirectory) => new XElement("section",
            new XAttribute("class", string.Join(" ", new[] { cssClass, layout?.ToString() }.Where(x => x != null))),
            columns == null ? null : new XAttribute("style", $"column-count: {columns};"), attributes,
            title == null ? null : new XElement("h2", title),
            elements.Select(x => x.ToHtml(reportDirectory)));
    }

    /// <summary>A whole report: its title, its heading and its sections.</summary>
    public class HtmlReport
    {
        public HtmlReport(string title, string heading)
        {
            Title = title;
            Heading = heading;
        }

        public string Title { get; }
        public string Heading { get; }
        public List<IHtmlElement> Elements { get; } = new List<IHtmlElement>();

        public void AddElement(IHtmlElement element) => Elements.Add(element);
    }
}
