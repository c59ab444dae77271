/*
 * Walks up from the destination to its nearest existing folder and returns that drive's free
 * space, throwing if no folder along the path exists.
 */
using System.IO;
public static class TsfpDiskSpace { public static long Available(string destination) { string path = Path.GetFullPath(destination); while (!Directory.Exists(path)) { string parent = Path.GetDirectoryName(path); if (string.IsNullOrEmpty(parent) || parent == path) throw new DirectoryNotFoundException("Cannot find the destination filesystem."); path = parent; } return new DriveInfo(path).AvailableFreeSpace; } }
