/*
 * Plain data holders for updating: a file entry with its path, sha256 text and size, a feed that
 * pairs a payload with a signature, the installed product and version, and a path flagged by
 * whether it existed.
 */
namespace WellaToUpdate {
	public sealed class ReleaseFile {
		public string path { get; set; }
		public string sha256 { get; set; }
		public long size { get; set; }
	}
	public sealed class SignedFeed {
		public string payload { get; set; }
		public string signature { get; set; }
	}
	public sealed class InstalledGame {
		public string product { get; set; }
		public string version { get; set; }
	}
	public sealed class Operation {
		public string path { get; set; }
		public bool existed { get; set; }
	}
}
