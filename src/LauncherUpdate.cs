/*
 * Updates the running launcher in three processes. First, DownloadAndRestart in the old launcher
 * downloads the new executable to a uniquely named staging file beside it, checks its size, hash
 * and embedded version against the release, and starts that file with --replace-launcher. Second,
 * the staged process waits for the old one to exit, swaps itself over the original under a named
 * mutex while keeping a backup, and starts the original path with --finish-launcher-update. Third,
 * that process deletes the staging file and continues normal startup. Each handoff passes a
 * process id, that process's UTC start ticks, and paths encoded by Encode.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using WellaToUpdate;
using Microsoft.Win32;

internal static class LauncherUpdate
{
    /// <summary>
    /// ValidStage accepts only files named with this prefix, a 32-digit "N" GUID and ".exe", so a
    /// path passed on the command line cannot point anywhere else.
    /// </summary>
    private const string StagePrefix = "RalraNix.update-";

    /// <summary>
    /// The launcher's settings: Language, and the release list's ReleaseAddress and PublicKey.
    /// </summary>
    internal const string SettingsKey = @"HKEY_CURRENT_USER\Software\WellaTo\Launcher";

    /// <summary>
    /// English is chosen only when the value is exactly "en". A missing key or value gives Polish.
    /// </summary>
    internal static bool English {
        get { return object.Equals(Registry.GetValue(SettingsKey, "Language", "pl"), "en"); }
    }

    private static Version CurrentVersion {
        get { return GameLaunch.LauncherVersion(Application.ExecutablePath); }
    }

    /// <summary>
    /// Returns true only for a strictly newer version, so an equal or older release, or a null
    /// release, does not trigger an update.
    /// </summary>
    internal static bool Required(Release release)
    {
        return release != null
            && release.launcherVersion != null
            && UpdateEngine.ReadVersion(release.launcherVersion).CompareTo(CurrentVersion) > 0;
    }

    internal static void DownloadAndRestart(Release release, Action<ReleaseFile, string> download, string gameFolder)
    {
        string path = Application.ExecutablePath;
        string stage = Path.Combine(Path.GetDirectoryName(path), StagePrefix + Guid.NewGuid().ToString("N") + ".exe");
        // Single throws on zero or duplicate entries, and it runs before the try, when no staging
        // file exists yet.
        ReleaseFile entry = release.files.Single(file => file.path == UpdateEngine.LauncherPath);
        try
        {
            download(entry, stage);
            // LauncherVersion is compared through object.Equals, so a staged file with no readable
            // version fails the check.
            if (new FileInfo(stage).Length != entry.size
                || UpdateEngine.FileHash(stage) != entry.sha256
                || !object.Equals(GameLaunch.LauncherVersion(stage), UpdateEngine.ReadVersion(release.launcherVersion)))
                throw new InvalidDataException("Plik launchera nie odpowiada podpisanemu wydaniu.");
            // The start ticks let the waiting process tell this launcher apart from a later
            // process that reuses the same id.
            using (Process current = Process.GetCurrentProcess())
                Start(stage,
                    "--replace-launcher " + current.Id + " " + current.StartTime.ToUniversalTime().Ticks
                    + " " + Encode(path) + " " + Encode(gameFolder));
        }
        catch
        {
            File.Delete(stage);
            throw;
        }
    }

    /// <summary>
    /// Returns true when the caller should exit, either after a swap or after an error was shown.
    /// Returns false to continue startup. For example, a finish call whose folder argument is "-"
    /// leaves args empty.
    /// </summary>
    internal static bool HandleRestart(ref string[] args)
    {
        if (args.Length != 5 || (args[0] != "--replace-launcher" && args[0] != "--finish-launcher-update")) return false;
        try
        {
            int id = int.Parse(args[1], CultureInfo.InvariantCulture);
            long started = long.Parse(args[2], CultureInfo.InvariantCulture);
            string other = Path.GetFullPath(Decode(args[3]));
            string folder = Decode(args[4]);
            string current = Application.ExecutablePath;
            if (args[0] == "--replace-launcher")
            {
                // In replace mode, current is the staged file and other is the original launcher.
                if (!ValidStage(current, other) || GameLaunch.LauncherVersion(other) == null)
                    throw new InvalidDataException("Nieprawidłowa ścieżka launchera.");
                WaitForExit(id, started, 30000);
                ReplaceAndStart(current, other, folder);
                return true;
            }
            // In finish mode the roles swap, and a failure to delete the staging file is ignored.
            if (!ValidStage(other, current)) throw new InvalidDataException("Nieprawidłowy plik tymczasowy launchera.");
            try { WaitForExit(id, started, 5000); File.Delete(other); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            args = folder.Length == 0 ? new string[0] : new[] { "--game-folder", folder };
            return false;
        }
        catch (Exception ex)
        {
            Notify(
                "Aktualizacja launchera nie powiodła się. Uruchom go ponownie.\n\n",
                "The launcher update could not finish. Open it again.\n\n",
                MessageBoxIcon.Error,
                ex.Message);
            return true;
        }
    }

    private static bool ValidStage(string stage, string target)
    {
        string name = Path.GetFileNameWithoutExtension(stage);
        Guid id;
        // Both files must be in one directory and must not be reparse points, which excludes
        // symbolic links and junctions.
        return string.Equals(Path.GetDirectoryName(stage), Path.GetDirectoryName(target), StringComparison.OrdinalIgnoreCase)
            && !string.Equals(stage, target, StringComparison.OrdinalIgnoreCase)
            && name.StartsWith(StagePrefix, StringComparison.Ordinal)
            && Guid.TryParseExact(name.Substring(StagePrefix.Length), "N", out id)
            && string.Equals(Path.GetExtension(stage), ".exe", StringComparison.OrdinalIgnoreCase)
            && File.Exists(stage) && (File.GetAttributes(stage) & FileAttributes.ReparsePoint) == 0
            && File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) == 0;
    }

    /// <summary>
    /// If the process is gone, has exited, or has a different start time (a reused id), this
    /// returns at once. It throws only when the matching process outlives the timeout.
    /// </summary>
    private static void WaitForExit(int id, long started, int timeout)
    {
        Process process;
        try { process = Process.GetProcessById(id); }
        catch (ArgumentException) { return; }
        using (process)
        {
            if (process.HasExited) return;
            if (process.StartTime.ToUniversalTime().Ticks == started && !process.WaitForExit(timeout))
                throw new IOException("Nie udało się zamknąć poprzedniego procesu launchera.");
        }
    }

    private static void ReplaceAndStart(string stage, string target, string gameFolder)
    {
        // File.Replace consumes its source, so a copy is used and the running staged executable
        // stays in place.
        string prepared = stage + ".tmp";
        string backup = stage + ".bak";
        bool replaced = false;
        bool rollback = false;
        using (Process current = Process.GetCurrentProcess())
        using (Mutex mutex = new Mutex(false, @"Local\RalraNix-" + target.ToUpperInvariant().GetHashCode().ToString("x")))
        {
            bool owned;
            try { owned = mutex.WaitOne(TimeSpan.FromSeconds(15)); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned) throw new IOException("Trwa inna aktualizacja launchera.");
            try
            {
                // The file is replaced only when the staged version is newer, for example 2.1 over
                // 2.0. With an equal version the target is only restarted.
                if (GameLaunch.LauncherVersion(stage).CompareTo(GameLaunch.LauncherVersion(target)) > 0)
                {
                    File.Copy(stage, prepared);
                    File.Replace(prepared, target, backup);
                    replaced = true;
                }
                Start(target, "--finish-launcher-update " + current.Id + " "
                    + current.StartTime.ToUniversalTime().Ticks + " " + Encode(stage) + " " + Encode(gameFolder));
            }
            catch
            {
                if (replaced)
                {
                    // The flag keeps the backup on disk if the restore itself throws.
                    rollback = true;
                    File.Replace(backup, target, null);
                    rollback = false;
                }
                throw;
            }
            finally
            {
                mutex.ReleaseMutex();
                // After a successful Replace the prepared file is already gone, and File.Delete on
                // a missing file does nothing.
                File.Delete(prepared);
                if (!rollback) File.Delete(backup);
            }
        }
    }

    private static string Encode(string value)
    {
        // An empty value becomes "-", which Base64 never produces, so the argument count stays at
        // five. Base64 also keeps spaces in paths from splitting arguments.
        return value.Length == 0 ? "-" : Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
    }

    private static string Decode(string value)
    {
        return value == "-" ? "" : Encoding.UTF8.GetString(Convert.FromBase64String(value));
    }

    private static void Start(string path, string arguments)
    {
        using (Process process = Process.Start(new ProcessStartInfo(path, arguments)
        {
            WorkingDirectory = Path.GetDirectoryName(path),
            UseShellExecute = false
        }))
        {
            if (process == null) throw new IOException("Nie udało się uruchomić launchera.");
        }
    }

    private static void Notify(string polish, string english, MessageBoxIcon icon, string detail = "")
    {
        MessageBox.Show((English ? english : polish) + detail, "WellaTo", MessageBoxButtons.OK, icon);
    }
}
