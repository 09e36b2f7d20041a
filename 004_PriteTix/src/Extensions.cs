namespace PriteTix
{
    using System.IO;

    /// <summary>
    /// utility extension methods
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Copy source directory (and sub-directories) to destination
        /// </summary>
        /// <param name="sourceDir"></param>
        /// <param name="destinationPath"></param>
        /// <param name="overwrite"></param>
        /// <returns></returns>
        public static DirectoryInfo CopyTo(this DirectoryInfo sourceDir, string destinationPath, bool overwrite = false)
        {
            var sourcePath = sourceDir.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var destDirInfo = new DirectoryInfo(destinationPath);
            // Create the destination folder if it doesn't exist
            destDirInfo.Create();

            // Create directory structure (new directories)
            foreach (string newPath in Directory.EnumerateDirectories(sourcePath, "*", SearchOption.AllDirectories))
            {
                // Each path is mapped into the destination by swapping the source prefix, so
                // C:\app\lib becomes destinationPath\lib. Folders are made first so that every
                // file copy below has a folder to go into.
                Directory.CreateDirectory(newPath.Replace(sourcePath, destinationPath));
            }

            // Copy all the files & replaces any files with same name (depending on "overwrite" value)
            foreach (string newPath in Directory.EnumerateFiles(sourcePath, "*", SearchOption.AllDirectories))
            {
                // When overwrite is false, File.Copy throws if the target already exists, so an
                // existing file is never replaced.
                File.Copy(newPath, newPath.Replace(sourcePath, destinationPath), overwrite);
            }

            // Returns the destination folder, which now holds the copied tree.
            return destDirInfo;
        }
    }
}
