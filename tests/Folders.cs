using System;
using System.IO;

static class Folders {
	/// <summary>The files of the game package in bin/payload.</summary>
	internal static readonly string[] Payload = { "wellato-install.json", "WellaTo.exe", "Silnik/msedgewebview2.exe", "Dokumentacja/WellaToLauncher.exe" };
	/// <summary>A new empty folder under the temporary folder.</summary>
	internal static string New() {
		return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wellato-test-" + Guid.NewGuid().ToString("N"))).FullName;
	}
	/// <summary>A path under bin/, where every project builds.</summary>
	internal static string Built(string path) {
		return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", path));
	}
}
