/*
 * Runs the built installer as a child process in its --test-install mode and checks the exit code
 * and the folder it leaves, then calls GameLaunch directly to check how a bundled launcher is
 * copied into the game root. TestInstall quotes the folder so that a temporary path with spaces
 * stays one argument. It waits for the process and returns the exit code, which Installer.Main
 * sets to 0 on success and 1 on failure.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

public class InstallerTests {
	static int TestInstall(string folder) {
		using (Process installer = Process.Start(new ProcessStartInfo(Folders.Built("Installer/WellaToInstaller.exe"), "--test-install \"" + folder + "\"") { UseShellExecute = false })) {
			installer.WaitForExit();
			return installer.ExitCode;
		}
	}

	[Fact]
	public void TestInstallPutsThePayloadIntoANewFolder() {
		// A WellaTo subfolder that does not exist yet, so the installer must create it.
		string folder = Path.Combine(Folders.New(), "WellaTo");
		Assert.Equal(0, TestInstall(folder));
		// Byte-for-byte equality with bin/payload shows that each package file came out of the
		// embedded zip unchanged.
		foreach (string file in Folders.Payload)
			Assert.Equal(File.ReadAllBytes(Folders.Built("payload/" + file)), File.ReadAllBytes(Path.Combine(folder, file)));
		Assert.True(Directory.Exists(Path.Combine(folder, "Zapisy")));
		// The marker is written only after extraction returned, so its presence means no step
		// threw.
		Assert.Equal("OK", File.ReadAllText(Path.Combine(folder, "instalacja-test.txt")));
	}

	[Fact]
	public void TestInstallRefusesAFolderWithAStrayFile() {
		string folder = Folders.New();
		File.WriteAllText(Path.Combine(folder, "readme.txt"), "");
		Assert.Equal(1, TestInstall(folder));
		Assert.Contains("inne pliki", File.ReadAllText(folder + ".error.txt"));
		// Only readme.txt remains, so the refusal came before any file or Zapisy folder was
		// written.
		Assert.Equal(new[] { Path.Combine(folder, "readme.txt") }, Directory.GetFileSystemEntries(folder));
	}

	[Fact]
	public void BundledLauncherIsInstalledUnlessTheInstalledOneIsNewer() {
		string launcher = Folders.Built("Launcher/WellaToLauncher.exe"), newer = Folders.Built("Tests/launcher-1.1.0/WellaToLauncher.exe");
		string root = Folders.New(), installed = Path.Combine(root, GameLaunch.LauncherFile), bundled = Path.Combine(root, "Dokumentacja", GameLaunch.LauncherFile);
		Directory.CreateDirectory(Path.GetDirectoryName(bundled));
		File.Copy(launcher, bundled);
		// None installed: the bundled one is copied into the root.
		Assert.Equal(installed, GameLaunch.InstallBundledLauncher(root));
		Assert.Equal(new System.Version(1, 0, 0), GameLaunch.LauncherVersion(installed));
		// An older installed one is replaced by a newer bundled one.
		File.Copy(newer, bundled, true);
		GameLaunch.InstallBundledLauncher(root);
		Assert.Equal(new System.Version(1, 1, 0), GameLaunch.LauncherVersion(installed));
		// A newer installed one is kept.
		File.Copy(launcher, bundled, true);
		GameLaunch.InstallBundledLauncher(root);
		Assert.Equal(new System.Version(1, 1, 0), GameLaunch.LauncherVersion(installed));
		// A game at the drive root has its launcher looked for there, not in the current folder.
		string current = System.Environment.CurrentDirectory;
		System.Environment.CurrentDirectory = Folders.New();
		File.WriteAllText(GameLaunch.LauncherFile, "");
		// The finally restores the working directory so that later tests do not run from the
		// temporary folder.
		try { Assert.False(GameLaunch.OpenLauncher(Path.GetPathRoot(root))); } finally { System.Environment.CurrentDirectory = current; }
	}
}
