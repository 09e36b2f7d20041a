/*
 * Writes a list of the machine's drives to an XML file, by default beside the running assembly.
 * The drives are fetched once through DiskDriveHelperFactory.Helper.Info and turned into one
 * element each under a root that carries the local time. The document is only built in memory
 * until every drive has been added.
 */
using System;
using System.IO;
using System.Xml.Linq;

using Iris.IfxLite;
using Iris.IfxLite.DiskDriveInfo;

using System.Reflection;

namespace BriroRio
{
    class Program
    {
        static void Main(string[] args)
        {
            var cla = new CommandLineArgs(args);

            // The default output path comes from the assembly's location, not the current working
            // directory, so it does not depend on where the program is launched from.
            var exe_dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string outfilename = Path.Combine(exe_dir, "DriveList.xml");
            // An "outfile" argument replaces the whole path, not just the file name.
            if (cla.ContainsKey("outfile"))
            {
                outfilename = cla["outfile"];
            }

            try
            {
                // The old file is removed before the drives are read, so if gathering or saving
                // fails, no list file is left at all. The error is then shown and the exit code
                // is 1.
                if (File.Exists(outfilename))
                {
                    File.Delete(outfilename);
                }

                //Gather Drive Info
                var driveinfos = DiskDriveHelperFactory.Helper.Info.GetDrives();

                //Make XDocument to hold all drive info
                var dinfo = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"),
                    new XElement("root",
                        new XAttribute("timestamp", DateTime.Now)));

                //Populate XML
                foreach (var di in driveinfos)
                {
                    //Local
                    if (!di.HasUncAlias)
                    {                        
                            // A drive with no UNC alias gets only root_dir, is_local and type.
                            dinfo.Root.Add(new XElement("drive", new XAttribute("root_dir", di.RootDirectory),
                                                                                new XAttribute("is_local", di.IsLocal),
                                                                                new XAttribute("type", di.DriveType)));                       
                    }
                    //UNC
                    else 
                    {                        
                            // A mapped drive gets the same attributes plus unc_alias, so readers
                            // can tell the two kinds apart by whether that attribute is present.
                            dinfo.Root.Add(new XElement("drive", new XAttribute("root_dir", di.RootDirectory),
                                                                                new XAttribute("is_local", di.IsLocal),
                                                                                new XAttribute("type", di.DriveType),
                                                                                new XAttribute("unc_alias", di.UncAlias)));                       
                    }
                }

                // Saving happens once, after the loop, so an exception while building the document
                // leaves no partial file behind.
                dinfo.Save(outfilename);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                // Setting ExitCode instead of calling Environment.Exit lets Main return normally
                // while still reporting failure.
                Environment.ExitCode = 1;
            }
        }
    }
}
