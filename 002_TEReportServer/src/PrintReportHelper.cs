/*
 * Prints a LocalReport by first rendering every page into an EMF image held in memory, then
 * drawing those images one by one through a PrintDocument. PrintLocalReport builds the page
 * settings from the report, calls Export to fill _streams, and then calls Print. Print raises
 * PrintPage once per page, and each call advances _currentPageIndex. The streams stay in memory
 * until Dispose closes them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using Microsoft.Reporting.WinForms;

namespace TEReportServer
{
    /// <summary>
    /// Helper class (adapted from http://msdn.microsoft.com/en-us/library/ms252091.aspx) to print a LocalReport object
    /// </summary>
    public class PrintReportHelper : IDisposable
    {
        /// <summary>
        /// Index of the next page image to draw. Print resets it to 0 before each print job.
        /// </summary>
        private int _currentPageIndex;

        /// <summary>
        /// One MemoryStream per rendered page, in page order. Export replaces the list, and Dispose
        /// closes and clears it.
        /// </summary>
        private IList<Stream> _streams;

        private String _documentName = string.Empty;

        /// <summary>
        /// Stays null when the report gives no default page settings. Export then uses the fixed
        /// 8.5 by 11 inch layout.
        /// </summary>
        private PageSettings _pageSettings;
        
        /// <summary>
        /// The renderer calls this once for each page it produces. The name, encoding and MIME type
        /// are ignored, and each page goes into a new in-memory stream.
        /// </summary>
        private Stream CreateStream(string name, string fileNameExtension, Encoding encoding, string mimeType, bool willSeek)
        {
            Stream stream = new MemoryStream();
            _streams.Add(stream);
            return stream;
        }

        private void Export(LocalReport report)
        {
            string deviceInfo = string.Empty;
            Warning[] warnings;

            if (_pageSettings == null)
            {
                // Use default device info.
                deviceInfo =
                    @"<DeviceInfo>
                    <OutputFormat>EMF</OutputFormat>
                    <PageWidth>8.5in</PageWidth>
                    <PageHeight>11in</PageHeight>
                    <MarginTop>0.25in</MarginTop>
                    <MarginLeft>0.25in</MarginLeft>
                    <MarginRight>0.25in</MarginRight>
                    <MarginBottom>0.25in</MarginBottom>
                </DeviceInfo>";
            }
            else
            {
                // Build a device info based on the page settings.
                PaperSize paperSize = _pageSettings.PaperSize;
                // PaperSize and Margins are in hundredths of an inch, and ToInches converts them
                // for the device info.
                Margins margins = _pageSettings.Margins;
                // The device info string defines the page range to print as well as the size of the page.
                // See http://msdn2.microsoft.com/en-us/library/ms155397.aspx for the
                // full list of settings.
                deviceInfo = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "<DeviceInfo><OutputFormat>EMF</OutputFormat><PageWidth>{0}</PageWidth><PageHeight>{1}</PageHeight><MarginTop>{2}</MarginTop><MarginLeft>{3}</MarginLeft><MarginRight>{4}</MarginRight><MarginBottom>{5}</MarginBottom></DeviceInfo>",
                    ToInches(paperSize.Width), ToInches(paperSize.Height),
                    ToInches(margins.Top), ToInches(margins.Left), ToInches(margins.Right), ToInches(margins.Bottom));
            }

            _streams = new List<Stream>();
            // Rendering to "Image" with OutputFormat EMF calls CreateStream once per page. The
            // streams are then rewound so that Metafile reads each one from its start.
            report.Render("Image", deviceInfo, CreateStream, out warnings);
            foreach (Stream stream in _streams)
                stream.Position = 0;
        }

        static string ToInches(int hundredthsOfInch)
        {
            // 850 hundredths become "8.5in". The invariant culture keeps the decimal point as '.',
            // whatever the machine's locale.
            double inches = hundredthsOfInch / 100.0;
            return inches.ToString(System.Globalization.CultureInfo.InvariantCulture) + "in";
        }

        private void PrintPage(object sender, PrintPageEventArgs ev)
        {
            // Reads the image of the current page. The stream has to be positioned at its start,
            // which Export ensures.
            Metafile pageImage = new Metafile(_streams[_currentPageIndex]);

            // Adjust rendering area for the printer margin.
            Rectangle adjustedRect = new Rectangle(
                ev.PageBounds.Left - (int)ev.PageSettings.HardMarginX,
                ev.PageBounds.Top - (int)ev.PageSettings.HardMarginY,
                ev.PageBounds.Width,
                ev.PageBounds.Height);

            // Draw a white background using page size.
            ev.Graphics.FillRectangle(Brushes.White, adjustedRect);

            // The rectangle is moved back by the printer's hard margins because the Graphics
            // origin lies at the printable area, so the EMF margins alone set where content
            // appears.
            ev.Graphics.DrawImage(pageImage, adjustedRect);
            pageImage.Dispose();

            _currentPageIndex++;
            // The PrintDocument keeps raising PrintPage until this becomes false after the last
            // stream.
            ev.HasMorePages = (_currentPageIndex < _streams.Count);
        }

        private void Print(string printerName)
        {
            // Export must have run first and produced at least one page.
            if (_streams == null || _streams.Count == 0)
                throw new Exception("Error: no stream to print.");

            using (PrintDocument printDoc = new PrintDocument())
            {
                printDoc.DocumentName = _documentName;

                if (!string.IsNullOrEmpty(printerName))
                    printDoc.PrinterSettings.PrinterName = printerName;

                // IsValid is false when the named printer, or the default one if no name is given,
                // cannot be found.
                if (!printDoc.PrinterSettings.IsValid)
                    throw new Exception("Error: cannot find the default printer.");
                else
                {
                    printDoc.PrintPage += new PrintPageEventHandler(PrintPage);
                    _currentPageIndex = 0;
                    printDoc.Print();
                }
            }
        }

        /// <summary>
        /// Print the supplied report to the default printer
        /// </summary>
        /// <param name="report"></param>
        /// <param name="printerName">if null or empty, print to default printer</param>

        public void PrintLocalReport(LocalReport report, String printerName, String documentName)
        {
                // When this returns null, _pageSettings keeps any earlier value and Export falls
                // back to its defaults only if that value is null.
                ReportPageSettings settings = report.GetDefaultPageSettings();

                if (settings != null)
                {
                    _pageSettings = new PageSettings();
                    _pageSettings.PaperSize = settings.PaperSize;
                    _pageSettings.Margins = settings.Margins;
                }

                _documentName = documentName;

                // Rendering must finish before printing, because PrintPage reads the streams that
                // Export fills.
                Export(report);
                Print(printerName);
        }

        public void Dispose()
        {
            if (_streams != null)
            {
                foreach (Stream stream in _streams)
                    stream.Close();

                _streams = null;
            }
        }


    }
}
