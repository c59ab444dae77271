/*
 * The outcome of checking the installed game or launcher files against their manifest: how many
 * files were checked and skipped, and one line per missing, changed or unreadable file.
 */
using System.Collections.Generic;

namespace TimeSplitters.Launcher {
    public sealed class VerificationResult {
        public string Component, ManifestHash, Version = "";
        public int Checked, Skipped;
        public readonly List<string> Issues = new List<string>();

        public string Summary {
            get {
                return Component + " files: " + (Issues.Count == 0 ? "no problems found" : Issues.Count + " problem" + (Issues.Count == 1 ? "" : "s") + " found")
                    + " (" + Checked + " checked" + (Skipped > 0 ? ", " + Skipped + " personal files skipped" : "") + ")";
            }
        }

        public override string ToString() {
            string text = Summary + (Version.Length > 0 ? "\nVersion: " + Version : "");
            foreach (string issue in Issues) text += "\n- " + issue;
            return text;
        }
    }
}
