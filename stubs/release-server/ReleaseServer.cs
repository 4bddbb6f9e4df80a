/*
 * Stand-in for the WellaTo release server, an outside server that can't be had here. It serves a
 * game folder as a signed release over HTTPS on localhost:
 *   ReleaseServer <game folder> <release notes .json> <port>
 * Each request for https://localhost:<port>/release.json hashes the folder's files anew, builds the
 * release from them and the notes (the ReleaseNews fields, launcherVersion and history), signs its
 * UTF-8 JSON with the stand-in's RSA key (release-key.xml, made once for it; the launcher ships its
 * public half) and answers {"payload", "signature"}. files/<sha256> beside it answers that file.
 * Its TLS certificate for localhost (localhost.pem and localhost.key, made once for it) is trusted
 * for mono with cert-sync --user at every start.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using WellaToUpdate;

string folder = Path.GetFullPath(args[0]), notes = args[1];
int port = int.Parse(args[2]);
var served = new Dictionary<string, string>();

string pem = Path.Combine(AppContext.BaseDirectory, "localhost.pem");
using (var sync = Process.Start("cert-sync", new[] { "--user", "--quiet", pem })) sync.WaitForExit();

byte[] Feed() {
	var release = JsonSerializer.Deserialize<Release>(File.ReadAllText(notes));
	release.product = "WellaTo";
	var files = new List<ReleaseFile>();
	lock (served) {
		served.Clear();
		foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)) {
			string hash = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)));
			served[hash] = file;
			files.Add(new ReleaseFile { path = Path.GetRelativePath(folder, file).Replace('\\', '/'), sha256 = hash, size = new FileInfo(file).Length });
		}
	}
	release.files = files.ToArray();
	byte[] payload = JsonSerializer.SerializeToUtf8Bytes(release);
	using var signer = RSA.Create();
	signer.FromXmlString(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "release-key.xml")));
	byte[] signature = signer.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
	return JsonSerializer.SerializeToUtf8Bytes(new SignedFeed { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) });
}

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.ConfigureKestrel(server => server.ListenLocalhost(port, listen => listen.UseHttps(X509Certificate2.CreateFromPemFile(pem, Path.ChangeExtension(pem, "key")))));
var app = builder.Build();
app.MapGet("/release.json", () => Results.Bytes(Feed(), "application/json"));
app.MapGet("/files/{hash}", (string hash) => {
	string file;
	lock (served) if (!served.TryGetValue(hash, out file)) return Results.NotFound();
	return Results.Bytes(File.ReadAllBytes(file), "application/octet-stream");
});
app.Run();
