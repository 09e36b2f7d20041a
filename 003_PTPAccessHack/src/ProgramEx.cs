/*
 * Runs one action picked by the ACTION argument, matched without regard to case. It hands PRODUCT,
 * DATADIR and, for updates, CLIENTID to the helper returned by the factory. The helper's returned
 * text goes into a result holder, and its error text goes into the holder's shared StringBuilder.
 * When OUTPUT is given, both are written to an XML file. An unknown ACTION leaves the result at
 * its placeholder.
 */
using System.Xml.Linq;
using Iris.IfxLite;
using System;
using System.IO;
using System.Text;
using Iris.PTP.Access32Hack;

namespace PTPAccessHack
{

    class Program
    {

        static void Main(string[] args)
        {
            var cargs = new CommandLineArgs(args);
            // Starts with Result set to "[EMPTY]", so that placeholder is what gets written when
            // no branch assigns a result.
            var result = new RequestResultWriter();

            // ============ IFX : begin =============
            if (string.Equals(cargs["ACTION"], "GET_CLIENT_ID", StringComparison.OrdinalIgnoreCase))
            {
                var product = cargs["PRODUCT"];
                var datadir = cargs["DATADIR"];

                // The Errors builder is passed in so the helper can append messages, which later
                // land in the errors element.
                result.Result = PTPAccessHelperFactory.Helper.GetLicenceClientIDFromAccessDB(product, datadir, result.Errors);
            }
            else if (string.Equals(cargs["ACTION"], "UPDATE_CLIENT_ID", StringComparison.OrdinalIgnoreCase))
            {
                var clientid = cargs["CLIENTID"];
                var product = cargs["PRODUCT"];
                var datadir = cargs["DATADIR"];

                // This branch assigns no result, so the output shows "[EMPTY]" plus any appended
                // errors.
                PTPAccessHelperFactory.Helper.UpdateLicenceClientIDInAccessDB(product, datadir, result.Errors, clientid);
            }
            else if (string.Equals(cargs["ACTION"], "GET_AGENT_NAME", StringComparison.OrdinalIgnoreCase))
            {
                var product = cargs["PRODUCT"];
                var datadir = cargs["DATADIR"];

                result.Result = PTPAccessHelperFactory.Helper.GetAgentNameFromAccessDB(product, datadir, result.Errors);
            }
            // ============ IFX : end =============

            // ============ IR_Contact : begin =============
            else if (string.Equals(cargs["ACTION"], "GET_CAM_ISSUE_DATA", StringComparison.OrdinalIgnoreCase))
            {
                var datadir = cargs["DATADIR"];

                // Unlike the other actions, this one takes no PRODUCT argument.
                result.Result = PTPAccessHelperFactory.Helper.GetCamIssueDataFromAccessDB(datadir, result.Errors);
            }
            // ============ IR_Contact : end =============


            if (cargs.ContainsKey("OUTPUT"))
            {
                // Without OUTPUT the collected result and errors are never written anywhere.
                result.SaveToXmlFile(cargs["OUTPUT"]);
            }

        }
    }

    /// <summary>
    /// Holds one run's result text and error text, then writes them as a small XML document.
    /// </summary>
    class RequestResultWriter
    {
        public RequestResultWriter()
        {
            Result = "[EMPTY]";
            Errors = new StringBuilder();
        }

        public string Result { get; set; }
        public StringBuilder Errors { get; set; }

        public void SaveToXmlFile(string file)
        {
            // A failure while writing is shown and sets exit code 1.
            try
            {
                var fi = new FileInfo(file);
                // Refresh clears cached directory state so that Exists checks the disk as it is
                // now.
                fi.Directory.Refresh();
                if (!fi.Directory.Exists)
                {
                    fi.Directory.Create();
                }

                // CDATA sections let result and error text containing markup characters appear
                // without entity escaping.
                var xdoc = new XDocument(
                    new XDeclaration("1.0", "UTF-8", "yes"),
                    new XElement("ptp_access_hack",
                        new XElement("result", new XCData(this.Result)),
                        new XElement("errors", new XCData(this.Errors.ToString()))
                    )
                );

                xdoc.Save(fi.FullName);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                // Main returns normally afterward, so the process ends with exit code 1.
                Environment.ExitCode = 1;
            }
        }
    }

}
