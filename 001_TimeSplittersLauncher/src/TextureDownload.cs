/*
 * Checks, verifies and installs an optional texture pack described by a JSON manifest. Check
 * fetches the manifest under a time limit and Parse turns it into a TextureRelease of zip parts,
 * each part optionally carrying an index of file names to SHA-256 hashes. Verify and DownloadBytes
 * compare the installed files with that index, or with per-part receipts, to work out which parts
 * need fetching. Install then handles each outstanding part in turn: download, check the archive
 * against its index, unpack, and record a receipt. State is shared only through files under the
 * root's .launcher folder: the pack receipt, the part receipts and the opt-in marker.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Tracing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Cache;
using System.Management;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Threading.Tasks;
namespace TimeSplitters.Launcher
{
    public static class TextureDownload
    {
        public const string ManifestUrl = "https://raw.githubusercontent.com/" + ReleaseClient.Repository + "/main/config/texture-download.json";
        /// <summary>
        /// Tallies the result of Verify: per-file counts, plus the summed size of every part that
        /// holds at least one missing or changed file.
        /// </summary>
        public sealed class Verification
        {
            public int Matched;
            public int Missing;
            public int Changed;
            public long DownloadBytes;
            public string Summary
            {
                // Example: Matched 10, Missing 2, Changed 1 gives "10 verified · 2 missing · 1
                // changed pack files." followed by the repair advice, because 2 + 1 is not 0.
                get { return Matched + " verified · " + Missing + " missing · " + Changed + " changed pack files. " + (Missing + Changed == 0 ? "No repair download needed." : "Download / update textures to repair the pack. Custom files are kept."); }
            }
        }
        /// <summary>
        /// Reads the pack receipt that Install writes last, so a version appears here only after
        /// every part of a run has succeeded.
        /// </summary>
        public static string InstalledVersion(string root)
        {
            try
            {
                string receipt = Core.PathIn(root, ".launcher/texture-pack.json");
                if (!File.Exists(receipt)) return "No published pack recorded";
                Core.Require(new FileInfo(receipt).Length <= 4096, "Oversized texture receipt.");
                var values = Json.Object(File.ReadAllText(receipt));
                string version = Json.String(values, "version");
                // A version such as "1.2.0-alpha.1" is returned as it is, while "1.2" or a value
                // with upper-case letters falls back to the local-pack text.
                return Regex.IsMatch(version, @"\A[0-9]+\.[0-9]+\.[0-9]+(?:-[a-z0-9.]+)?\z") ? version : "Unknown (local pack)";
            }
            catch (Exception error)
            {
                // Only IO, data, argument and invalid-operation failures become the "needs
                // attention" text; any other exception propagates to the caller.
                if (!(error is IOException || error is InvalidDataException || error is ArgumentException || error is InvalidOperationException)) throw;
                return "Unknown (record needs attention)";
            }
        }
        public static Verification Verify(string root, TextureRelease pack, CancellationToken token)
        {
            // Parse fills Files only for schema 3, and then adds one entry per part, so the counts
            // match only for indexed packs; schema 1 packs stop here.
            Core.Require(pack.Files.Count == pack.Parts.Count, "This older pack has no per-file index. Use Download / update textures to validate its parts.");
            var result = new Verification();
            string destination = TexturePack.Destination(root);
            foreach (var part in pack.Parts)
            {
                bool partChanged = false;
                foreach (var file in pack.Files[part.AssetName])
                {
                    token.ThrowIfCancellationRequested();
                    string target = Core.PathIn(destination, file.Key);
                    if (!File.Exists(target)) { result.Missing++; partChanged = true; continue; }
                    // Files larger than 24 MiB (24L << 20 = 25,165,824 bytes) are counted as
                    // changed without being hashed.
                    if (new FileInfo(target).Length > 24L << 20 || Core.Hash(target) != file.Value) { result.Changed++; partChanged = true; continue; }
                    result.Matched++;
                }
                // The whole part is counted once, however many of its files differ. For example,
                // one missing file in a 30 MiB part adds 30 MiB.
                if (partChanged) result.DownloadBytes += part.Size;
            }
            return result;
        }
        public static TextureRelease Parse(string text)
        {
            var values = Json.Object(text);
            // The values == null tests let a manifest that fails to parse get past these two
            // checks and fail at the schema check with the "unavailable" message instead.
            Core.Require(values == null || Json.String(values, "delivery") != "bundled", "Textures are included with game downloads. Install or update the game through the launcher, then select Display settings → Textures → Enhanced.");
            // A manifest without a "published" key is treated as published; only an explicit false
            // value stops here.
            Core.Require(values == null || !values.ContainsKey("published") || Json.Flag(values, "published"), "The optional texture pack is not published yet. Your installed textures and Classic mode remain available.");
            // Schema "3" carries per-file indexes for each part; schema "1" lists only the parts.
            bool indexed = values != null && Json.String(values, "schema") == "3";
            Core.Require(values != null && (indexed || Json.String(values, "schema") == "1"), "Texture download information is unavailable or unsupported.");
            string version = Json.String(values, "version");
            Core.Require(Regex.IsMatch(version, "^[0-9]+\\.[0-9]+\\.[0-9]+(?:-[a-z0-9.]+)?$"), "Invalid texture pack version.");
            var pack = new TextureRelease { Version = version };
            // Numbers arrive as strings and must parse, be positive and stay within
            // TexturePack.Budget bytes and 20,000 textures.
            Core.Require(long.TryParse(Json.String(values, "installed_bytes"), out pack.Bytes) && pack.Bytes > 0 && pack.Bytes <= TexturePack.Budget
                && int.TryParse(Json.String(values, "texture_count"), out pack.Count) && pack.Count > 0 && pack.Count <= 20000
                , "Texture pack exceeds supported installation limits.");
            object rawParts; Core.Require(values.TryGetValue("parts", out rawParts) && rawParts is System.Collections.IList, "Texture download parts are missing.");
            var parts = ((System.Collections.IList)rawParts).Cast<object>().ToArray();
            Core.Require(parts.Length > 0 && parts.Length <= 256, "Invalid texture download part count.");
            // Shared across all parts, so a file name may appear in only one part of the pack.
            var indexedNames = new System.Collections.Generic.HashSet<string>();
            foreach (object rawPart in parts)
            {
                var item = rawPart as System.Collections.Generic.Dictionary<string, object>;
                Core.Require(item != null, "Invalid texture download part.");
                string name = Json.String(item, "name"), digest = Json.String(item, "sha256");
                long size = 0;
                // Part names run from textures-000.zip to textures-999.zip, and the size cap 64 <<
                // 20 is 67,108,864 bytes.
                Core.Require(Regex.IsMatch(name, @"^textures-[0-9]{3}\.zip$") && Regex.IsMatch(digest, @"^[0-9a-f]{64}$")
                    && long.TryParse(Json.String(item, "size"), out size) && size > 0 && size <= 64 << 20, "Texture download size, name or checksum is invalid.");
                Dictionary<string, string> files = null;
                if (indexed)
                {
                    object rawFiles; Core.Require(item.TryGetValue("files", out rawFiles) && rawFiles is Dictionary<string, object>, "Texture file index is missing.");
                    var fileIndex = (Dictionary<string, object>)rawFiles;
                    Core.Require(fileIndex.Count > 0 && fileIndex.Count <= 40000, "Invalid texture file count.");
                    files = new Dictionary<string, string>();
                    foreach (var file in fileIndex)
                    {
                        string checksum = file.Value as string;
                        // Names are exactly 16 lower-case hex characters plus .dds or .json, which
                        // keeps them a single file name when joined to the destination folder.
                        Core.Require(Regex.IsMatch(file.Key, @"\A[0-9a-f]{16}\.(dds|json)\z") && checksum != null && Regex.IsMatch(checksum, @"\A[0-9a-f]{64}\z") && indexedNames.Add(file.Key)
                            , "Invalid or duplicate indexed texture.");
                        files.Add(file.Key, checksum);
                    }
                    // Each texture must come as a pair. For example, "0123456789abcdef.dds"
                    // requires "0123456789abcdef.json" in the same part, and the reverse.
                    Core.Require(files.Keys.All(f => files.ContainsKey(Path.ChangeExtension(f, f.EndsWith(".dds") ? ".json" : ".dds"))), "Incomplete indexed texture pair.");
                    Core.Require(!pack.Files.ContainsKey(name), "Duplicate texture download part.");
                    pack.Files.Add(name, files);
                }

                // The download URL is built from the release tag "textures-v" plus the version,
                // and not taken from the manifest. ChecksumUrl is left empty because the digest is
                // carried inline.
                string url = "https://github.com/" + ReleaseClient.Repository + "/releases/download/textures-v" + version + "/" + name;
                ReleaseClient.ValidateDownloadUrl(url);
                pack.Parts.Add(new Release { Tag = version, AssetName = name, AssetUrl = url, Size = size, Digest = "sha256:" + digest, ChecksumUrl = "" });
            }
            // Repeats the duplicate-name check for schema 1, where the Files check above is
            // skipped.
            Core.Require(pack.Parts.Select(p => p.AssetName).Distinct().Count() == pack.Parts.Count, "Duplicate texture download part.");
            // Each texture has a .dds and a .json entry, so texture_count 500 requires exactly
            // 1,000 indexed names.
            Core.Require(!indexed || indexedNames.Count == pack.Count * 2, "Texture count does not match the file index.");
            return pack;
        }
        /// <summary>
        /// Opting in is recorded only by whether the marker file exists; its contents are never
        /// read.
        /// </summary>
        public static bool OptedIn(string root) { return File.Exists(Core.PathIn(root, ".launcher/texture-opt-in.json")); }
        public static void SetOptedIn(string root, bool value)
        {
            string marker = Core.PathIn(root, ".launcher/texture-opt-in.json");
            if (value) Core.Write(marker, "{\"schema\":1}");
            else if (File.Exists(marker)) File.Delete(marker);
        }
        /// <summary>
        /// Hashes the installed files of every part, so it can take a while; the token lets callers
        /// stop it between files.
        /// </summary>
        public static long DownloadBytes(string root, TextureRelease pack, CancellationToken token)
        {
            return pack.Parts.Where(p => !InstalledPart(root, pack, p, token)).Sum(p => p.Size);
        }

        private static bool InstalledPart(string root, TextureRelease pack, Release part, CancellationToken token)
        {
            Dictionary<string, string> files;
            // Indexed parts are checked against the manifest; parts without an index fall back to
            // the receipt written by RecordPart after an earlier install.
            return !pack.Files.TryGetValue(part.AssetName, out files) ? InstalledPart(root, part, token) : FilesMatch(root, files, token);
        }

        private static bool FilesMatch(string root, Dictionary<string, string> files, CancellationToken token)
        {
            foreach (var file in files)
            {
                token.ThrowIfCancellationRequested();
                string target = Core.PathIn(TexturePack.Destination(root), file.Key);
                // Uses the same 24 MiB size guard and hash comparison as Verify, but stops at the
                // first mismatch.
                if (!File.Exists(target) || new FileInfo(target).Length > 24L << 20 || Core.Hash(target) != file.Value) return false;
            }
            return true;
        }

        /// <summary>
        /// Does nothing for parts without an index. Otherwise the archive must contain exactly the
        /// indexed files, each with a matching hash, before anything is unpacked.
        /// </summary>
        private static void VerifyIndex(TextureRelease pack, Release part, string zip)
        {
            Dictionary<string, string> files;
            if (!pack.Files.TryGetValue(part.AssetName, out files)) return;
            using (var archive = ZipFile.OpenRead(zip))
            {
                // Equal counts together with the seen set below mean that every indexed name
                // appears exactly once and nothing else is present.
                Core.Require(archive.Entries.Count == files.Count, "Texture archive differs from its file index.");
                var seen = new System.Collections.Generic.HashSet<string>();
                long expanded = 0;
                foreach (var entry in archive.Entries)
                {
                    string expected;
                    // Per-entry caps are 64 KiB for .json and 24 MiB for .dds, using the
                    // uncompressed length recorded in the archive.
                    Core.Require(files.TryGetValue(entry.FullName, out expected) && seen.Add(entry.FullName) && entry.Length > 0 && entry.Length <= (entry.FullName.EndsWith(".json") ? 64L << 10 : 24L << 20), "Unexpected indexed texture file.");
                    expanded += entry.Length;
                    // The running total limits the expanded part to 64 MiB, even when each entry
                    // is within its own cap.
                    Core.Require(expanded <= 64L << 20, "Expanded texture part exceeds its limit.");
                    using (var input = entry.Open()) using (var sha = SHA256.Create())
                        Core.Require(BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant() == expected, "Indexed texture checksum mismatch.");
                }
            }
        }

        public static async Task<TextureRelease> Check(ReleaseClient client, CancellationToken token)
        {
            using (var source = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The linked source adds a 30-second limit without cancelling the caller's token.
                source.CancelAfter(TimeSpan.FromSeconds(30));
                try
                {
                    string manifest = await client.ReadTextureManifest(source.Token).ConfigureAwait(false);
                    Core.Require(!string.IsNullOrWhiteSpace(manifest), "The optional texture pack has not been published yet. Your installed textures and Classic mode remain available.");
                    return Parse(manifest);
                }
                catch (OperationCanceledException)
                {
                    // If the caller cancelled, their cancellation propagates; otherwise the
                    // 30-second limit fired and is reported as a timeout.
                    token.ThrowIfCancellationRequested();
                    throw new TimeoutException("Texture download check timed out. Try again when your connection is available.");
                }
            }
        }

        public static async Task Install(string root, ReleaseClient client, TextureRelease pack, IProgress<string> progress, CancellationToken token)
        {
            Core.Require(!Core.GameRunning(), "Close the game before downloading textures.");
            string zip = Core.PathIn(root, ".launcher/texture-download.zip");
            string staging = Core.PathIn(root, ".launcher/downloads/textures");
            // Recover runs, and 160 MiB of free space is required, before any part is touched.
            TexturePack.Recover(root); Core.CheckSpace(root, 160L << 20);
            for (int i = 0; i < pack.Parts.Count; i++)
            {
                token.ThrowIfCancellationRequested(); var part = pack.Parts[i]; string label = "Part " + (i + 1) + " of " + pack.Parts.Count;
                // Parts whose files already verify are skipped, so an interrupted install resumes
                // where it stopped.
                if (await Task.Run(() => InstalledPart(root, pack, part, token), token).ConfigureAwait(false)) { if (progress != null) progress.Report(label + " · already installed and verified"); continue; }
                if (File.Exists(zip))
                {
                    // This check sits outside the try, so an oversized leftover zip stops the
                    // install and is not deleted by the finally below.
                    Core.Require(new FileInfo(zip).Length <= 64L << 20, "Unexpected texture download file was kept for inspection.");
                    // A leftover zip is reused only if its size and hash match this part;
                    // Substring(7) strips the "sha256:" prefix. Otherwise it is deleted and
                    // downloaded again.
                    if (new FileInfo(zip).Length != part.Size || Core.Hash(zip) != part.Digest.Substring(7)) File.Delete(zip);
                }
                try
                {
                    if (!File.Exists(zip)) await client.Download(part, zip, new TransferProgress(s => { if (progress != null) progress.Report(label + " · " + s.Summary); }), token, staging).ConfigureAwait(false);
                    await Task.Run(() => VerifyIndex(pack, part, zip), token).ConfigureAwait(false);
                    await Task.Run(() => TexturePack.Install(root, zip, progress, token), token).ConfigureAwait(false);
                    // Runs after unpacking, so the receipt holds the hashes of the files as
                    // installed.
                    RecordPart(root, part, zip);
                    DownloadTransfer.Forget(staging);
                }
                finally { if (File.Exists(zip)) File.Delete(zip); }
            }
            DownloadTransfer.Forget(staging);
            // Written only after every part has succeeded; InstalledVersion reads this version
            // back.
            Core.Write(Core.PathIn(root, ".launcher/texture-pack.json"), Json.Encode(new { version = pack.Version, texture_count = pack.Count }));
        }

        /// <summary>
        /// Receipts are named by the part's digest, so a republished part with new content gets a
        /// new receipt and the old one no longer matches.
        /// </summary>
        private static string Receipt(string root, Release part) { return Core.PathIn(root, ".launcher/texture-parts/" + part.Digest.Substring(7) + ".json"); }
        internal static bool InstalledPart(string root, Release part, CancellationToken token)
        {
            try
            {
                // A missing receipt, or one larger than 4 MiB, counts as not installed.
                string receipt = Receipt(root, part); if (!File.Exists(receipt) || new FileInfo(receipt).Length > 4194304) return false;
                var values = Json.Serializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(receipt));
                if (values == null || values.Count == 0 || values.Count > 40000) return false;
                foreach (var value in values)
                {
                    token.ThrowIfCancellationRequested();
                    // Each key must be a bare texture file name before it is joined to the
                    // destination path.
                    if (!Regex.IsMatch(value.Key, @"^[0-9a-f]{16}\.(dds|json)$")) return false;
                    string target = Core.PathIn(TexturePack.Destination(root), value.Key);
                    if (!File.Exists(target) || new FileInfo(target).Length > 24L << 20 || Core.Hash(target) != value.Value) return false;
                }
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (ArgumentException) { return false; }
        }
        /// <summary>
        /// For each .dds entry, hashes both the installed .dds and its .json sibling by bare file
        /// name, taking them from the destination folder rather than from the archive.
        /// </summary>
        private static void RecordPart(string root, Release part, string zip)
        {
            var values = new Dictionary<string, string>();
            using (var archive = ZipFile.OpenRead(zip))
                foreach (var entry in archive.Entries)
                    if (entry.FullName.EndsWith(".dds", StringComparison.Ordinal))
                    {
                        string name = Path.GetFileName(entry.FullName);
                        foreach (string file in new[] { name, Path.ChangeExtension(name, ".json") })
                            values[file] = Core.Hash(Core.PathIn(TexturePack.Destination(root), file));
                    }
            Core.Write(Receipt(root, part), Json.Encode(values));
        }
        public static string Description(TextureRelease pack, long? downloadBytes = null)
        {
            // When downloadBytes is null, every part's size is counted. For example, 157,286,400
            // bytes is shown as "150.0 MiB"; the texture count uses the current culture's
            // separators.
            return "Download texture pack " + pack.Version + "? " + pack.Count.ToString("N0")
                + " replacements, " + ((downloadBytes ?? pack.Parts.Sum(p => p.Size)) / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture)
                + " MiB download, " + (pack.Bytes / 1048576.0).ToString("N0", CultureInfo.InvariantCulture)
                + " MiB installed. This alpha covers part of the game. Matching texture keys are updated; other textures, saves and settings are kept.";
        }
    }
}
