/*
 * Checks that a disc image or folder holds the supported game release, then copies its files into
 * a new data folder. For an image, Catalog finds the media header, walks the directory tree under
 * bounds, loop, duplicate and name checks, then verifies default.xbe by size and SHA-256. Both
 * imports refuse an existing destination and require free space beyond a 128 MiB margin. They copy
 * into a randomly named sibling staging folder and rename it to the destination only once every
 * file is written; a failure keeps the staging folder and rethrows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

public static class TsfpImport
{
    public const string ExpectedHash = "3cfd001a84fc3e08175d6c4b2e42ebf49577a089b5d0bd87ac724f61a41816bc";
    private static void Require(bool ok, string message) { if (!ok) throw new InvalidDataException(message); }
    /// <summary>
    /// The bound is written as size &lt;= Length - offset so it cannot overflow; with Length 10000
    /// and offset 8000, sizes up to 2000 pass.
    /// </summary>
    private static void Range(Stream s, long offset, long size) { Require(offset >= 0 && size >= 0 && offset <= s.Length && size <= s.Length - offset, "Image is truncated or corrupt."); }
    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked; a zero read before the buffer
    /// fills means the data ended early.
    /// </summary>
    private static byte[] Read(Stream s, long offset, int size) { Range(s, offset, size); s.Position = offset; byte[] data = new byte[size]; int at = 0; while (at < size) { int n = s.Read(data, at, size - at); if (n == 0) throw new EndOfStreamException(); at += n; } return data; }
    private static string Hash(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Rejects names Windows cannot hold or treats as devices: empty and dot names, trailing spaces
    /// or dots, and invalid characters. Also rejects CON, PRN, AUX, NUL, or COM/LPT plus one digit
    /// before the first dot, so "com1.bin" fails but "COM10" passes.
    /// </summary>
    private static void NameCheck(string name) { Require(name.Length > 0 && name != "." && name != ".." && name.TrimEnd(' ', '.') == name && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0, "Unsafe filename in game data."); string h = name.Split('.')[0].ToUpperInvariant(); Require(h != "CON" && h != "PRN" && h != "AUX" && h != "NUL" && !((h.StartsWith("COM") || h.StartsWith("LPT")) && h.Length == 4 && char.IsDigit(h[3])), "Reserved filename in game data."); }
    private static void DirectoryEntries(Stream s, long part, uint sector, uint size, string prefix, int depth, HashSet<long> dirs, HashSet<string> names, List<Entry> files)
    {
        // Caps depth at 64, directories at 10000 and one directory at 64 MiB; the set of absolute
        // offsets catches a directory that loops back to one already read.
        Require(depth <= 64 && dirs.Count < 10000 && size <= 67108864, "Invalid directory structure."); long position = part + sector * 2048L; Require(dirs.Add(position), "Repeated directory in image."); byte[] data = Read(s, position, (int)size);
        // Entries never cross a 2048-byte sector; a zero name length, or both leading 16-bit words
        // at 0xffff, ends that sector's list. Each entry holds its sector at byte 4, length at 8,
        // attributes at 12 (0x10 marks a folder) and name from 14. The next entry starts (14 +
        // name length + 3) & ~3 bytes on, so a 10-character name advances 24 bytes and an
        // 11-character name 28.
        for (int start = 0; start < data.Length; start += 2048)
        { int limit = Math.Min(start + 2048, data.Length); for (int off = start; off + 14 <= limit;) { int nl = data[off + 13]; if (nl == 0 || (BitConverter.ToUInt16(data, off) == 0xffff && BitConverter.ToUInt16(data, off + 2) == 0xffff)) break; Require(off + 14 + nl <= limit, "Truncated directory entry."); for (int i = 0; i < nl; i++) Require(data[off + 14 + i] >= 32 && data[off + 14 + i] < 127, "Non-ASCII filename in image."); string name = Encoding.ASCII.GetString(data, off + 14, nl); NameCheck(name); string full = prefix + name; Require(names.Add(full) && names.Count <= 100000, "Duplicate or excessive paths in image."); uint sec = BitConverter.ToUInt32(data, off + 4), len = BitConverter.ToUInt32(data, off + 8); Range(s, part + sec * 2048L, len); if ((data[off + 12] & 0x10) != 0) DirectoryEntries(s, part, sec, len, full + "/", depth + 1, dirs, names, files); else files.Add(new Entry { Name = full, Offset = part + sec * 2048L, Size = len }); off += 14 + nl + 3 & ~3; } }
    }
    private static List<Entry> Catalog(Stream s)
    {
        // Tries each listed partition start in order and keeps the first whose header, 65536 bytes
        // in, reads MICROSOFT*XBOX*MEDIA.
        long part = -1; foreach (long candidate in new[] { 0L, 64912L, 198144L, 265879552L, 405798912L }) { long at = candidate + 65536L; if (at + 2048 <= s.Length && Encoding.ASCII.GetString(Read(s, at, 20)) == "MICROSOFT*XBOX*MEDIA") { part = candidate; break; } }
        // The header's 32-bit values at bytes 20 and 24 give the root directory's sector and size;
        // paths are compared ignoring case.
        Require(part >= 0, "Select an extracted Xbox XISO or supported full-disc Xbox ISO."); byte[] volume = Read(s, part + 65536L, 2048); var files = new List<Entry>(); DirectoryEntries(s, part, BitConverter.ToUInt32(volume, 20), BitConverter.ToUInt32(volume, 24), "", 0, new HashSet<long>(), new HashSet<string>(StringComparer.OrdinalIgnoreCase), files);
        Entry xbe = files.Find(e => e.Name.Equals("default.xbe", StringComparison.OrdinalIgnoreCase));
        // The size check runs first, so a wrong executable fails before it is read and hashed.
        Require(xbe != null && xbe.Size == 6270976, "This is not the supported US Xbox release.");
        Require(Hash(Read(s, xbe.Offset, (int)xbe.Size)) == ExpectedHash, "Wrong game version: the US Xbox executable is required.");
        Require(files.Exists(e => e.Name.StartsWith("pak/", StringComparison.OrdinalIgnoreCase)) && files.Exists(e => e.Name.StartsWith("xmv/", StringComparison.OrdinalIgnoreCase)), "Game data folders are missing.");
        return files;
    }
    public static int ValidateIso(string iso) { using (FileStream s = File.OpenRead(iso)) return Catalog(s).Count; }
    public static void ImportIso(string iso, string destination)
    {
        // Staging sits in the destination's parent, so the final Directory.Move is a rename on one
        // volume. CreateNew makes any clash with an existing file throw, and progress prints every
        // 25 files and on the last.
        Require(!Directory.Exists(destination) && !File.Exists(destination), "Data already exists; it will not be overwritten."); using (FileStream s = File.OpenRead(iso)) { List<Entry> files = Catalog(s); long total = 0; foreach (Entry e in files) total += e.Size; string parent = Path.GetDirectoryName(Path.GetFullPath(destination)); Require(TsfpDiskSpace.Available(parent) > total + 128L * 1024 * 1024, "Not enough disk space for extracted game data."); string staging = Path.Combine(parent, "Data-import-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(staging); try { byte[] buffer = new byte[1048576]; int done = 0; foreach (Entry entry in files) { string output = Path.Combine(staging, entry.Name.Replace('/', Path.DirectorySeparatorChar)); Directory.CreateDirectory(Path.GetDirectoryName(output)); s.Position = entry.Offset; using (FileStream w = new FileStream(output, FileMode.CreateNew, FileAccess.Write)) { long left = entry.Size; while (left > 0) { int n = s.Read(buffer, 0, (int)Math.Min(buffer.Length, left)); if (n == 0) throw new EndOfStreamException(); w.Write(buffer, 0, n); left -= n; } } if (++done % 25 == 0 || done == files.Count) Console.WriteLine("Imported {0}/{1} files", done, files.Count); } Directory.Move(staging, destination); } catch { Console.Error.WriteLine("Incomplete import retained at: " + staging); throw; } }
    }
    private static void FolderFiles(string root, string relative, int depth, List<string> files)
    {
        // Collects paths relative to the root; a reparse point on the folder or on any entry
        // aborts the import.
        Require(depth <= 64, "Folder is too deeply nested."); string directory = Path.Combine(root, relative); Require((File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0, "Linked folders are not supported.");
        foreach (string item in Directory.GetFileSystemEntries(directory)) { FileAttributes attr = File.GetAttributes(item); Require((attr & FileAttributes.ReparsePoint) == 0, "Linked files are not supported."); string name = Path.GetFileName(item); NameCheck(name); string rel = Path.Combine(relative, name); if ((attr & FileAttributes.Directory) != 0) FolderFiles(root, rel, depth + 1, files); else { files.Add(rel); Require(files.Count <= 100000, "Too many game files."); } }
    }
    public static void ImportFolder(string source, string destination)
    {
        source = Path.GetFullPath(source); destination = Path.GetFullPath(destination);
        Require(!Directory.Exists(destination) && !File.Exists(destination), "Data already exists; it will not be overwritten."); string xbe = Path.Combine(source, "default.xbe"); Require(File.Exists(xbe) && new FileInfo(xbe).Length == 6270976 && Hash(File.ReadAllBytes(xbe)) == ExpectedHash, "Select the folder containing the supported US Xbox default.xbe."); Require(Directory.Exists(Path.Combine(source, "pak")) && Directory.Exists(Path.Combine(source, "xmv")), "Game data folders are missing.");
        // Only default.xbe and the pak and xmv trees are copied; anything else in the source
        // folder is ignored.
        var files = new List<string> { "default.xbe" }; FolderFiles(source, "pak", 0, files); FolderFiles(source, "xmv", 0, files); long total = 0; foreach (string f in files) total += new FileInfo(Path.Combine(source, f)).Length; Require(TsfpDiskSpace.Available(destination) > total + 128L * 1024 * 1024, "Not enough disk space for game data.");
        // File.Copy with overwrite false never replaces a file, and the destination appears only
        // after every file is copied.
        string staging = Path.Combine(Path.GetDirectoryName(destination), "Data-import-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(staging); try { foreach (string file in files) { string output = Path.Combine(staging, file); Directory.CreateDirectory(Path.GetDirectoryName(output)); File.Copy(Path.Combine(source, file), output, false); } Directory.Move(staging, destination); } catch { Console.Error.WriteLine("Incomplete import retained at: " + staging); throw; }
    }
    private sealed class Entry { public string Name; public long Offset, Size; }
}
