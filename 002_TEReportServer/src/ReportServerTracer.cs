using System;
using System.Diagnostics;

namespace TEReportServer
{
    /// <summary>
    /// Writes trace lines to the trace listeners that App.config sets up.
    /// </summary>
    public class ReportServerTracer
    {
        public void AddInfo(string message)
        {
            Trace.WriteLine(string.Format("{0:u} {1}", DateTime.Now, message));
        }
    }
}
