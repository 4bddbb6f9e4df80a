/*
 * Tests UpdateEngine.Apply, UpdateEngine.ParseSignedFeed and NewsWindow on releases built in
 * memory, and runs one full update through the ReleaseServer program over HTTPS on a free loopback
 * port. Entry hashes a text into a ReleaseFile and keeps its bytes in Served under that hash, so
 * Fetch can answer for any file a test listed. Game lists the manifest, the game and the engine
 * plus any extra files, and Signed signs a release's JSON with the server's key file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using WellaToUpdate;
using Xunit;

public class UpdateTests {
	/// <summary>
	/// Shared by all tests and keyed by lower-case hex SHA-256. Equal texts map to one entry, which
	/// does no harm because their bytes are equal.
	/// </summary>
	static readonly Dictionary<string, byte[]> Served = new Dictionary<string, byte[]>();

	static ReleaseFile Entry(string path, string text) {
		byte[] data = Encoding.UTF8.GetBytes(text);
		using (SHA256 sha = SHA256.Create()) {
			string hash = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
			Served[hash] = data;
			return new ReleaseFile { path = path, sha256 = hash, size = data.Length };
		}
	}

	/// <summary>A complete release of the given version, with the files added after it.</summary>
	static Release Game(string version, params ReleaseFile[] more) {
		// The manifest carries the same version string as the release, which the rollback test
		// reads back through InstalledVersion.
		return new Release {
			product = "WellaTo", version = version,
			files = new[] {
				Entry("wellato-install.json", "{\"product\":\"WellaTo\",\"version\":\"" + version + "\"}"),
				Entry("WellaTo.exe", "game " + version), Entry("Silnik/msedgewebview2.exe", "engine")
			}.Concat(more).ToArray()
		};
	}

	/// <summary>
	/// Writes the stored bytes for the file's hash. A hash never passed to Entry throws
	/// KeyNotFoundException.
	/// </summary>
	static void Fetch(ReleaseFile file, string path) { File.WriteAllBytes(path, Served[file.sha256]); }

	static void Apply(string folder, Release release, Action<ReleaseFile, string> fetch, Action<string> configureRuntime) {
		UpdateEngine.Apply(folder, release, fetch, delegate { }, configureRuntime);
	}

	/// <summary>The signed list that the release server stand-in would serve, signed with its key.</summary>
	static string Signed(Release release) {
		// The payload is the UTF-8 bytes of the release's JSON. RSACryptoServiceProvider.SignData
		// with SHA256 uses PKCS#1 v1.5 padding, matching the server's RSASignaturePadding.Pkcs1.
		byte[] payload = Encoding.UTF8.GetBytes(UpdateEngine.Json().Serialize(release));
		using (RSACryptoServiceProvider key = new RSACryptoServiceProvider()) {
			key.FromXmlString(File.ReadAllText(Folders.Built("ReleaseServer/release-key.xml")));
			return UpdateEngine.Json().Serialize(new SignedFeed { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(key.SignData(payload, "SHA256")) });
		}
	}

	[Fact]
	public void LauncherUpdateJobInstallsANewFolderAndThenAChangedFile() {
		string served = Folders.New(), folder = Path.Combine(Folders.New(), "WellaTo"), notes = Path.Combine(Folders.New(), "notes.json");
		foreach (string file in Directory.GetFiles(Folders.Built("payload"), "*", SearchOption.AllDirectories)) {
			string copy = Path.Combine(served, file.Substring(Folders.Built("payload").Length + 1));
			Directory.CreateDirectory(Path.GetDirectoryName(copy));
			File.Copy(file, copy);
		}
		File.WriteAllText(notes, "{\"version\":\"1.0.0\",\"day\":\"2026-12-01\",\"title\":\"Wydanie\",\"notes\":[],\"history\":[]}");
		// Binding port 0 lets the system pick a free loopback port. The listener is stopped so
		// that the server process can take that port.
		TcpListener free = new TcpListener(System.Net.IPAddress.Loopback, 0);
		free.Start();
		int port = ((System.Net.IPEndPoint) free.LocalEndpoint).Port;
		free.Stop();
		// Standard output is redirected so that the test can wait for the server's listening line.
		using (Process server = Process.Start(new ProcessStartInfo("dotnet", "\"" + Folders.Built("ReleaseServer/ReleaseServer.dll") + "\" \"" + served + "\" \"" + notes + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true }))
			try {
				// The stand-in says when it listens.
				while (!server.StandardOutput.ReadLine().Contains("Now listening")) {}
				string address = "https://localhost:" + port + "/release.json";
				Install(address, folder);
				foreach (string file in Folders.Payload)
					Assert.Equal(File.ReadAllBytes(Path.Combine(served, file)), File.ReadAllBytes(Path.Combine(folder, file)));
				Assert.True(Directory.Exists(Path.Combine(folder, "Zapisy")));
				// The server hashes the folder again on every request, so the changed engine gets
				// a new hash and the second run must fetch it.
				File.WriteAllText(Path.Combine(served, "Silnik", "msedgewebview2.exe"), "changed engine");
				Install(address, folder);
				Assert.Equal("changed engine", File.ReadAllText(Path.Combine(folder, "Silnik", "msedgewebview2.exe")));
			} finally { server.Kill(); }
	}

	static void Install(string address, string folder) {
		// The list is checked against the launcher's built-in public key, whose private half is
		// the key file the server signs with.
		using (ReleaseServer server = new ReleaseServer(address))
			UpdateEngine.Apply(folder, server.Read(Launcher.PublicKey), server.Fetch, delegate { }, Installer.RuntimePermissions);
	}

	[Fact]
	public void ApplyRollsBackToTheOldFiles() {
		string folder = Folders.New();
		Apply(folder, Game("1.0.0"), Fetch, null);
		// A download that does not match the list.
		var mismatch = Assert.Throws<AggregateException>(() => Apply(folder, Game("1.1.0", Entry("Gra/nowy.txt", "new")), (file, path) => File.WriteAllText(path, "wrong"), null));
		// The mismatch arrives wrapped in an AggregateException, with an InvalidDataException
		// inside.
		Assert.IsType<InvalidDataException>(mismatch.InnerException);
		Assert.Equal("game 1.0.0", File.ReadAllText(Path.Combine(folder, "WellaTo.exe")));
		// A failure after the files were moved in.
		Assert.Throws<IOException>(() => Apply(folder, Game("1.1.0", Entry("Gra/nowy.txt", "new")), Fetch, root => { throw new IOException(); }));
		Assert.Equal("game 1.0.0", File.ReadAllText(Path.Combine(folder, "WellaTo.exe")));
		// After both failures the folder still reports 1.0.0, holds no file from 1.1.0 and keeps
		// no .wellato-update folder.
		Assert.Equal("1.0.0", UpdateEngine.InstalledVersion(folder).ToString());
		Assert.False(File.Exists(Path.Combine(folder, "Gra", "nowy.txt")));
		Assert.False(Directory.Exists(Path.Combine(folder, ".wellato-update")));
	}

	[Fact]
	public void ApplyRefusesAnOlderReleaseAndAForeignFolder() {
		string folder = Folders.New();
		Apply(folder, Game("1.1.0"), Fetch, null);
		// A version lower than the installed 1.1.0 is refused with IOException, and the game file
		// stays as it was.
		Assert.Throws<IOException>(() => Apply(folder, Game("1.0.0"), Fetch, null));
		Assert.Equal("game 1.1.0", File.ReadAllText(Path.Combine(folder, "WellaTo.exe")));
		string foreign = Folders.New();
		File.WriteAllText(Path.Combine(foreign, "list.txt"), "");
		Assert.Throws<IOException>(() => Apply(foreign, Game("1.0.0"), Fetch, null));
		Assert.Equal(new[] { Path.Combine(foreign, "list.txt") }, Directory.GetFileSystemEntries(foreign));
	}

	[Fact]
	public void ParseSignedFeedRefusesWhatTheLauncherMustNotInstall() {
		Assert.Equal("1.0.0", UpdateEngine.ParseSignedFeed(Signed(Game("1.0.0")), Launcher.PublicKey).version);
		string tampered = Signed(Game("1.0.0"));
		var feed = UpdateEngine.Json().Deserialize<SignedFeed>(tampered);
		// The payload becomes a 1.0.1 release while the 1.0.0 signature stays, so verification
		// must fail.
		feed.payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(UpdateEngine.Json().Serialize(Game("1.0.1"))));
		Release noGame = Game("1.0.0");
		noGame.files = noGame.files.Where(file => file.path != "WellaTo.exe").ToArray();
		Release noLauncher = Game("1.0.0");
		noLauncher.launcherVersion = "1.1.0";
		// The refused lists are the tampered one, one with a file under Inne, one without
		// WellaTo.exe, one with Gra/a as both a file and a folder, and one announcing a
		// launcherVersion without a launcher file.
		foreach (string bad in new[] {
			UpdateEngine.Json().Serialize(feed),
			Signed(Game("1.0.0", Entry("Inne/plik.txt", "x"))),
			Signed(noGame),
			Signed(Game("1.0.0", Entry("Gra/a", "x"), Entry("Gra/a/b", "y"))),
			Signed(noLauncher)
		})
			Assert.Throws<InvalidDataException>(() => UpdateEngine.ParseSignedFeed(bad, Launcher.PublicKey));
	}

	[Fact]
	public void NewsWindowShowsTheSelectedRelease() {
		ReleaseNews[] items = {
			new ReleaseNews { day = "2026-12-15", title = "Nowe dzielnice", notes = new[] { "Jeżyce" } },
			new ReleaseNews { day = "2026-12-01", title = "Pierwsze wydanie", notes = new[] { "Start" } }
		};
		// The last argument 0 makes the first item the one shown at the start.
		using (NewsWindow window = new NewsWindow("Co nowego", "Zamknij", items, item => item.title, item => item.day, item => item.notes, 0)) {
			var detail = window.Controls.OfType<System.Windows.Forms.Panel>().Single();
			// Reads the Text of each control in the detail panel in order: the day, the title,
			// then one bulleted line per note.
			Func<string[]> lines = () => detail.Controls.Cast<System.Windows.Forms.Control>().Select(label => label.Text).ToArray();
			Assert.Equal(new[] { "2026-12-15", "Nowe dzielnice", "• Jeżyce" }, lines());
			// Selecting the second list entry refills the panel with that release.
			window.Controls.OfType<System.Windows.Forms.ListBox>().Single().SelectedIndex = 1;
			Assert.Equal(new[] { "2026-12-01", "Pierwsze wydanie", "• Start" }, lines());
		}
	}
}
