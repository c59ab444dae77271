namespace TimeSplitters.Launcher {
    /// <summary>The colour family of a status badge (PageTheme.Badge); Neutral is plain grey.</summary>
    public enum StatusTone { Info, Success, Warning, Neutral }
}
