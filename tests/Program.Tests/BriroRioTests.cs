using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Program.Tests
{
    public class BriroRioTests
    {
        [Fact]
        public void DriveListListsEachDriveAndReplacesAnOldFile()
        {
            var dir = Run.TempDir();
            // The old content is not XML, so the load below only succeeds if the run replaced the
            // file.
            File.WriteAllText(Path.Combine(dir, "drives.xml"), "old");

            using (var process = Run.Start("mono", dir, null, Run.Exe("001_BriroRio", "BriroRio.exe"), "outfile=drives.xml"))
                process.WaitForExit();

            var root = XDocument.Load(Path.Combine(dir, "drives.xml")).Root;
            Assert.NotNull(root.Attribute("timestamp"));
            // Each drive becomes "root|is_local|type". Only network drives count as not local, and
            // the flag is compared in lower case. Drives must come out in DriveInfo.GetDrives
            // order.
            var expected = DriveInfo.GetDrives().Select(d => string.Join("|", d.RootDirectory.FullName, (d.DriveType != DriveType.Network).ToString().ToLower(), d.DriveType));
            var written = root.Elements("drive").Select(e => string.Join("|", (string)e.Attribute("root_dir"), (string)e.Attribute("is_local"), (string)e.Attribute("type")));
            Assert.Equal(expected, written);
        }

        [Fact]
        public void AnUnwritableOutputFileIsReportedWithExitCodeOne()
        {
            var dir = Run.TempDir();
            // The "missing" folder is never created, so the output file cannot be opened.
            using (var process = Run.Start("mono", dir, null, Run.Exe("001_BriroRio", "BriroRio.exe"), "outfile=missing/drives.xml"))
            {
                // Standard error is read before waiting, so a full pipe cannot stall the process.
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(1, process.ExitCode);
                Assert.Contains("missing", error);
            }
        }
    }
}
