/*
 * Validates and imports game data from either an Xbox disc image or an already extracted folder.
 * For images, Catalog finds the media descriptor at one of several fixed offsets, walks the
 * directory tree through DirectoryEntries, and checks the executable's size and SHA-256 against
 * ExpectedHash before anything is written. Both import paths refuse an existing destination, check
 * free space with TsfpDiskSpace, copy into a uniquely named temporary folder beside the
 * destination, and rename it to the destination only after every file is written. On failure the
 * temporary folder is left in place and its path is printed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
public static class TsfpImport {
    /// <summary>
    /// Lowercase hex SHA-256 that default.xbe must match, compared against the output of Hash in
    /// both import paths.
    /// </summary>
    public const string ExpectedHash = "3cfd001a84fc3e08175d6c4b2e42ebf49577a089b5d0bd87ac724f61a41816bc";
    /// <summary>
    /// One file from the image's directory tree: a slash-separated relative path, its absolute byte
    /// offset in the image, and its length.
    /// </summary>
    private sealed class Entry { public string Name; public long Offset; public long Size; }
    private static void Require(bool ok, string message) { if (!ok) throw new InvalidDataException(message); }
    /// <summary>
    /// The subtraction form checks that offset plus size fits inside the stream without computing
    /// offset + size, so large values cannot overflow.
    /// </summary>
    private static void Range(Stream s, long offset, long size) { Require(offset >= 0 && size >= 0 && offset <= s.Length && size <= s.Length - offset, "Image is truncated or corrupt."); }
    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked; a zero-byte read before the
    /// buffer is full throws instead of returning a short buffer.
    /// </summary>
    private static byte[] Read(Stream s, long offset, int size) { Range(s, offset, size); s.Position = offset; byte[] bytes = new byte[size]; int total = 0; while (total < size) { int read = s.Read(bytes, total, size - total); if (read == 0) throw new EndOfStreamException(); total += read; } return bytes; }
    private static string Hash(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Applied to every name from the image and from source folders: rejects empty names, '.' and
    /// '..', names ending in spaces or dots, characters invalid in a file name, and names whose
    /// part before the first dot is CON, PRN, AUX, NUL, or COM/LPT followed by one digit.
    /// </summary>
    private static void NameCheck(string name) {
        Require(name.Length > 0 && name != "." && name != ".." && name.TrimEnd(' ', '.') == name && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0, "Unsafe filename in game data.");
        // For example, 'aux.txt' gives the stem 'AUX' and is rejected, while 'COM10.dat' gives
        // 'COM10', which has five characters and passes.
        string stem = name.Split('.')[0].ToUpperInvariant();
        Require(!(stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL" || ((stem.StartsWith("COM") || stem.StartsWith("LPT")) && stem.Length == 4 && char.IsDigit(stem[3]))), "Reserved filename in game data.");
    }
    /// <summary>
    /// Walks one directory table at sector * 2048 past the partition start and recurses into
    /// subdirectories. dirs rejects any table offset seen twice, which stops cycles, and names
    /// rejects repeated paths. Depth, table size and counts are capped, which bounds recursion and
    /// allocation on malformed input.
    /// </summary>
    private static void DirectoryEntries(Stream s, long part, uint sector, uint size, string prefix, int depth, HashSet<long> dirs, HashSet<string> names, List<Entry> files) {
        Require(depth <= 64 && dirs.Count < 10000 && size <= 64 * 1024 * 1024, "Invalid directory structure."); long dir = part + (long)sector * 2048; Require(dirs.Add(dir), "Repeated directory in image."); byte[] data = Read(s, dir, (int)size);
        // Entries are scanned one 2048-byte sector at a time, so an entry never runs across a
        // sector boundary.
        for (int pos = 0; pos < data.Length; pos += 2048) {
            int end = Math.Min(pos + 2048, data.Length);
            // Entry layout as read here: bytes 4-7 hold the start sector, 8-11 the size, 12 the
            // attributes, 13 the name length, followed by the name.
            for (int i = pos; i + 14 <= end; ) {
                int nameLen = data[i + 13];
                // A zero name length or four 0xff bytes ends the current sector, and the remaining
                // bytes are skipped.
                if (nameLen == 0 || (BitConverter.ToUInt16(data, i) == 0xffff && BitConverter.ToUInt16(data, i + 2) == 0xffff)) break;
                Require(i + 14 + nameLen <= end, "Truncated directory entry."); for (int n = 0; n < nameLen; n++) Require(data[i + 14 + n] >= 32 && data[i + 14 + n] < 127, "Non-ASCII filename in image.");
                string name = Encoding.ASCII.GetString(data, i + 14, nameLen); NameCheck(name); string path = prefix + name; Require(names.Add(path) && names.Count <= 100000, "Duplicate or excessive paths in image.");
                // The extent of every child, file or directory, must lie inside the image before
                // it is recorded or visited.
                uint childSector = BitConverter.ToUInt32(data, i + 4), childSize = BitConverter.ToUInt32(data, i + 8); Range(s, part + childSector * 2048L, childSize);
                // Attribute bit 0x10 marks a subdirectory; its path gets a trailing slash so its
                // children are named like 'pak/x'.
                if ((data[i + 12] & 0x10) != 0) DirectoryEntries(s, part, childSector, childSize, path + "/", depth + 1, dirs, names, files);
                else files.Add(new Entry { Name = path, Offset = part + childSector * 2048L, Size = childSize });
                // Rounds the entry length up to a multiple of 4: a 5-character name gives 14 + 5 =
                // 19, which becomes 20.
                i += (14 + nameLen + 3) & ~3;
            }
        }
    }
    private static List<Entry> Catalog(Stream s) {
        long partitionOffset = -1;
        // Candidates are tried in order, and the first whose descriptor 64 KiB in begins with the
        // 20-byte marker wins; the length check keeps short files from throwing before later
        // candidates are tried.
        foreach (long candidate in new[] { 0L, 64912L, 198144L, 265879552L, 405798912L }) {
            long descriptor = candidate + 65536;
            if (descriptor + 2048 <= s.Length && Encoding.ASCII.GetString(Read(s, descriptor, 20)) == "MICROSOFT*XBOX*MEDIA") { partitionOffset = candidate; break; }
        }
        Require(partitionOffset >= 0, "Select an extracted Xbox XISO or supported full-disc Xbox ISO."); byte[] descriptor2 = Read(s, partitionOffset + 65536, 2048);
        // Descriptor bytes 20-23 give the root directory sector and bytes 24-27 its size.
        List<Entry> all = new List<Entry>(); DirectoryEntries(s, partitionOffset, BitConverter.ToUInt32(descriptor2, 20), BitConverter.ToUInt32(descriptor2, 24), "", 0, new HashSet<long>(), new HashSet<string>(StringComparer.OrdinalIgnoreCase), all);
        // The size check runs first, so the executable is only read and hashed once its length
        // matches.
        Entry exe = all.Find(e => e.Name.Equals("default.xbe", StringComparison.OrdinalIgnoreCase)); Require(exe != null && exe.Size == 6270976, "This is not the supported US Xbox release."); Require(Hash(Read(s, exe.Offset, (int)exe.Size)) == ExpectedHash, "Wrong game version: the US Xbox executable is required.");
        Require(all.Exists(e => e.Name.StartsWith("pak/", StringComparison.OrdinalIgnoreCase)) && all.Exists(e => e.Name.StartsWith("xmv/", StringComparison.OrdinalIgnoreCase)), "Game data folders are missing.");
        return all;
    }
    /// <summary>
    /// Returns the number of catalogued files; any failed check surfaces as an exception.
    /// </summary>
    public static int ValidateIso(string iso) { using (FileStream image = File.OpenRead(iso)) return Catalog(image).Count; }
    public static void ImportIso(string iso, string destination) {
        Require(!Directory.Exists(destination) && !File.Exists(destination), "Data already exists; it will not be overwritten.");
        using (FileStream image = File.OpenRead(iso)) {
            List<Entry> entries = Catalog(image); long total = 0;
            foreach (Entry e in entries) total += e.Size;
            // Space is measured where the temporary folder will live, with a 128 MiB margin beyond
            // the summed file sizes.
            string parent = Path.GetDirectoryName(Path.GetFullPath(destination)); Require(TsfpDiskSpace.Available(parent) > total + 128L * 1024 * 1024, "Not enough disk space for extracted game data.");
            // The temporary folder shares the destination's parent, so the final Directory.Move
            // stays on one volume.
            string temp = Path.Combine(parent, "Data-import-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temp);
            try {
                byte[] block = new byte[1024 * 1024]; int done = 0;
                foreach (Entry e in entries) {
                    string outPath = Path.Combine(temp, e.Name.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                    // Each entry is seeked explicitly because entries follow directory order, not
                    // offset order; CreateNew throws if two entries resolve to the same output
                    // file.
                    image.Position = e.Offset; using (FileStream output = new FileStream(outPath, FileMode.CreateNew, FileAccess.Write)) { long remaining = e.Size; while (remaining > 0) { int read = image.Read(block, 0, (int)Math.Min(block.Length, remaining)); if (read == 0) throw new EndOfStreamException(); output.Write(block, 0, read); remaining -= read; } }
                    // Progress is printed every 25 files and again for the last file.
                    if (++done % 25 == 0 || done == entries.Count) Console.WriteLine("Imported {0}/{1} files", done, entries.Count);
                }
                Directory.Move(temp, destination);
            } catch { Console.Error.WriteLine("Incomplete import retained at: " + temp); throw; }
        }
    }
    /// <summary>
    /// Collects file paths relative to root; a reparse point on the folder or on any child stops
    /// the import, and names get the same NameCheck as image entries.
    /// </summary>
    private static void FolderFiles(string root, string relative, int depth, List<string> files) {
        Require(depth <= 64, "Folder is too deeply nested."); string current = Path.Combine(root, relative); Require((File.GetAttributes(current) & FileAttributes.ReparsePoint) == 0, "Linked folders are not supported.");
        foreach (string path in Directory.GetFileSystemEntries(current)) {
            FileAttributes attrs = File.GetAttributes(path); Require((attrs & FileAttributes.ReparsePoint) == 0, "Linked files are not supported.");
            string name = Path.GetFileName(path); NameCheck(name); string child = Path.Combine(relative, name);
            if ((attrs & FileAttributes.Directory) != 0) FolderFiles(root, child, depth + 1, files); else { files.Add(child); Require(files.Count <= 100000, "Too many game files."); }
        }
    }
    public static void ImportFolder(string source, string destination) {
        // Paths are made absolute so GetDirectoryName(destination) below returns a real parent.
        source = Path.GetFullPath(source); destination = Path.GetFullPath(destination);
        Require(!Directory.Exists(destination) && !File.Exists(destination), "Data already exists; it will not be overwritten.");
        string exe = Path.Combine(source, "default.xbe"); Require(File.Exists(exe) && new FileInfo(exe).Length == 6270976 && Hash(File.ReadAllBytes(exe)) == ExpectedHash, "Select the folder containing the supported US Xbox default.xbe.");
        Require(Directory.Exists(Path.Combine(source, "pak")) && Directory.Exists(Path.Combine(source, "xmv")), "Game data folders are missing.");
        // Only default.xbe and the pak and xmv trees are copied; anything else in the source
        // folder is ignored.
        List<string> files = new List<string> { "default.xbe" }; FolderFiles(source, "pak", 0, files); FolderFiles(source, "xmv", 0, files); long total = 0;
        foreach (string f in files) total += new FileInfo(Path.Combine(source, f)).Length;
        // The destination does not exist yet, so Available climbs to its nearest existing
        // ancestor.
        Require(TsfpDiskSpace.Available(destination) > total + 128L * 1024 * 1024, "Not enough disk space for game data.");
        string temp = Path.Combine(Path.GetDirectoryName(destination), "Data-import-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temp);
        try { foreach (string f in files) { string path = Path.Combine(temp, f); Directory.CreateDirectory(Path.GetDirectoryName(path)); File.Copy(Path.Combine(source, f), path, false); } Directory.Move(temp, destination); }
        catch { Console.Error.WriteLine("Incomplete import retained at: " + temp); throw; }
    }
}
/// <summary>
/// Climbs from destination through parent folders until one exists, then reports the free space on
/// that folder's drive; reaching a root without finding one throws DirectoryNotFoundException.
/// </summary>
public static class TsfpDiskSpace {
    public static long Available(string destination) {
        string path = Path.GetFullPath(destination); while (!Directory.Exists(path)) { string parent = Path.GetDirectoryName(path); if (string.IsNullOrEmpty(parent) || parent == path) throw new DirectoryNotFoundException("Cannot find the destination filesystem."); path = parent; }
        DriveInfo drive = new DriveInfo(path);
        return drive.AvailableFreeSpace;
    }
}
