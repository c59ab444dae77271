/*
 * Plain data holder of two strings and a flag, which defaults to false.
 */
namespace TimeSplitters.Launcher
{
    public sealed class Original
    {
        public string Name;
        public bool Existed;
        public string RetiredTextureHash;
    }
}
