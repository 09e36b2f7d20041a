using System.CodeDom.Compiler;
using System.IO;
using Microsoft.CSharp;
using Xunit;

namespace Program.Tests
{
    public class PriteTixTests
    {
        /// <summary>
        /// Each test runs in a temporary folder of its own.
        /// </summary>
        private readonly string _tmp = Run.TempDir();

        /// <summary>The starter copied into a folder of its own under the test's temporary folder.</summary>
        private string Starter(string folder)
        {
            var dir = Path.Combine(_tmp, folder);
            Directory.CreateDirectory(dir);
            // The starter runs from a copy, so the folder it sits in, and that folder's parent,
            // are the ones the test controls.
            File.Copy(Run.Exe("004_PriteTix", "PriteTix.exe"), Path.Combine(dir, "PriteTix.exe"));
            return Path.Combine(dir, "PriteTix.exe");
        }

        /// <summary>
        /// The data file lies either beside the starter or in its parent folder.
        /// </summary>
        [Theory]
        [InlineData("starter", "starter")]
        [InlineData("installer/starter", "installer")]
        public void LaunchCopiesTheAppFolderAndStartsPTPTaxFromTheCopy(string starterFolder, string dataFolder)
        {
            // The space in the folder name checks that a quoted path with spaces is read as one
            // path.
            var app = Path.Combine(_tmp, "app folder");
            Directory.CreateDirectory(Path.Combine(app, "lib"));
            File.WriteAllText(Path.Combine(app, "lib", "data.txt"), "app data");
            // This small PTPTax records its working folder and its arguments, which shows where
            // and how it was started.
            var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(app, "PTPTax.exe") },
                "class PTPTax { static void Main(string[] args) { System.IO.File.WriteAllText(\"started.txt\", System.Environment.CurrentDirectory + \"|\" + string.Join(\" \", args)); } }");
            Assert.False(compiled.Errors.HasErrors);
            var starter = Starter(starterFolder);
            // The first line is not a command. The second has a quoted path, then two spaces
            // before the arguments.
            File.WriteAllLines(Path.Combine(_tmp, dataFolder, "Update_NT.dat"), new[] { "rem start", "\"" + Path.Combine(app, "PTPTax.exe") + "\"  /s /lang=en" });

            // TMPDIR points at _tmp, so the starter makes its copy where the test looks for it.
            using (var process = Run.Start("mono", _tmp, _tmp, starter))
                Assert.True(process.WaitForExit(60000));

            var copy = Path.Combine(_tmp, "delete_me_PTPTax_DALROFEN");
            var record = Path.Combine(copy, "started.txt");
            // The starter may end before PTPTax has run, so the record is polled for up to a
            // minute.
            for (int i = 0; i < 120 && !File.Exists(record); i++)
                System.Threading.Thread.Sleep(500);
            // PTPTax must run from the copy, not the original app folder, and get the arguments
            // unchanged.
            Assert.Equal(copy + "|/s /lang=en", File.ReadAllText(record));
            // Subfolders are copied as well.
            Assert.Equal("app data", File.ReadAllText(Path.Combine(copy, "lib", "data.txt")));
        }

        [Theory]
        [InlineData(null, "Unable to locate")]
        [InlineData("C:/apps/PTPTax.exe /s", "Unable to read/parse")]
        public void ErrorDialogShowsWhenTheDataFileIsMissingOrUnparsable(string line, string message)
        {
            var starter = Starter("starter");
            if (line != null)
                File.WriteAllText(Path.Combine(_tmp, "starter", "Update_NT.dat"), line);

            using (var process = Run.Start("mono", _tmp, _tmp, starter))
            {
                // The dialog is a real X window. Its text is read by OCR, and Return dismisses it
                // so the starter can exit.
                var dialog = Run.Window("Installer Startup Error");
                var text = Run.WindowText(dialog, message);
                Run.Tool("xdotool", "windowfocus", "--sync", dialog, "key", "Return");
                Assert.True(process.WaitForExit(30000));

                Assert.Contains(message, text);
                if (line == null)
                {
                    // Both searched folders are listed: the starter's own, then its parent.
                    Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(text, "file not found in").Count);
                    Assert.Contains("/starter] ==> file not found in [/tmp/", text);
                }
                // After an error nothing is copied.
                Assert.False(Directory.Exists(Path.Combine(_tmp, "delete_me_PTPTax_DALROFEN")));
            }
        }
    }
}
