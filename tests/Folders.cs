using System;
using System.IO;

static class Folders {
	/// <summary>A new empty folder under the temporary folder.</summary>
	internal static string New() {
		return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wellato-test-" + Guid.NewGuid().ToString("N"))).FullName;
	}
	/// <summary>A path under bin/, where every project builds.</summary>
	internal static string Built(string path) {
		return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", path));
	}
}
