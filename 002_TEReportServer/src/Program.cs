/*
 * Main parses NAME=VALUE arguments into a dictionary whose names ignore case, and builds the
 * report properties class that ReportType names. It passes that object to the viewer form before
 * any output is made. It then makes one output: a PDF file, a printed copy, or the window run in
 * the WinForms message loop.
 */
using System;
using System.Windows.Forms;
using Iris.IfxLite;

namespace TEReportServer
{
    static class Program
    {
        /// <summary>
        /// ReportType picks the report; PdfFile=PATH saves it, Print=PRINTER prints it (empty for the
        /// default printer), and otherwise the viewer window shows it.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            var cla = new CommandLineArgs(args);
            var tracer = new ReportServerTracer();

            ReportPropertiesBase rp;
            // A missing ReportType reads as null from CommandLineArgs and falls to default. The
            // value itself is matched by exact case, so ReportType=nic also throws.
            switch (cla["ReportType"])
            {
                case "Benefits":
                    rp = new BenefitsReportProperties(tracer, cla, null);
                    break;
                case "Expenses":
                    rp = new ExpensesReportProperties(tracer, cla);
                    break;
                case "Cost":
                    rp = new CostReportProperties(tracer, cla);
                    break;
                case "NIC":
                    rp = new NICReportProperties(tracer, cla);
                    break;
                case "PaymentType":
                    rp = new PaymentTypeProperties(tracer, cla);
                    break;
                default:
                    throw new ArgumentException("ReportType must be Benefits, Expenses, Cost, NIC or PaymentType");
            }

            var viewer = new FReportViewer();
            viewer.SetReportProperties(rp);

            // PdfFile is used when both PdfFile and Print are given. Only the key's presence is
            // tested, so "Print=" with an empty value still prints.
            if (cla.ContainsKey("PdfFile"))
            {
                viewer.SaveToPDF(cla["PdfFile"]);
            }
            else if (cla.ContainsKey("Print"))
            {
                using (var printer = new PrintReportHelper())
                    printer.PrintLocalReport(viewer.ReportToDisplay, cla["Print"], rp.ToString());
            }
            else
            {
                // Only the window path starts a message loop; the PDF and print paths return as
                // soon as their output is done.
                Application.Run(viewer);
            }
        }
    }
}
