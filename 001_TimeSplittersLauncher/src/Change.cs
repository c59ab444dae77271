/*
 * Plain data holder of three public string fields with no logic; unset fields stay null.
 */
namespace TimeSplitters.Launcher
{
    public sealed class Change
    {
        public string Name;
        public string Source;
        public string RetiredTextureHash;
    }
}
