/*
 * Finds, version-checks and starts a separate launcher program kept in the install root.
 * OpenLauncher normalises the root. InstallBundledLauncher then copies the launcher under
 * Dokumentacja into the root when none is installed or the bundled one is newer. The launcher is
 * started with the game folder as its argument. InstallLauncher swaps the file in through a
 * temporary copy.
 */
using System;
using System.Diagnostics;
using System.IO;

static class GameLaunch {
 internal const string FromLauncher = "--from-launcher";
 internal const string LauncherFile = "WellaToLauncher.exe";
 internal const string LauncherProduct = "WellaTo Launcher";

 /// <summary>
 /// Returns null for a missing file or one with a different product name, so other executables
 /// never count as a launcher version.
 /// </summary>
 internal static Version LauncherVersion(string path) {
  if (!File.Exists(path)) return null;
  FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
  return info.ProductName == LauncherProduct
   ? new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart) : null;
 }
 internal static string InstallLauncher(string root, string source) {
  string destination = Path.Combine(root, LauncherFile);
  if (string.Equals(destination, source, StringComparison.OrdinalIgnoreCase)) return destination;
  if (File.Exists(destination) && (File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0)
   throw new IOException("Nieprawidłowa ścieżka launchera / Invalid launcher path.");
  Version current = LauncherVersion(destination);
  // An installed launcher newer than the source is kept. CompareTo with a null source version
  // returns 1, so an unrecognised source never replaces a recognised launcher.
  if (current != null && current.CompareTo(LauncherVersion(source)) > 0) return destination;
  // Copying to a unique temp name and then replacing the destination means no reader ever sees a
  // half-written launcher. The finally removes the temp file if the copy or swap fails.
  string temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
  try {
   File.Copy(source, temp);
   if (File.Exists(destination)) File.Replace(temp, destination, null);
   else File.Move(temp, destination);
  } finally { File.Delete(temp); }
  return destination;
 }
 internal static string InstallBundledLauncher(string root) {
  string installed = Path.Combine(root, LauncherFile);
  string bundled = Path.Combine(root, "Dokumentacja", LauncherFile);
  if (!File.Exists(installed) && !File.Exists(bundled)) return null;
  /* If the game ISO carries a newer launcher, update the installed one. */
  Version bundledVersion = LauncherVersion(bundled);
  if (File.Exists(bundled) && (!File.Exists(installed)
      || bundledVersion != null && bundledVersion.CompareTo(LauncherVersion(installed)) > 0))
   installed = InstallLauncher(root, bundled);
  return installed;
 }
 internal static bool OpenLauncher(string root) {
  root = Path.GetFullPath(root);
  // A drive root keeps its separator, which the argument then doubles before the closing quote.
  if (root != Path.GetPathRoot(root)) root = root.TrimEnd(Path.DirectorySeparatorChar);
  string launcher = InstallBundledLauncher(root);
  if (launcher == null) return false;
  Process.Start(new ProcessStartInfo(launcher, "--game-folder \"" + root + (root.EndsWith("\\") ? "\\" : "") + "\"") {
   WorkingDirectory = root, UseShellExecute = false,
  });
  return true;
 }
}
