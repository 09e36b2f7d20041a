// Stand-in for the Microsoft.Reporting.WinForms LocalReport, which is not served here. It reads the
// report parameters and data set fields of an embedded report definition and renders the same text
// for the screen, a PDF of plain text pages, and EMF pages that carry the text as glyph outlines.
// See README.md.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.Reporting.WinForms
{
    public delegate Stream CreateStreamCallback(string name, string extension, Encoding encoding, string mimeType, bool willSeek);

    public class Warning
    {
    }

    public class ReportParameter
    {
        internal readonly string Name;
        internal readonly string Value;

        public ReportParameter(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }

    public class ReportDataSource
    {
        internal readonly string Name;
        internal readonly object Value;

        public ReportDataSource(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }

    public class RenderingExtension
    {
        private bool m_isVisible = true;

        internal RenderingExtension(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public bool Visible { get { return m_isVisible; } }
    }

    public class ReportPageSettings
    {
        public PaperSize PaperSize { get; internal set; }
        public Margins Margins { get; internal set; }
    }

    public class LocalReport
    {
        private const int LineWidth = 100;
        private const double FontPoints = 9, LinePoints = 12;

        private readonly List<ReportParameter> _parameters = new List<ReportParameter>();
        private readonly RenderingExtension[] _extensions = { new RenderingExtension("Excel"), new RenderingExtension("PDF"), new RenderingExtension("Word"), new RenderingExtension("Image") };
        private XDocument _definition;
        private string _resource;

        public LocalReport()
        {
            DataSources = new List<ReportDataSource>();
        }

        public IList<ReportDataSource> DataSources { get; private set; }

        /// <summary>
        /// The definition is read from the assembly that sets the name.
        /// </summary>
        public string ReportEmbeddedResource
        {
            get { return _resource; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                using (var stream = Assembly.GetCallingAssembly().GetManifestResourceStream(value))
                {
                    if (stream == null)
                        throw new ArgumentException("The report definition " + value + " is not embedded in the calling assembly.");
                    _definition = XDocument.Load(stream);
                }
                _resource = value;
            }
        }

        /// <summary>
        /// This stub returns a fixed four extensions, all visible; the real LocalReport lists the
        /// renderers actually available.
        /// </summary>
        public RenderingExtension[] ListRenderingExtensions()
        {
            return _extensions;
        }

        public ReportPageSettings GetDefaultPageSettings()
        {
            // This stub always gives Letter paper with quarter-inch margins; the real method takes
            // page size and margins from the report definition.
            return new ReportPageSettings { PaperSize = new PaperSize("Letter", 850, 1100), Margins = new Margins(25, 25, 25, 25) };
        }

        public void SetParameters(IEnumerable<ReportParameter> parameters)
        {
            foreach (var parameter in parameters)
            {
                if (!Elements("ReportParameter").Any(e => (string)e.Attribute("Name") == parameter.Name))
                    throw new ArgumentException("The report parameter '" + parameter.Name + "' is not defined in this report.");
                _parameters.RemoveAll(p => p.Name == parameter.Name);
                _parameters.Add(parameter);
            }
        }

        public byte[] Render(string format, string deviceInfo, out string mimeType, out string encoding, out string fileNameExtension, out string[] streams, out Warning[] warnings)
        {
            // This stub renders only PDF and ignores deviceInfo, using a fixed 8.5 by 11 inch page
            // with half-inch margins. The real method also renders Excel, Word and Image and
            // honours deviceInfo.
            if (format != "PDF")
                throw new NotSupportedException("The stand-in renders PDF here, not " + format + ".");
            mimeType = "application/pdf";
            encoding = null;
            fileNameExtension = "pdf";
            streams = new string[0];
            warnings = new Warning[0];
            return PdfWriter.Write(Paginate(11, 0.5, 0.5), 8.5, 11, 0.5, 0.5, FontPoints, LinePoints);
        }

        public void Render(string format, string deviceInfo, CreateStreamCallback createStream, out Warning[] warnings)
        {
            var info = XElement.Parse(deviceInfo);
            // This stub accepts only the EMF image format; the real renderer also takes other
            // OutputFormat values, such as TIFF.
            if (format != "Image" || (string)info.Element("OutputFormat") != "EMF")
                throw new NotSupportedException("The stand-in renders EMF images here, not " + format + ".");
            Func<string, double> inches = name => double.Parse(((string)info.Element(name)).Replace("in", string.Empty), CultureInfo.InvariantCulture);
            double width = inches("PageWidth"), height = inches("PageHeight"), top = inches("MarginTop"), left = inches("MarginLeft");

            var pages = Paginate(height, top, inches("MarginBottom"));
            for (int i = 0; i < pages.Count; i++)
            {
                var emf = EmfWriter.Write(pages[i], width, height, left, top, FontPoints, LinePoints);
                createStream("page" + (i + 1), "emf", null, "image/emf", true).Write(emf, 0, emf.Length);
            }
            warnings = new Warning[0];
        }

        /// <summary>
        /// Each parameter's value, then a line per data row with the values of the data set fields.
        /// </summary>
        internal List<string> RenderLines()
        {
            if (_definition == null)
                throw new InvalidOperationException("The report definition has not been specified.");

            var lines = _parameters.Select(p => p.Value ?? string.Empty).ToList();
            foreach (var source in DataSources)
            {
                var dataSet = Elements("DataSet").FirstOrDefault(e => (string)e.Attribute("Name") == source.Name);
                if (dataSet == null)
                    throw new ArgumentException("The report has no data set named '" + source.Name + "'.");
                var fields = dataSet.Descendants().Where(e => e.Name.LocalName == "DataField").Select(e => e.Value).ToList();
                foreach (var row in (IEnumerable)source.Value)
                    lines.Add(string.Join("  ", fields.Select(f => Format(row.GetType().GetProperty(f).GetValue(row, null)))));
            }
            return lines;
        }

        private IEnumerable<XElement> Elements(string localName)
        {
            return _definition == null ? Enumerable.Empty<XElement>() : _definition.Descendants().Where(e => e.Name.LocalName == localName);
        }

        private static string Format(object value)
        {
            return value is DateTime ? ((DateTime)value).ToShortDateString() : Convert.ToString(value);
        }

        /// <summary>
        /// The rendered lines, wrapped at spaces to the line width, in pages of the given height.
        /// </summary>
        private List<List<string>> Paginate(double height, double top, double bottom)
        {
            int perPage = Math.Max(1, (int)((height - top - bottom) * 72 / LinePoints));
            var pages = new List<List<string>> { new List<string>() };
            foreach (var line in RenderLines())
            {
                var rest = line;
                do
                {
                    var cut = rest.Length <= LineWidth ? rest.Length : rest.LastIndexOf(' ', LineWidth);
                    if (cut <= 0)
                        cut = Math.Min(rest.Length, LineWidth);
                    if (pages[pages.Count - 1].Count == perPage)
                        pages.Add(new List<string>());
                    pages[pages.Count - 1].Add(rest.Substring(0, cut));
                    rest = rest.Substring(cut).TrimStart();
                }
                while (rest.Length > 0);
            }
            return pages;
        }
    }
}
