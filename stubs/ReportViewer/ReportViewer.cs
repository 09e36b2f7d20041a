// Stand-in for the Microsoft.Reporting.WinForms report viewer, which is not served here: a plain
// control that shows the text the stand-in LocalReport renders. See README.md.
using System;
using System.Windows.Forms;

namespace Microsoft.Reporting.WinForms
{
    public enum DisplayMode { Normal, PrintLayout }

    public enum ZoomMode { FullPage, PageWidth, Percent }

    public class ReportViewer : UserControl
    {
        private readonly Label _page = new Label { AutoSize = true };

        public ReportViewer()
        {
            AutoScroll = true;
            Controls.Add(_page);
            LocalReport = new LocalReport();
        }

        public bool ShowBackButton { get; set; }
        public bool ShowFindControls { get; set; }
        public bool ShowRefreshButton { get; set; }
        public bool ShowStopButton { get; set; }
        public ZoomMode ZoomMode { get; set; }
        public int ZoomPercent { get; set; }
        public LocalReport LocalReport { get; private set; }

        /// <summary>
        /// The stand-in has one layout, the rendered text.
        /// </summary>
        public void SetDisplayMode(DisplayMode mode)
        {
        }

        /// <summary>
        /// Drops the report, its data sources and parameters.
        /// </summary>
        public void Reset()
        {
            LocalReport = new LocalReport();
            _page.Text = string.Empty;
        }

        public void RefreshReport()
        {
            _page.Text = string.Join(Environment.NewLine, LocalReport.RenderLines());
        }
    }
}
