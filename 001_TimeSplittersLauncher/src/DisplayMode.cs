namespace TimeSplitters.Launcher {
    /// <summary>
    /// The resolutions the game accepts: 0×0 (the console default) and 1×1 (automatic), or a
    /// landscape size from 640×480 up to 7680×4320 whose aspect ratio is no wider than 4:1.
    /// </summary>
    public static class DisplayMode {
        public static bool Valid(int width, int height) {
            if (width == height && (width == 0 || width == 1)) return true;
            return width >= 640 && height >= 480 && width >= height && width <= 4L * height && width <= 7680 && height <= 4320;
        }
    }
}
