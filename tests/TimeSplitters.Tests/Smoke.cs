using Xunit;
namespace TimeSplitters.Tests {
    public class Smoke {
        [Fact] public void DisplayModes() { Assert.True(TimeSplitters.Launcher.DisplayMode.Valid(1920, 1080)); }
    }
}
