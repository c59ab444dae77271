namespace TimeSplitters.Launcher {
    /// <summary>
    /// What the home screen's update card shows (LauncherWindow.ShowUpdateState): a check running, the
    /// installed release current, a release to install, a download or its verification running, a
    /// paused download, a failure, or no installable release.
    /// </summary>
    public enum UpdatePresentationState { Checking, Ready, Available, Downloading, Verifying, Paused, Error, Empty }
}
