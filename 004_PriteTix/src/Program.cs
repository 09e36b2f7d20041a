namespace PriteTix
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Windows.Forms;

    class Program
    {
        private const string UPDATE_DATA_FILE = "Update_NT.dat";

        static void Main(string[] args)
        {
            // installer start-up file is in same directory as the starter
            // also check one directory deep for the environments where
            // the installer-starter & installer are sitting in the sub folder
            var searchedFolders = new List<string>();
            // The search starts in the folder of this running assembly, not the current working
            // directory.
            var sourceFolder = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            // Every folder searched is recorded so the not-found message can list them all.
            searchedFolders.Add(sourceFolder.FullName);
            var dataFile = sourceFolder.GetFiles(UPDATE_DATA_FILE).FirstOrDefault();
            if (dataFile == null)
            {
                // The parent folder is only tried when the data file is missing from the starter's
                // own folder.
                var parentFolder = sourceFolder.Parent;
                if (parentFolder != null)
                {
                    searchedFolders.Add(parentFolder.FullName);
                    dataFile = parentFolder.GetFiles(UPDATE_DATA_FILE).FirstOrDefault();
                }
            }

            if (dataFile != null)
            {
                // pull out command-line arguments from start-up data file
                bool haveArguments = false;
                string tempExecutable = null;
                string cmdArguments = null;
                string tempFolder = null;
                string workingFolder = null;
                Exception parseError = null;


                try
                {
                    // Only the first line that mentions PTPTax.exe is used, with case ignored; any
                    // other lines are skipped.
                    var cmdData = File.ReadAllLines(dataFile.FullName).Where(l => l.IndexOf("PTPTax.exe", StringComparison.OrdinalIgnoreCase) != -1).FirstOrDefault();
                    if (!string.IsNullOrEmpty(cmdData))
                    {
                        // will have data-string of
                        // [path-to-nt-installer-folder]\PTPTax.exe  [cmd-arguments]
                        // OR (because %~dp0 variable in windows command-line
                        // %~dp0PTPTax.exe  [cmd-arguments]
                        //
                        // source data folder that will contain PTPTax.exe and other app files
                        var cmdArgumentsToParse = cmdData.Replace("%~dp0", string.Format("{0}\\", dataFile.DirectoryName));
                        //
                        // find end-of-trimmed 'quoted' string
                        // QUOTE because path-names may contain spaces so file-names are quoted
                        int indexStart = cmdArgumentsToParse.IndexOf('"', 0);
                        // A line with no opening quote leaves haveArguments false, and the parse
                        // error is shown.
                        if (indexStart != -1)
                        {
                            int indexEnd = cmdArgumentsToParse.IndexOf('"', indexStart + 1);
                            // For the line "C:\x\PTPTax.exe" /s, indexStart is 0 and indexEnd is
                            // 16, so quotedString is C:\x\PTPTax.exe.
                            string quotedString = cmdArgumentsToParse.Substring(indexStart + 1, indexEnd - (indexStart + 1));
                            // Everything after the closing quote, with leading spaces trimmed, is
                            // passed to the executable as its arguments.
                            cmdArguments = cmdArgumentsToParse.Substring(indexEnd + 1).TrimStart();//command-line arguments for the executable

                            workingFolder = Path.GetDirectoryName(quotedString);//the app-files folder

                            // delete then create \temp\delete_me_PTPTax_DALROFEN folder
                            tempFolder = Path.Combine(Path.GetTempPath(), "delete_me_PTPTax_DALROFEN");
                            // The whole temporary folder is cleared first, so nothing left from an
                            // earlier run is mixed in with the new copy.
                            if (Directory.Exists(tempFolder))
                                Directory.Delete(tempFolder, true);
                            Directory.CreateDirectory(tempFolder);

                            // then copy the app files to the temp folder, so that stale files
                            // which may be locked by other apps/processes do no harm
                            var appFolder = new DirectoryInfo(workingFolder);
                            if (appFolder.Exists)
                            {
                                // The temporary folder is empty at this point, so no file copy
                                // meets an existing target.
                                appFolder.CopyTo(tempFolder, false);
                                // The executable is run from the copy in the temporary folder,
                                // under its original file name.
                                tempExecutable = Path.Combine(tempFolder, Path.GetFileName(quotedString));
                                // Launching also needs non-empty arguments; a line with none ends
                                // in the error message.
                                if (!string.IsNullOrEmpty(tempExecutable) && !string.IsNullOrEmpty(cmdArguments))
                                    haveArguments = true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    parseError = ex;
                }

                // haveArguments is only set on the last parse step, so any exception caught above
                // leads here to the error message, which then shows the exception's message.
                if (haveArguments)
                {
                    // launch from temp folder with PTPTax.exe and other app files
                    ProcessStartInfo startInfo = new ProcessStartInfo(tempExecutable, cmdArguments);
                    startInfo.WorkingDirectory = tempFolder;
                    // The executable is started through the shell, and the working directory is
                    // the temporary copy.
                    startInfo.UseShellExecute = true;
                    Process.Start(startInfo);
                }
                else
                {
                    var title = "Installer Startup Error";
                    var sb = new StringBuilder();
                    sb.AppendFormat("Unable to read/parse installer start-up data file {0}", UPDATE_DATA_FILE).AppendLine();
                    if (parseError != null)
                        sb.AppendLine(parseError.Message);
                    sb.AppendLine().AppendLine("Please go to the website and download the latest installer");
                    MessageBox.Show(sb.ToString(), title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                var title = "Installer Startup Error";
                var sb = new StringBuilder();
                sb.AppendFormat("Unable to locate installer start-up data file {0}", UPDATE_DATA_FILE).AppendLine();
                // Each folder that was searched is listed in the message.
                foreach (var folder in searchedFolders)
                {
                    sb.AppendFormat(" ==> file not found in [{0}]", folder).AppendLine();
                }
                sb.AppendLine().AppendLine("Please go to the website and download the latest installer");
                MessageBox.Show(sb.ToString(), title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
