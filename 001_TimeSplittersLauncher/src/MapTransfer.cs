/*
 * Lists, validates, exports and imports player-built maps stored as fixed-size save files that
 * carry a chunk list, a CRC and a trailing signature. Parse is the single validator: List runs it
 * on every save folder, Unpack runs it on the map inside a package, and ImportInto runs it again
 * after renaming. Export and Import both run under the launcher's save lock and only while the
 * game is closed. A package is a magic string, a JSON header, the map file, optional music, and a
 * SHA-256 over everything before it. On import the map is renamed to a free name and any music
 * reference is rewritten or removed, which means its CRC and signature are recomputed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TimeSplitters.Launcher
{
    public static class MapTransfer
    {
        /// <summary>
        /// Allowed body sizes, each a power-of-two size minus 32 (the first is 32736); a whole map
        /// file is one of these plus the SignatureSize-byte trailer, so 32756 bytes for the
        /// smallest tier.
        /// </summary>
        public static readonly int[] Tiers = { 32 * 1024 - 32, 64 * 1024 - 32, 128 * 1024 - 32, 256 * 1024 - 32, 512 * 1024 - 32 };
        public const string TitleFolder = "UserData/45410066";
        public const string MapFile = "anicemap.mkr";
        public const string MetaFile = "SaveMeta.xbx";
        public const string ExportFolder = "Backups/Maps";
        public const string Extension = ".tsmap";
        public const string BackupReason = "Before map import";
        public const int SignatureSize = 20;
        public const int MaxPieces = 1023;
        public const int MaxNameBytes = 31;
        public const int MaxTileset = 7;
        private const uint Magic = 0x00C77667;
        private const uint Version = 301;
        private const uint InfoTag = 0x00C77668, EndTag = 0x00C7766A;
        public static readonly string[] Prefixes = { "MapMaker: ", "Carte: " };
        public const int MaxMusicBytes = 64 * 1024 * 1024;
        private static readonly byte[] PackageMagic = Encoding.ASCII.GetBytes("TSFPMAP1");
        /// <summary>
        /// Save folder names are exactly twelve uppercase hex digits, the form DirectoryName
        /// produces.
        /// </summary>
        private static readonly Regex SaveDirectory = new Regex(@"\A[0-9A-F]{12}\z");
        /// <summary>
        /// Matches only folders created by ImportInto, whose names use a Guid in "N" format, so
        /// leftover staging folders can be found and removed.
        /// </summary>
        private static readonly Regex Staging = new Regex(@"\A\.tsmap-import-[0-9a-f]{32}\z");
        /// <summary>
        /// Byte offsets inside the map body; the name field at NameOffset holds up to MaxNameBytes
        /// ASCII bytes plus a NUL terminator.
        /// </summary>
        private const int InfoData = 16, UsedOffset = 600, PiecesOffset = 20, TilesetOffset = 26;
        private const int NameOffset = 114, NameField = MaxNameBytes + 1;
        /// <summary>
        /// Upper bound on the JSON header length accepted by Unpack and on the room ReadPackage
        /// allows for it.
        /// </summary>
        private const int MaxHeader = 64 * 1024;

        /// <summary>
        /// Maps a save name to its folder name by reading each UTF-16 code unit as a base-65536
        /// digit reduced modulo a number below 2^48, so the result always fits twelve hex digits
        /// and hash * 0x10000 + character never overflows a ulong. For example, "AB" gives 0x41 *
        /// 65536 + 0x42 = 0x410042, formatted as "000000410042".
        /// </summary>
        public static string DirectoryName(string saveName)
        {
            ulong hash = 0;
            foreach (char character in saveName)
                hash = (hash * 0x10000UL + character) % 281474976710597UL;
            return hash.ToString("X12", CultureInfo.InvariantCulture);
        }

        // MapMaker's CRC32 over every byte up to, but not including, the
        // stored checksum: initial 0xFFFFFFFF, reflected polynomial
        // 0xEDB88320, then a final one's complement.
        public static uint Crc32(byte[] data, int count)
        {
            uint crc = 0xFFFFFFFFu;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return ~crc;
        }

        /// <summary>
        /// Produces the 20-byte HMAC-SHA1 trailer over the first count bytes; Parse compares it
        /// with the bytes after the body, and Rename and RewriteMusic rewrite it after any edit.
        /// </summary>
        public static byte[] Signature(byte[] body, int count)
        {
            using (HMACSHA1 sha1 = new HMACSHA1(new byte[InfoData]))
                return sha1.ComputeHash(body, 0, count);
        }

        /// <summary>
        /// Little-endian 32-bit read and write; for example, bytes 67 76 C7 00 read as 0x00C77667.
        /// </summary>
        private static uint U32(byte[] b, int o) { return b[o] | ((uint)b[o+1] << 8) | ((uint)b[o+2] << 16) | ((uint)b[o+3] << 24); }
        private static void Put32(byte[] b, int o, uint v) { b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); b[o + 2] = (byte)(v >> 16); b[o + 3] = (byte)(v >> 24); }

        /// <summary>
        /// Throws unless the name is 1 to 31 printable ASCII characters with no leading or trailing
        /// space, so it always fits the on-disk name field with its terminator.
        /// </summary>
        public static void ValidName(string name)
        {
            Core.Require(name != null && name.Length > 0 && name.Length <= MaxNameBytes &&
                         name.Trim() == name && name.All(c => c >= 0x20 && c <= 0x7E),
                         "Map names must be 1-" + MaxNameBytes + " plain ASCII characters without leading or trailing spaces.");
        }
        /// <summary>
        /// Looks for the terminator only inside the 32-byte name field; a missing NUL (-1) or an
        /// empty name (end == NameOffset) both fail.
        /// </summary>
        private static string BodyName(byte[] body)
        {
            int end = Array.IndexOf(body, (byte)0, NameOffset, NameField);
            Core.Require(end > NameOffset, "The map's name field is damaged.");
            return Encoding.ASCII.GetString(body, NameOffset, end - NameOffset);
        }

        /// <summary>
        /// Checks, in order, the size tier, header and version, info chunk, stored used length, CRC
        /// and chunk chain, and only then reads the fields. A null name means the name stored in
        /// the body is used. A bad signature does not throw; it is reported through
        /// SignatureMatches.
        /// </summary>
        public static MapEntry Parse(byte[] file, string name)
        {
            Core.Require(file != null && file.Length > SignatureSize, "The map file is empty.");
            int bodySize = file.Length - SignatureSize;
            Core.Require(Tiers.Contains(bodySize),
                "The map file size (" + file.Length + " bytes) is not a MapMaker size tier.");
            Core.Require(U32(file, 0) == Magic && U32(file, 4) == Version, "This is not a supported MapMaker map (unknown header or version).");
            Core.Require(U32(file, 8) == InfoTag && U32(file, 12) >= 588, "The map information chunk is missing.");
            uint used = U32(file, UsedOffset);
            // The CRC is stored at offset used and must fit in the body, so used is at most
            // bodySize - 4; the lower bound keeps it past the fixed header words.
            Core.Require(used >= 24 && used <= bodySize - 4, "The map's stored size does not fit its file.");
            Core.Require(U32(file, (int)used) == Crc32(file, (int)used), "The map's CRC check failed; the file is damaged.");

            // The chunk walk starts at the info chunk at offset 8; each chunk is an 8-byte tag and
            // length header followed by its payload, and the iteration cap bounds the loop even if
            // sizes were zero.
            long cursor = 8;
            bool found = false;
            for (int i = 0; cursor + 8 <= used && i < 100000; i++)
            {
                uint tag = U32(file, (int)cursor), size = U32(file, (int)cursor + 4);
                Core.Require((tag & 0xFFFFFF00u) == 0x00C77600u, "The map has an unknown chunk.");
                if (tag == EndTag)
                {
                    // The end chunk stores its own offset in place of a size and must end exactly
                    // at used, so trailing data before the CRC is rejected.
                    Core.Require(size == cursor && cursor + 8 == used, "The map's end marker is damaged.");
                    found = true; break;
                }
                // Each size is capped at used before it is added, so cursor stays a long well
                // within range and the loop condition stops any walk past the end.
                Core.Require(size <= used, "A map chunk is larger than the map.");
                cursor += 8 + size;
            }
            Core.Require(found, "The map's chunk list is damaged.");

            MapEntry parsed = new MapEntry
            {
                BodySize = bodySize,
                Used = (int)used,
                Pieces = (int)U32(file, PiecesOffset),
                Tileset = file[TilesetOffset] | (file[TilesetOffset + 1] << 8)
            };
            // The tileset is a 16-bit little-endian value read from two bytes, so any value of
            // MaxTileset or more is refused.
            Core.Require(parsed.Tileset < MaxTileset, "The map uses an unknown tileset.");
            Core.Require(parsed.Pieces <= MaxPieces,
                "The map has " + parsed.Pieces + " pieces; this build supports up to " + MaxPieces + ".");
            // Reads the stored name for validation even when a caller-supplied name is used, so a
            // damaged name field always fails.
            BodyName(file);
            parsed.Name = name ?? BodyName(file);
            ValidName(parsed.Name);
            byte[] expected = Signature(file, bodySize);
            // Compares the computed signature with the 20 bytes after the body; file.Length is
            // exactly bodySize + 20 here.
            parsed.SignatureMatches = expected.SequenceEqual(file.Skip(bodySize));
            parsed.MusicName = MapMusicName(file);
            return parsed;
        }

        // Save metadata names are Unicode text.
        private static string ReadMetaName(string path)
        {
            // The size cap keeps the whole-file read small; the text is decoded as UTF-16
            // little-endian with an optional byte-order mark, and the first line starting with
            // "Name=" wins, otherwise null.
            Core.Require(new FileInfo(path).Length <= 4096, "Oversized save metadata.");
            string text = Encoding.Unicode.GetString(File.ReadAllBytes(path)).TrimStart('\uFEFF');
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.StartsWith("Name=", StringComparison.Ordinal)) return line.Substring(5);
            }
            return null;
        }

        private static string Title(string saves) { return Core.PathIn(saves, TitleFolder); }

        /// <summary>
        /// Returns one entry per save folder that has both the metadata and map files, sorted by
        /// ordinal folder name; folders that fail validation are still listed with Problem set, so
        /// callers must check Valid before using an entry.
        /// </summary>
        public static MapEntry[] List(string saves)
        {
            string title = Title(saves);
            if (!Directory.Exists(title)) return new MapEntry[0];
            List<MapEntry> maps = new List<MapEntry>();
            foreach (string directory in Directory.GetDirectories(title).OrderBy(d => d, StringComparer.Ordinal))
            {
                string folder = Path.GetFileName(directory);
                string meta = Path.Combine(directory, MetaFile), file = Path.Combine(directory, MapFile);
                // Folders whose names do not match the hash format, or that lack either file, are
                // skipped silently rather than reported.
                if (!SaveDirectory.IsMatch(folder) || !File.Exists(meta) || !File.Exists(file)) continue;
                MapEntry summary = new MapEntry { Folder = folder };
                try
                {
                    string full = ReadMetaName(meta);
                    // The display name is the metadata name minus the first matching prefix; a
                    // missing Name line leaves full null and prefix null, which fails the next
                    // check.
                    string prefix = full == null ? null : Prefixes.FirstOrDefault(p => full.StartsWith(p, StringComparison.Ordinal));
                    Core.Require(prefix != null, "Not a MapMaker save.");
                    Core.RequireUnlinked(file, "Linked map files are not supported.");
                    // Checks the size before reading so an oversized file is never loaded; the
                    // largest allowed length is the top tier plus the signature.
                    Core.Require(new FileInfo(file).Length <= Tiers.Last() + SignatureSize, "The map file is too large.");
                    MapEntry parsed = Parse(File.ReadAllBytes(file), full.Substring(prefix.Length));
                    parsed.Folder = folder; parsed.Prefix = prefix; summary = parsed;
                }
                catch (Exception ex)
                {
                    // Only I/O, access and data-format failures become a listed problem; every
                    // other exception type is rethrown and aborts the whole listing.
                    if (!(ex is IOException) && !(ex is InvalidDataException) && !(ex is UnauthorizedAccessException)) throw;
                    summary.Problem = ex.Message;
                    // A broken map still shows its raw metadata name, prefix included, when the
                    // metadata can be read.
                    try { summary.Name = ReadMetaName(meta); } catch (Exception metaError) when (metaError is IOException || metaError is InvalidDataException || metaError is UnauthorizedAccessException) { }
                }
                maps.Add(summary);
            }
            return maps.ToArray();
        }

        /// <summary>
        /// Returns the offset of the single custom music chunk, or -1 if there is none. Its 68-byte
        /// payload starts with bytes 1 and 0, then a filename length at byte 10, a zero at byte 11,
        /// and the NUL-terminated name from byte 12.
        /// </summary>
        private static int MusicChunk(byte[] file)
        {
            int used = (int)U32(file, UsedOffset), found = -1;
            for (int cursor = 8; cursor + 8 <= used; )
            {
                uint tag = U32(file, cursor), size = U32(file, cursor + 4);
                if (tag == EndTag) break;
                if (tag == 0xC776F7u)
                {
                    Core.Require(found < 0, "The map has duplicate custom music references.");
                    Core.Require(size == 68 && file[cursor + 8] == 1 && file[cursor + 9] == 0 && file[cursor + 11] == 0,
                                 "The map's custom music reference is damaged.");
                    // The length must leave room for the terminator in the 64-byte name area: for
                    // example, 10 needs byte 22 of the chunk to be zero and bytes 12 to 21 to be
                    // non-zero.
                    int length = file[cursor + 10];
                    Core.Require(length > 0 && length < 64 && file[cursor + 12 + length] == 0 &&
                                 !file.Skip(cursor + 12).Take(length).Contains((byte)0),
                                 "The map's custom music filename is damaged.");
                    found = cursor;
                }
                cursor += 8 + (int)size;
            }
            return found;
        }
        /// <summary>
        /// Accepts a non-empty .wav or .mp3 file name of at most 63 UTF-8 bytes that does not start
        /// with a dot and contains no control characters, DEL, slashes or colon, so it cannot leave
        /// the music folder.
        /// </summary>
        private static bool MusicNameValid(string name)
        {
            return !string.IsNullOrEmpty(name) && name[0] != '.' && Encoding.UTF8.GetByteCount(name) <= MusicLibrary.MaxNameBytes &&
                   (name.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase)) &&
                   name.All(c => c >= 0x20 && c != 0x7F && c != '/' && c != '\\' && c != ':');
        }
        public static string MapMusicName(byte[] file)
        {
            // Without both flag bytes set to 0xFF the map is treated as having no custom music,
            // and the chunk list is not searched.
            if (file[30] != 0xFF || file[31] != 0xFF) return null;
            int chunk = MusicChunk(file);
            if (chunk < 0) return null;
            // Strict UTF-8 decoding throws on malformed bytes instead of substituting replacement
            // characters; the map is then reported as damaged.
            string name;
            try { name = new UTF8Encoding(false, true).GetString(file, chunk + 12, file[chunk + 10]); }
            catch (DecoderFallbackException) { throw new InvalidDataException("The map's custom music filename is damaged."); }
            Core.Require(MusicNameValid(name), "The map's custom music filename is unsafe.");
            return name;
        }
        private static string Hash(byte[] data)
        {
            using (SHA256 sha256 = SHA256.Create())
                return string.Concat(sha256.ComputeHash(data).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
        }
        /// <summary>
        /// Requires at least 12 bytes so both header checks stay in range. A WAV must have RIFF at
        /// offset 0 and WAVE at offset 8. An MP3 must start with an ID3 tag or with 0xFF followed
        /// by a byte whose top three bits are set.
        /// </summary>
        private static void ValidateMusic(string name, byte[] music)
        {
            Core.Require(MusicNameValid(name) && music != null && music.Length >= 12 && music.Length <= MaxMusicBytes,
                         "Shared music must be a WAV or MP3 file up to 64 MiB.");
            bool wav = name.EndsWith(".wav", StringComparison.OrdinalIgnoreCase);
            Core.Require(wav ? Encoding.ASCII.GetString(music, 0, 4) == "RIFF" && Encoding.ASCII.GetString(music, 8, 4) == "WAVE"
                              : Encoding.ASCII.GetString(music, 0, 3) == "ID3" || (music[0] == 0xFF && (music[1] & 0xE0) == 0xE0),
                         "The bundled music has an invalid audio header.");
        }
        /// <summary>
        /// Works on a copy. A null name retags the music chunk so MusicChunk no longer finds it and
        /// zeroes its 68-byte payload. A name replaces the 64-byte filename area and length byte.
        /// Either way, the CRC and the signature are rebuilt in that order, because the signature
        /// covers the CRC.
        /// </summary>
        private static byte[] RewriteMusic(byte[] file, string name)
        {
            byte[] result = (byte[])file.Clone();
            int chunk = MusicChunk(result);
            if (chunk < 0) return result;
            if (name == null) { Put32(result, chunk, 0x00C776F8u); Array.Clear(result, chunk + 8, 68); }
            else
            {
                Core.Require(MusicNameValid(name), "Invalid imported music name.");
                byte[] bytes = Encoding.UTF8.GetBytes(name);
                // Clearing the whole area before copying removes any tail of a longer previous
                // name and leaves the NUL terminator in place, since MusicNameValid limits names
                // to 63 bytes.
                Array.Clear(result, chunk + 12, 64);
                Buffer.BlockCopy(bytes, 0, result, chunk + 12, bytes.Length);
                result[chunk + 10] = (byte)bytes.Length;
            }
            Put32(result, (int)U32(result, UsedOffset), Crc32(result, (int)U32(result, UsedOffset)));
            Buffer.BlockCopy(Signature(result, result.Length - SignatureSize), 0, result, result.Length - SignatureSize, SignatureSize);
            return result;
        }
        /// <summary>
        /// Builds the package bytes. Format 2 is used only when music is bundled. The music's name
        /// comes from the map's own reference, so a map without one fails ValidateMusic.
        /// </summary>
        public static byte[] Pack(MapEntry map, byte[] file, string gameVersion, byte[] music = null)
        {
            Dictionary<string, object> meta = new Dictionary<string, object>
            {
                { "format", music == null ? 1 : 2 }, { "title_id", "45410066" }, { "name", map.Name },
                { "body_size", map.BodySize }, { "tier", map.Tier }, { "used", map.Used },
                { "pieces", map.Pieces }, { "tileset", map.Tileset },
                { "container_version", (int)Version }, { "crc32", U32(file, map.Used).ToString("x8", CultureInfo.InvariantCulture) },
                { "launcher", "1.8.4" }, { "game", gameVersion ?? "" },
                { "exported_utc", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) }
            };
            string musicName = null;
            if (music != null)
            {
                musicName = MapMusicName(file);
                ValidateMusic(musicName, music);
                meta["music_name"] = musicName;
                meta["music_bytes"] = music.Length;
                meta["music_sha256"] = Hash(music);
            }
            // Layout: 8-byte magic, info length, JSON, file length, file, then for format 2 the
            // music length and music, all lengths as 4-byte values that Unpack reads
            // little-endian; the result ends with a SHA-256 of every preceding byte.
            byte[] info = Encoding.UTF8.GetBytes(Json.Encode(meta));
            using (MemoryStream stream = new MemoryStream())
            {
                stream.Write(PackageMagic, 0, PackageMagic.Length);
                stream.Write(BitConverter.GetBytes((uint)info.Length), 0, 4);
                stream.Write(info, 0, info.Length);
                stream.Write(BitConverter.GetBytes((uint)file.Length), 0, 4);
                stream.Write(file, 0, file.Length);
                if (music != null) { stream.Write(BitConverter.GetBytes((uint)music.Length), 0, 4); stream.Write(music, 0, music.Length); }
                // The hash is taken over the bytes written so far and then appended to the same
                // stream, so the final ToArray holds body plus checksum.
                byte[] body = stream.ToArray();
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] checksum = sha256.ComputeHash(body);
                    stream.Write(checksum, 0, checksum.Length);
                }
                return stream.ToArray();
            }
        }
        /// <summary>
        /// NumberStyles.None accepts only plain digits, so signs, spaces or decimals in the JSON
        /// value count as missing.
        /// </summary>
        private static int Number(Dictionary<string, object> meta, string key)
        {
            int value;
            Core.Require(int.TryParse(Json.String(meta, key), NumberStyles.None, CultureInfo.InvariantCulture, out value), "The map file's " + key + " is missing.");
            return value;
        }
        /// <summary>
        /// Checks the whole-package SHA-256 before reading any length, then bounds each length
        /// against the remaining bytes, parses the map, and cross-checks header fields against the
        /// parsed map. Identity is the SHA-256 of the entire package, which Import uses to detect a
        /// changed file.
        /// </summary>
        public static MapPackage Unpack(byte[] package)
        {
            // The minimum length leaves room for the magic, the first length field and the 32-byte
            // checksum.
            Core.Require(package != null && package.Length > PackageMagic.Length + 40 && package.Take(PackageMagic.Length).SequenceEqual(PackageMagic), "This is not a valid .tsmap file, or it is damaged.");
            using (SHA256 sha256 = SHA256.Create())
                Core.Require(sha256.ComputeHash(package, 0, package.Length - 32).SequenceEqual(package.Skip(package.Length - 32)), "This is not a valid .tsmap file, or it is damaged. (checksum mismatch)");
            uint infoLength = U32(package, 8);
            // The info length is capped at MaxHeader, so this uint sum cannot overflow, and the
            // map length field at offset 12 + infoLength must lie before the checksum.
            Core.Require(infoLength > 0 && infoLength <= MaxHeader && 8 + 4 + infoLength + 4 <= package.Length - 32, "This is not a valid .tsmap file, or it is damaged.");
            uint fileLength = U32(package, 12 + (int)infoLength);
            Core.Require(fileLength <= Tiers.Last() + SignatureSize && 8 + 8 + infoLength + fileLength + 32 <= package.Length,
                         "This is not a valid .tsmap file, or it is damaged.");
            Dictionary<string, object> meta;
            try { meta = Json.Object(Encoding.UTF8.GetString(package, 12, (int)infoLength)); }
            catch (Exception ex) { if (ex is OutOfMemoryException) throw; throw new InvalidDataException("This is not a valid .tsmap file, or it is damaged."); }
            Core.Require(meta != null && (Json.String(meta, "format") == "1" || Json.String(meta, "format") == "2"), "This .tsmap file needs a newer launcher.");
            Core.Require(Json.String(meta, "title_id") == "45410066", "This map is for a different game.");
            byte[] file = new byte[fileLength];
            Buffer.BlockCopy(package, 16 + (int)infoLength, file, 0, (int)fileLength);
            MapEntry map = Parse(file, Json.String(meta, "name"));
            Core.Require(Number(meta, "body_size") == map.BodySize && Number(meta, "pieces") == map.Pieces && Number(meta, "used") == map.Used, "The map file's description does not match its contents.");
            // The map file starts at 16 + infoLength, after the magic, the info length, the JSON
            // and the file length field.
            MapPackage result = new MapPackage { Metadata = meta, File = file, Map = map, Identity = Hash(package) };
            // With infoLength 100 and a 32756-byte map, cursor is 32872, so a format 1 package
            // must be exactly 32904 bytes long.
            int cursor = 16 + (int)infoLength + (int)fileLength;
            if (Json.String(meta, "format") == "2")
            {
                Core.Require(cursor + 4 <= package.Length - 32, "This is not a valid .tsmap file, or it is damaged.");
                uint musicLength = U32(package, cursor);
                // Music must run exactly up to the checksum, so no unaccounted bytes can follow
                // it.
                Core.Require(musicLength > 0 && musicLength <= MaxMusicBytes && cursor + 4 + musicLength + 32 == package.Length,
                             "This is not a valid .tsmap file, or it is damaged.");
                result.Music = new byte[musicLength]; Buffer.BlockCopy(package, cursor + 4, result.Music, 0, (int)musicLength);
                result.MusicName = Json.String(meta, "music_name");
                ValidateMusic(result.MusicName, result.Music);
                // The bundled name must equal the map's own music reference, and the stored size
                // and hash must match the extracted bytes.
                Core.Require(result.MusicName == MapMusicName(file) && Number(meta, "music_bytes") == musicLength && Json.String(meta, "music_sha256") == Hash(result.Music), "The bundled music does not match its description.");
            }
            else Core.Require(cursor + 32 == package.Length, "This is not a valid .tsmap file, or it is damaged.");
            return result;
        }
        /// <summary>
        /// Keeps letters, digits, hyphen, underscore and space and replaces everything else with an
        /// underscore. For example, "A/B:C" becomes "A_B_C". A name that trims to nothing becomes
        /// "map".
        /// </summary>
        public static string SafeFileName(string name)
        {
            StringBuilder safe = new StringBuilder();
            foreach (char character in name)
                safe.Append(char.IsLetterOrDigit(character) || character == '-' || character == '_' || character == ' ' ? character : '_');
            string value = safe.ToString().Trim();
            return value.Length == 0 ? "map" : value;
        }
        private static void CheckClosed(string action) { Core.Require(!Core.GameRunning(), "Close the game before " + action + " MapMaker maps."); }

        // Export never changes the installed file. The source is reparsed before being copied
        // and the archive is written atomically.
        public static string Export(string root, string folder, string target, bool installationLockHeld = false, bool includeMusic = false)
        {
            // The .launcher folder must exist before the save lock is taken; the lock covers
            // listing, reading and writing so the save cannot change between them.
            Directory.CreateDirectory(Core.PathIn(root, ".launcher"));
            using (LauncherPlatform.AcquireSaveLock(root, installationLockHeld))
            {
                CheckClosed("exporting");
                string saves = SaveLocations.Resolve(root);
                MapEntry[] maps = List(saves);
                // Looks the map up again by folder under the lock, so a map deleted or damaged
                // since the caller listed it is refused.
                MapEntry map = maps.FirstOrDefault(m => m.Folder == folder);
                Core.Require(map != null, "That map is no longer in the save folder.");
                Core.Require(map.Valid, "This map cannot be exported: " + map.Problem);
                // The bytes read here are the ones packed, and verification below compares the
                // round-tripped copy against these same bytes.
                byte[] file = File.ReadAllBytes(Path.Combine(Title(saves), folder, MapFile)), music = null;
                string musicName = MapMusicName(file);
                if (includeMusic && musicName != null)
                {
                    string musicPath = Core.PathIn(root, LauncherPlatform.Music(root) + "/" + musicName);
                    Core.RequireUnlinked(musicPath, "Linked music files cannot be bundled.");
                    Core.Require(File.Exists(musicPath) && new FileInfo(musicPath).Length <= MaxMusicBytes,
                                 "The map's music is missing or exceeds 64 MiB. Uncheck Include custom music to export the map alone.");
                    music = File.ReadAllBytes(musicPath);
                    ValidateMusic(musicName, music);
                }
                byte[] package = Pack(map, file, Core.InstalledVersion(root), music);
                // Without a target, the package goes to the export folder, numbered " (2)", " (3)"
                // and so on until a free file name is found.
                if (target == null)
                {
                    string directory = Core.PathIn(root, ExportFolder);
                    Directory.CreateDirectory(directory);
                    string safe = SafeFileName(map.Name);
                    target = Path.Combine(directory, safe + Extension);
                    for (int copy = 2; File.Exists(target); copy++)
                        target = Path.Combine(directory, safe + " (" + copy + ")" + Extension);
                }
                target = Path.GetFullPath(target);
                // The trailing separator makes this a true folder-prefix test, so a sibling folder
                // whose name merely starts with the saves path is not refused.
                Core.Require(!target.StartsWith(Path.GetFullPath(saves).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, SaveLocations.Comparison),
                             "Choose a location outside the save folder.");
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Writes to a side file first and unpacks it from disk, so a bad write never
                // replaces an existing target.
                string temporary = target + ".new";
                File.WriteAllBytes(temporary, package);
                Core.Require(Unpack(File.ReadAllBytes(temporary)).File.SequenceEqual(file),
                             "The exported file did not verify.");
                // File.Replace is used when the target already exists, because File.Move fails on
                // an existing destination.
                if (File.Exists(target)) File.Replace(temporary, target, null); else File.Move(temporary, target);
                return target;
            }
        }
        /// <summary>
        /// Tries the name, then "name (2)" up to "name (999)". A candidate is skipped when a listed
        /// map already has that name, compared case-insensitively, or when the folder for prefix +
        /// candidate already exists.
        /// </summary>
        public static string UniqueName(string saves, string name, string prefix)
        {
            ValidName(name);
            string title = Title(saves);
            HashSet<string> used = new HashSet<string>(List(saves).Where(m => m.Name != null).Select(m => m.Name), StringComparer.OrdinalIgnoreCase);
            for (int n = 1; n < 1000; n++)
            {
                string suffix = n == 1 ? "" : " (" + n + ")";
                // Truncates so name plus suffix still fits 31 bytes; for example, a 31-character
                // name with " (2)" keeps its first 27 characters, with trailing spaces trimmed
                // before the suffix.
                string candidate = (name.Length + suffix.Length > MaxNameBytes ? name.Substring(0, MaxNameBytes - suffix.Length).TrimEnd(' ') : name) + suffix;
                if (used.Contains(candidate)) continue;
                if (!Directory.Exists(Path.Combine(title, DirectoryName(prefix + candidate)))) return candidate;
            }
            throw new InvalidDataException("No free name for this map; rename some maps first.");
        }
        /// <summary>
        /// Writes the new name into a copy's name field and always rebuilds the CRC and signature,
        /// even when the name is unchanged.
        /// </summary>
        public static byte[] Rename(byte[] file, string name)
        {
            ValidName(name);
            int bodySize = file.Length - SignatureSize;
            byte[] result = (byte[])file.Clone();
            string oldName = BodyName(result);
            if (oldName != name)
            {
                byte[] nameBytes = Encoding.ASCII.GetBytes(name);
                // A longer name may only spill into bytes that are already zero; for example,
                // renaming "Base" to "Bases2" requires field bytes 5 and 6 to be zero.
                for (int i = oldName.Length + 1; i < Math.Min(NameField, nameBytes.Length + 1); i++)
                    Core.Require(result[NameOffset + i] == 0, "The map's name field cannot hold a longer name.");
                // Writes the new name and zero-fills through the end of whichever name is longer,
                // plus its terminator, never past the 32-byte field.
                for (int i = 0; i < Math.Max(oldName.Length, nameBytes.Length) + 1 && i < NameField; i++)
                    result[NameOffset + i] = i < nameBytes.Length ? nameBytes[i] : (byte)0;
            }
            int used = (int)U32(result, UsedOffset);
            Put32(result, used, Crc32(result, used));
            Buffer.BlockCopy(Signature(result, bodySize), 0, result, bodySize, SignatureSize);
            return result;
        }
        /// <summary>
        /// Deletes a staging folder only if it holds nothing but the map and metadata files;
        /// anything else throws and leaves the folder untouched.
        /// </summary>
        private static void RemoveStaging(string dir)
        {
            foreach (string file in Directory.GetFiles(dir))
            {
                string name = Path.GetFileName(file);
                // Exact ownership: refuse (and keep everything) if the folder
                // contains anything the launcher did not create itself.
                Core.Require(name == MapFile || name == MetaFile, "Unexpected file in a map import folder; it was kept.");
            }
            Core.Require(Directory.GetDirectories(dir).Length == 0, "Unexpected folder in a map import folder; it was kept.");
            foreach (string file in Directory.GetFiles(dir)) File.Delete(file);
            Directory.Delete(dir);
        }
        /// <summary>
        /// Writes a package's map into a new save folder under a unique name. Files are built in a
        /// uniquely named staging folder and moved into place in a single directory move, then the
        /// save is listed again to confirm it parses under the chosen name.
        /// </summary>
        public static MapEntry ImportInto(string saves, MapPackage package, string prefix = "MapMaker: ")
        {
            Core.Require(Prefixes.Contains(prefix), "Unknown map prefix.");
            string title = Title(saves);
            Directory.CreateDirectory(title);
            // Leftover staging folders from an interrupted import are removed first so they cannot
            // be confused with saves.
            foreach (string dir in Directory.GetDirectories(title))
            {
                string name = Path.GetFileName(dir);
                if (Staging.IsMatch(name)) RemoveStaging(dir);
            }
            string mapName = UniqueName(saves, package.Map.Name, prefix);
            // If the package still carries music here, the map's music reference is removed,
            // because no music file was installed for it. The renamed result is parsed again to
            // check it.
            byte[] file = Rename(package.Music != null ? RewriteMusic(package.File, null) : package.File, mapName); Parse(file, mapName);
            string folder = DirectoryName(prefix + mapName), destination = Path.Combine(title, folder);
            string staging = Path.Combine(title, ".tsmap-import-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            try
            {
                // CreateNew makes each write fail rather than overwrite an existing file.
                using (FileStream stream = new FileStream(Path.Combine(staging, MapFile), FileMode.CreateNew, FileAccess.Write)) stream.Write(file, 0, file.Length);
                // The metadata is written as UTF-16 with a byte-order mark and a "Name=" line, the
                // form ReadMetaName reads back.
                byte[] meta = Encoding.Unicode.GetBytes("\uFEFF" + "Name=" + prefix + mapName + "\r\n");
                using (FileStream stream = new FileStream(Path.Combine(staging, MetaFile), FileMode.CreateNew, FileAccess.Write)) stream.Write(meta, 0, meta.Length);
                // The destination is checked once more right before the move, since the name was
                // chosen earlier.
                Core.Require(!Directory.Exists(destination), "A save with this name appeared during import; nothing was replaced.");
                Directory.Move(staging, destination);
            }
            catch { if (Directory.Exists(staging)) RemoveStaging(staging); throw; }
            MapEntry result = List(saves).FirstOrDefault(m => m.Folder == folder);
            Core.Require(result != null && result.Valid && result.Name == mapName, "The imported map did not verify.");
            return result;
        }
        /// <summary>
        /// Names a music file by its content: "m_", the SHA-256 in lowercase base 32, then the
        /// lowercased extension. The 256 hash bits give 51 full 5-bit characters and one padded
        /// character, so a 52-character code.
        /// </summary>
        private static string ContentName(byte[] bytes, string extension)
        {
            const string alphabet = "abcdefghijklmnopqrstuvwxyz234567"; byte[] hash; using (SHA256 sha256 = SHA256.Create()) hash = sha256.ComputeHash(bytes);
            StringBuilder text = new StringBuilder("m_"); int bits = 0, buffer = 0; foreach (byte value in hash) { buffer = (buffer << 8) | value; bits += 8; while (bits >= 5) { bits -= 5; text.Append(alphabet[(buffer >> bits) & 31]); } } if (bits > 0) text.Append(alphabet[(buffer << (5 - bits)) & 31]); return text + extension.ToLowerInvariant();
        }
        /// <summary>
        /// Installs bundled music into the music folder under its content name and returns the file
        /// name used. If a file with that name already holds identical bytes it is reused, and
        /// nothing is ever overwritten.
        /// </summary>
        private static string InstallMusic(string root, MapPackage package)
        {
            string directory = Core.PathIn(root, LauncherPlatform.Music(root)); Directory.CreateDirectory(directory); Core.RequireUnlinked(directory, "Linked music folders are not supported.");
            string name = ContentName(package.Music, Path.GetExtension(package.MusicName)), destination = Path.Combine(directory, name);
            // The name match ignores case, so an existing file differing only in letter case is
            // found and compared.
            string[] same = Directory.GetFiles(directory).Where(f => Path.GetFileName(f).Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (same.Length > 0) { foreach (string file in same) { Core.RequireUnlinked(file, "Linked music files are not supported."); Core.Require(new FileInfo(file).Length == package.Music.Length && Hash(File.ReadAllBytes(file)) == Hash(package.Music), "A different file occupies the bundled music's content name. Nothing was replaced."); } return Path.GetFileName(same[0]); }
            // Only files that pass MusicNameValid count toward the 64-track limit, so dot-prefixed
            // staging files are never counted.
            Core.Require(Directory.GetFiles(directory).Count(f => MusicNameValid(Path.GetFileName(f))) < MusicLibrary.MaxTracks, "The music library is full. Import the map only or remove a track first.");
            // The staging file is hashed back from disk before the move, and the finally block
            // deletes it if the move did not happen.
            string staging = Path.Combine(directory, ".music-bundle-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (FileStream stream = new FileStream(staging, FileMode.CreateNew, FileAccess.Write)) stream.Write(package.Music, 0, package.Music.Length);
                Core.Require(Hash(File.ReadAllBytes(staging)) == Hash(package.Music), "The imported music did not verify."); File.Move(staging, destination); return name;
            }
            finally { if (File.Exists(staging)) File.Delete(staging); }
        }
        public static MapPackage ReadPackage(string path)
        {
            // The cap covers the largest map file, the largest header and music, and 68 bytes of
            // room for the magic, length fields and checksum, so no larger file is read.
            Core.Require(new FileInfo(path).Length <= Tiers.Last() + SignatureSize + MaxHeader + MaxMusicBytes + 68, "This file is too large to be a .tsmap map.");
            return Unpack(File.ReadAllBytes(path));
        }
        public static MapEntry Import(string root, string packagePath, IProgress<string> progress, CancellationToken token,
                                      bool installationLockHeld = false, bool includeMusic = false, string expectedIdentity = null)
        {
            MapPackage package = ReadPackage(packagePath);
            // Comparing the package hash with the one recorded when the file was chosen refuses a
            // file that changed in between.
            Core.Require(expectedIdentity == null || package.Identity == expectedIdentity, "The selected file changed. Choose it again before importing.");
            Directory.CreateDirectory(Core.PathIn(root, ".launcher"));
            using (LauncherPlatform.AcquireSaveLock(root, installationLockHeld))
            {
                CheckClosed("importing");
                // Pending backup recovery runs before the saves location is resolved and before a
                // new backup is taken.
                SaveBackups.Recover(root);
                string saves = SaveLocations.Resolve(root);
                SaveBackups.CreateLocked(root, BackupReason, progress, token);
                token.ThrowIfCancellationRequested();
                // The game is checked again because it may have been started while the backup was
                // being made.
                CheckClosed("importing");
                if (package.Music != null)
                {
                    // With includeMusic the reference is pointed at the installed content name;
                    // otherwise it is removed. Clearing Music afterwards stops ImportInto from
                    // removing it a second time.
                    string musicName = includeMusic ? InstallMusic(root, package) : null;
                    package.File = RewriteMusic(package.File, musicName);
                    package.Music = null;
                }
                return ImportInto(saves, package);
            }
        }
    }
}
