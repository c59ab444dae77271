/*
 * Builds fake release sources and installations for the tests. Asset writes each file under
 * <folder>/<tag>/<name> and returns its record with name, size, SHA-256 digest and download URL;
 * Entry wraps records into a release, and Publish writes the releases as releases.json. Game and
 * Launcher produce the two kinds of release, each zip carrying a manifest of per-file hashes.
 * Install writes files and a BUILD.json as an installed release would leave them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TimeSplitters.Launcher;

namespace TimeSplitters.Tests {
    /// <summary>
    /// A release folder as LocalReleaseSource serves it: releases.json in the shape of the release
    /// list, and each asset under &lt;tag&gt;/&lt;name&gt;.
    /// </summary>
    static class ReleaseFolder {
        /// <summary>
        /// The download URL is only recorded in each asset record; the bytes themselves sit in the
        /// folder.
        /// </summary>
        const string Download = "https://github.com/" + ReleaseClient.Repository + "/releases/download/";

        internal static Dictionary<string, string> GameFiles(string marker) {
            // The marker goes into the game and script contents so that releases differ, while the
            // settings file is the same for every marker.
            return new Dictionary<string, string> { { "Bin/futureperfect_recomp.exe", "game " + marker }, { "Launch.ps1", "launch " + marker }, { "Settings/pc-controls.json", "{\"controllers\":[]}" } };
        }

        static byte[] Zip(IEnumerable<KeyValuePair<string, string>> files) { return ScratchRoot.Zip(files.Select(f => (f.Key, ScratchRoot.Bytes(f.Value))).ToArray()); }

        static Dictionary<string, object> Asset(string folder, string tag, string name, byte[] bytes, string digest = null) {
            Directory.CreateDirectory(Path.Combine(folder, tag));
            File.WriteAllBytes(Path.Combine(folder, tag, name), bytes);
            // The digest defaults to "sha256:" plus the file's hash; passing one replaces it,
            // which lets a test publish a checksum the file does not match.
            return new Dictionary<string, object> { { "name", name }, { "state", "uploaded" }, { "size", bytes.Length }, { "digest", digest ?? "sha256:" + ScratchRoot.Sha(bytes) }, { "browser_download_url", Download + tag + "/" + name } };
        }

        static Dictionary<string, object> Entry(string tag, params object[] assets) {
            // Every release is published as neither a draft nor a prerelease.
            return new Dictionary<string, object> { { "tag_name", tag }, { "name", tag }, { "body", "Notes for " + tag }, { "published_at", "2026-01-01T00:00:00Z" }, { "draft", false }, { "prerelease", false }, { "assets", assets } };
        }

        /// <summary>The game archive of a release with its BUILD.json; digest overrides the published checksum.</summary>
        internal static byte[] GameArchive(string tag, Dictionary<string, string> files) {
            // BUILD.json takes the tag as its version and is added to the zip beside the files it
            // hashes.
            var build = Json.Encode(new Dictionary<string, object> { { "version", tag }, { "files", files.ToDictionary(f => f.Key, f => (object)ScratchRoot.Sha(f.Value)) } });
            return Zip(files.Concat(new[] { new KeyValuePair<string, string>("BUILD.json", build) }));
        }

        internal static Dictionary<string, object> Game(string folder, string tag, Dictionary<string, string> files, string digest = null) {
            return Entry(tag, Asset(folder, tag, "TimeSplitters-Future-Perfect-PC-" + tag + "-windows-x64.zip", GameArchive(tag, files), digest));
        }

        /// <summary>A launcher release: its archive with Support/Launcher/manifest.json and the launcher-update.json beside it.</summary>
        internal static Dictionary<string, object> Launcher(string folder, string version, Dictionary<string, string> files) {
            var manifest = Json.Encode(new Dictionary<string, object> { { "schema", "1" }, { "version", version }, { "files", files.ToDictionary(f => f.Key, f => (object)ScratchRoot.Sha(f.Value)) } });
            // For version 1.9.0 the tag is "launcher-v1.9.0", and the archive name carries the
            // same version.
            string tag = "launcher-v" + version, name = "TimeSplitters-Launcher-v" + version + "-windows-x64.zip";
            // The archive carries its own self manifest at Core.SelfManifest, listing the hash of
            // every launcher file.
            var archive = Zip(files.Concat(new[] { new KeyValuePair<string, string>(Core.SelfManifest, manifest) }));
            // launcher-update.json describes the archive by asset name, size as a string, and its
            // SHA-256, alongside the version.
            var update = Encoding.UTF8.GetBytes(Json.Encode(new Dictionary<string, object> { { "schema", "1" }, { "version", version }, { "asset_name", name }, { "size", archive.Length.ToString() }, { "sha256", ScratchRoot.Sha(archive) } }));
            return Entry(tag, Asset(folder, tag, name, archive), Asset(folder, tag, "launcher-update.json", update));
        }

        /// <summary>
        /// The releases are written in the order given.
        /// </summary>
        internal static void Publish(string folder, params object[] releases) { File.WriteAllText(Path.Combine(folder, "releases.json"), Json.Encode(releases)); }

        /// <summary>Installs files under root as they would stand after a release was installed.</summary>
        internal static void Install(string root, string tag, Dictionary<string, string> files) {
            // Core.PathIn resolves each relative path under root, and parent folders are created
            // before writing.
            foreach (var file in files) { var path = Core.PathIn(root, file.Key); Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, file.Value); }
            File.WriteAllText(Path.Combine(root, "BUILD.json"), Json.Encode(new Dictionary<string, object> { { "version", tag }, { "files", files.ToDictionary(f => f.Key, f => (object)ScratchRoot.Sha(f.Value)) } }));
        }
    }
}
