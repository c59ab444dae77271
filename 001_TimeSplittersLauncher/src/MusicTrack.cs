namespace TimeSplitters.Launcher {
    /// <summary>One imported music file, as listed on the Saves page.</summary>
    public sealed class MusicTrack {
        public string Name;
        public long Bytes;

        public override string ToString() { return Name + " (" + (Bytes / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB)"; }
    }
}
