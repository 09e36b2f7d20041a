/*
 * Lists the system's drives through DriveInfo and wraps each one in a DiskDrive. It shares one
 * reader through static fields. Only network drives look up the share they map, once, when the
 * DiskDrive is built. The lookup uses WNetGetConnection on Windows and the mount table elsewhere.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Iris.IfxLite.DiskDriveInfo
{
    public static class DiskDriveHelperFactory
    {
        public static readonly DiskDriveHelper Helper = new DiskDriveHelper();
    }

    public class DiskDriveHelper
    {
        public readonly DiskDriveReader Info = new DiskDriveReader();
    }

    public class DiskDriveReader
    {
        /// <summary>
        /// One item per drive that the system reports.
        /// </summary>
        public IEnumerable<DiskDrive> GetDrives()
        {
            // ToList runs the lookups now, so each call takes a fresh snapshot and does one share
            // lookup per network drive.
            return DriveInfo.GetDrives().Select(d => new DiskDrive(d.RootDirectory.FullName, d.DriveType)).ToList();
        }
    }

    public class DiskDrive
    {
        public DiskDrive(string rootDirectory, DriveType driveType)
        {
            RootDirectory = rootDirectory;
            DriveType = driveType;
            if (driveType == DriveType.Network)
                UncAlias = GetUncAlias(rootDirectory);
        }

        public string RootDirectory { get; private set; }
        public DriveType DriveType { get; private set; }
        /// <summary>
        /// This is true for every type but Network, including Removable, CDRom, Unknown and
        /// NoRootDirectory.
        /// </summary>
        public bool IsLocal { get { return DriveType != DriveType.Network; } }
        public string UncAlias { get; private set; }
        public bool HasUncAlias { get { return !string.IsNullOrEmpty(UncAlias); } }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

        /// <summary>
        /// The share a network drive maps: on Windows from the drive's connection, elsewhere from
        /// the source of its mount; null when none is found.
        /// </summary>
        static string GetUncAlias(string rootDirectory)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                var remote = new StringBuilder(512);
                var length = remote.Capacity;
                // "Z:\" is trimmed to "Z:" before the call. A return of 0 means success; any other
                // code, such as a share name longer than the 512-character buffer, gives null.
                return WNetGetConnection(rootDirectory.TrimEnd('\\'), remote, ref length) == 0 ? remote.ToString() : null;
            }

            // In /proc/self/mounts, spaces in the mount point appear as \040 and are undone before
            // comparing. Both sides lose trailing slashes, so "/" matches as "". LastOrDefault
            // takes the last listed mount on that point, the one stacked on top.
            return File.ReadAllLines("/proc/self/mounts").Select(l => l.Split(' '))
                .Where(f => f.Length > 1 && f[1].Replace("\\040", " ").TrimEnd('/') == rootDirectory.TrimEnd('/'))
                .Select(f => f[0]).LastOrDefault();
        }
    }
}
