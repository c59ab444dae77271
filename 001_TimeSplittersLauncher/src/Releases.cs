/*
 * Plain data holders for a game release, a page of releases and a launcher package with its
 * manifest. Channel and ChannelName stay stable until GameChannels.Metadata sets them.
 */
namespace TimeSplitters.Launcher
{
	public sealed class Release
	{
		public string Tag, Notes, Url, Name, Published, AssetName, AssetUrl, ChecksumUrl, Digest;
		public long Size;
		public bool IsPreview;
		public string Channel = "stable"; public string ChannelName = "Stable"; public string MinimumLauncher = "";
	}

	public sealed class GameReleaseList
	{
		public Release[] Releases;
		public bool HasMore;
	}

	public sealed class LauncherRelease
	{
		public Release Package;
		public string ManifestUrl;
	}
}
