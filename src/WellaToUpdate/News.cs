/*
 * Plain serializable shapes for release notes. Each ReleaseNews carries a version, day, title and
 * notes plus titleEn and notesEn, and Release adds the product, launcherVersion, files and
 * history.
 */
namespace WellaToUpdate {
	/// <summary>Release notes for one published version.</summary>
	public class ReleaseNews {
		public string version { get; set; }
		public string day { get; set; }
		public string title { get; set; }
		public string[] notes { get; set; }
		public string titleEn { get; set; }
		public string[] notesEn { get; set; }
	}
	public sealed class Release : ReleaseNews {
		public string product { get; set; }
		public string launcherVersion { get; set; }
		public ReleaseFile[] files { get; set; }
		public ReleaseNews[] history { get; set; }
	}
}
