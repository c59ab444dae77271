/*
 * Two plain data holders. MapEntry describes a map found on disk, treats it as exportable only
 * while Problem is null, and gives a readable list label. MapPackage carries an exportable map's
 * bytes, music and metadata along with its MapEntry.
 */
using System.Collections.Generic;
using System.IO;

namespace TimeSplitters.Launcher
{
    public sealed class MapEntry
    {
        public string Folder;
        public string Name;
        public string Prefix;
        public string Problem;       // null when the map can be exported
        public string MusicName;
        public int BodySize;
        public int Used;
        public int Pieces;
        public int Tileset;
        public bool SignatureMatches;

        public bool Valid { get { return Problem == null; } }

        /// <summary>
        /// Integer division after adding 32 bytes, so 2000 gives 2032/1024 = "1 KB" and 1000 gives
        /// "0 KB".
        /// </summary>
        public string Tier { get { return ((BodySize + 32) / 1024) + " KB"; } }

        public override string ToString()
        {
            // Falls back to Folder when Name is null.
            if (!Valid) return (Name ?? Folder) + " (cannot be exported: " + Problem + ")";
            return Name + " - " + Pieces + " pieces, " + Tier + " file";
        }
    }

    public sealed class MapPackage
    {
        public Dictionary<string, object> Metadata;
        public byte[] File;
        public byte[] Music;
        public string MusicName;
        public string Identity;
        public MapEntry Map;
    }
}
