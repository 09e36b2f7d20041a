using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Reporting.WinForms;
using System.IO;
using System.Reflection;
using Iris.PTP.Core;
using Iris.PTP.DBHelper;
using System.Data.SqlClient;

namespace TEReportServer
{
    /// <summary>
    /// Form that displays a local report.
    /// </summary>
    public partial class FReportViewer : System.Windows.Forms.Form
    {
        public FReportViewer()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        public LocalReport ReportToDisplay {
            get { return this.reportViewer.LocalReport; }
        }

        /// <summary>
        /// Shows the report described by rp. Reset discards the report, data sources and parameters
        /// from any earlier call, so a reused form starts empty.
        /// </summary>
        public void SetReportProperties(ReportPropertiesBase rp)
        {
            this.Text = rp.ToString();

            reportViewer.Reset();
            reportViewer.SetDisplayMode(DisplayMode.PrintLayout);
            reportViewer.ZoomMode = ZoomMode.Percent;
            reportViewer.ZoomPercent = 100;

            // try to deactivate all the rendering extensions except PDF
            // every version of the control has different rendering extensions, so
            // a try-catch block is needed: this way, no exceptions are thrown
            // and all the rendering extensions are simply left visible.
            try
            {

                List<RenderingExtension> extensions = new List<RenderingExtension>(reportViewer.LocalReport.ListRenderingExtensions());

                foreach (RenderingExtension extension in extensions)
                {
                    if (extension.Visible && !extension.Name.Trim().Equals("PDF"))
                    {
                        // m_isVisible is a private field of the viewer library. If a viewer
                        // version lacks it, GetField returns null and SetValue throws, which the
                        // catch below absorbs.
                        extension.GetType().GetField("m_isVisible", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(extension, false);
                    }
                }
            }
            catch
            {
                // all the rendering extensions stay visible
            }

                reportViewer.LocalReport.DataSources.Add(rp.ReportDataSource());
                reportViewer.LocalReport.ReportEmbeddedResource = rp.FullReportName;
                // Parameters are set after ReportEmbeddedResource, because they are checked
                // against the parameters declared in that report definition.
                reportViewer.LocalReport.SetParameters(rp.ReportParameters());
                reportViewer.RefreshReport();
                   
        }

        /// <summary>
        /// Save the report to the specified path as a PDF
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public bool SaveToPDF(string path)
        {
            Microsoft.Reporting.WinForms.Warning[] warnings;
            string[] streamids;
            string mimeType;
            string encoding;
            string extension;

            bool returnVal = false;

            // Renders the whole report into memory before the file is touched, so a render failure
            // leaves any existing file in place. A null device info means default PDF settings,
            // and the warnings are not inspected.
            byte[] bytes = this.reportViewer.LocalReport.Render("PDF", null, out mimeType, out encoding, out extension, out streamids, out warnings);

            if (File.Exists(path))
                File.Delete(path);

            using (FileStream fs = new FileStream(path, FileMode.Create))
            {
                fs.Write(bytes, 0, bytes.Length);
                // This is only reached after a complete write. Any I/O or render exception
                // propagates instead of producing false.
                returnVal = true;
            }

            return returnVal;
        }
    }
}
