using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Program.Tests
{
    /// <summary>
    /// Starts the built parts and the machine's tools as a user would.
    /// </summary>
    static class Run
    {
        /// <summary>
        /// Walks up from the test binaries to the folder holding Program.slnx. If no parent holds
        /// it, an exception is thrown instead of a path being returned.
        /// </summary>
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

        static string FindRoot(string dir)
        {
            // BaseDirectory ends with a separator, and GetDirectoryName of "a/b/" gives "a/b".
            // Without the trim, the walk would never move up.
            return File.Exists(Path.Combine(dir, "Program.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
        }

        public static string Exe(string part, string name)
        {
            // Built programs sit in <part>/bin under the root.
            return Path.Combine(Root, part, "bin", name);
        }

        public static string TempDir()
        {
            // A new GUID per call keeps tests running side by side out of each other's folders.
            var dir = Path.Combine(Path.GetTempPath(), "program-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static Process Start(string file, string workDir, string tmpDir, params string[] args)
        {
            // Each argument is wrapped in quotes with inner quotes escaped, so values with spaces
            // such as "Acme Ltd" stay one argument.
            var info = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
            {
                WorkingDirectory = workDir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // With null, the child inherits the test process's TMPDIR.
            if (tmpDir != null)
                info.EnvironmentVariables["TMPDIR"] = tmpDir;
            return Process.Start(info);
        }

        /// <summary>Runs a program to its end and gives its output; a failing or hanging run throws.</summary>
        public static string Tool(string file, params string[] args)
        {
            using (var process = Start(file, Root, null, args))
            {
                // Both streams are read before waiting, so a child that fills either pipe cannot
                // hang.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                // The wait is two minutes, after which the child is killed.
                if (!process.WaitForExit(120000))
                {
                    process.Kill();
                    throw new TimeoutException(file + " did not end");
                }
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new Exception(file + " exited with " + process.ExitCode + ": " + error.Result);
                return output.Result;
            }
        }

        public static string Mono(string exe, params string[] args)
        {
            return Tool("mono", new[] { exe }.Concat(args).ToArray());
        }

        /// <summary>Waits for a shown X window with that name and gives its id.</summary>
        public static string Window(string name)
        {
            for (int i = 0; i < 120; i++)
            {
                try
                {
                    // With no visible match the search fails, Tool throws, and the loop retries
                    // every half second for up to a minute. Only the first id is used when several
                    // windows match.
                    return Tool("xdotool", "search", "--onlyvisible", "--name", name).Split('\n')[0].Trim();
                }
                catch (Exception)
                {
                    System.Threading.Thread.Sleep(500);
                }
            }
            throw new TimeoutException("no window named " + name);
        }

        /// <summary>The text tesseract reads from an image, whitespace folded.</summary>
        public static string Ocr(string image)
        {
            return Fold(Tool("tesseract", image, "stdout"));
        }

        /// <summary>The text read off a window, read again while it lacks the expected text, as it may not be painted yet.</summary>
        public static string WindowText(string window, string expected)
        {
            var text = string.Empty;
            // The shot is named after the window id and overwritten on each try.
            var shot = Path.Combine(Path.GetTempPath(), "window-" + window + ".png");
            // There are at most 20 tries. The last text is returned even without the expected
            // text, so the caller's assert shows what was read.
            for (int i = 0; i < 20 && !text.Contains(expected); i++)
            {
                System.Threading.Thread.Sleep(500);
                // The capture is enlarged threefold to help OCR read small dialog text.
                Tool("import", "-window", window, "-resize", "300%", shot);
                text = Ocr(shot);
            }
            return text;
        }

        public static string PdfText(string pdf)
        {
            // "-" sends the text to standard output.
            return Fold(Tool("pdftotext", pdf, "-"));
        }

        public static string Fold(string text)
        {
            // Folding makes line breaks and spacing from OCR or pdftotext irrelevant to Contains
            // checks.
            return Regex.Replace(text, @"\s+", " ");
        }
    }
}
