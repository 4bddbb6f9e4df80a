/*
 * Installs or updates the game folder from a signed release list. ParseSignedFeed checks the RSA
 * signature and every entry before anything touches disk. ReleaseServer downloads the list and
 * each file by its hash. Apply runs under a lock file: it rolls back any unfinished transaction,
 * stages the files that differ, verifies them, and records a plan. It then moves each old file
 * into a backup folder and the staged file into place, and writes a "committed" marker. Recover
 * either restores the backups or discards them, depending on that marker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace WellaToUpdate {
  public static class UpdateEngine {
    /// <summary>
    /// The encoding writes no byte-order mark and throws on invalid byte sequences instead of
    /// silently replacing them.
    /// </summary>
    static readonly System.Text.Encoding Utf8 = new System.Text.UTF8Encoding(false, true);
    /// <summary>
    /// Accepts only a lowercase 64-character hex SHA-256 string, which is the format FileHash
    /// produces.
    /// </summary>
    static readonly Regex Hash=new Regex("^[a-f0-9]{64}$",RegexOptions.CultureInvariant);
    /// <summary>
    /// Rejects Windows reserved device names as a path segment, with or without an extension.
    /// </summary>
    static readonly Regex Reserved=new Regex("^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])(?:\\.|$)",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
    /// <summary>
    /// Files allowed directly in the install root. Any path without a '/' must be one of these.
    /// </summary>
    static readonly HashSet<string> RootFiles=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"wellato-install.json","WellaTo.exe","WellaTo.ico","Odinstaluj.exe","Czytaj mnie.txt","discord-application-id.txt","Microsoft.Web.WebView2.Core.dll","Microsoft.Web.WebView2.WinForms.dll","WebView2Loader.dll"};
    public const string LauncherPath="Dokumentacja/WellaToLauncher.exe";
    const string Manifest="wellato-install.json";
    const string Transaction=".wellato-update";
    /// <summary>
    /// Each call returns a new serializer capped at 4,000,000 characters of input and 12 levels of
    /// nesting.
    /// </summary>
    public static JavaScriptSerializer Json(){return new JavaScriptSerializer{MaxJsonLength=4000000,RecursionLimit=12};}
    public static Version ReadVersion(string value){Version version;if(!Version.TryParse(value,out version)||version.Build<0||version.Revision>=0)throw new InvalidDataException("Nieprawidłowy numer wydania.");return version;}
    /// <summary>
    /// Returns lowercase hex without dashes, so the result compares directly with release hashes.
    /// </summary>
    public static string FileHash(string path){using(var stream=File.OpenRead(path))using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();}
    /// <summary>
    /// Paths use '/' and are at most 240 characters. Multi-segment paths must start with Gra,
    /// Silnik or Dokumentacja. No segment may be empty, ".", "..", end in a dot or space, hold
    /// invalid filename characters, or be a reserved device name.
    /// </summary>
    static void ValidatePath(string path){if(string.IsNullOrEmpty(path)||path.Length>240)throw BadPath();var parts=path.Split(new[]{'/'});if(parts.Length==1){if(!RootFiles.Contains(path))throw BadPath();}else if(parts[0]!="Gra"&&parts[0]!="Silnik"&&parts[0]!="Dokumentacja")throw BadPath();foreach(var p in parts)if(p.Length==0||p=="."||p==".."||p.EndsWith(".")||p.EndsWith(" ")||p.IndexOfAny(Path.GetInvalidFileNameChars())>=0||Reserved.IsMatch(p))throw BadPath();}
    static InvalidDataException BadPath(){return new InvalidDataException("Wydanie zawiera niedozwoloną ścieżkę pliku.");}
    /// <summary>
    /// Every disk path built from release data goes through this check first, so unvalidated
    /// entries never reach the file system.
    /// </summary>
    static string GamePath(string root,string relative){ValidatePath(relative);return Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar));}
    public static Release ParseSignedFeed(string json,string publicKey){
      var envelope=Json().Deserialize<SignedFeed>(json); if(envelope==null||String.IsNullOrEmpty(envelope.payload)||String.IsNullOrEmpty(envelope.signature))throw new InvalidDataException("Brak podpisanego wydania.");
      var payload=Convert.FromBase64String(envelope.payload);
      // The signature is checked over the raw decoded payload bytes before they are parsed, using
      // SHA-256 and the public key imported from XML.
      using(var rsa=new RSACryptoServiceProvider(3072)){rsa.PersistKeyInCsp=false;rsa.FromXmlString(publicKey);if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String(envelope.signature)))throw new InvalidDataException("Podpis aktualizacji jest nieprawidłowy.");}
      var release=Json().Deserialize<Release>(Utf8.GetString(payload));
      // A release must list between 3 and 16,000 files.
      if(release==null||release.product!="WellaTo"||release.files==null||release.files.Length<3||release.files.Length>16000)throw new InvalidDataException("Nieprawidłowy opis wydania.");
      ReadVersion(release.version);
      var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;
      // Duplicate paths are detected case-insensitively, matching Windows. A null hash becomes ""
      // and fails the regex. Each file may be at most 2,000,000,000 bytes.
      foreach(var f in release.files){if(f==null)throw BadPath();ValidatePath(f.path);if(!paths.Add(f.path)||!Hash.IsMatch(f.sha256??"")||f.size<0||f.size>2000000000L)throw new InvalidDataException("Nieprawidłowa pozycja w opisie wydania.");total+=f.size;}
      // The combined size is capped at 20,000,000,000 bytes, and the manifest, the game executable
      // and the WebView2 runtime must all be present.
      if(total>20000000000L||!paths.Contains(Manifest)||!paths.Contains("WellaTo.exe")||!paths.Contains("Silnik/msedgewebview2.exe"))throw new InvalidDataException("Wydanie nie zawiera kompletnej gry.");
      if(release.launcherVersion!=null){
        ReadVersion(release.launcherVersion);
        var update=release.files.SingleOrDefault(file=>file.path==LauncherPath);
        // When a launcher version is announced, the launcher file must be listed and its size must
        // be between 1,024 and 20,000,000 bytes.
        if(update==null||update.size<1024||update.size>20000000)throw new InvalidDataException("Wydanie nie zawiera poprawnego pliku launchera.");
      }
      // Rejects a path that is also the parent folder of another entry. For example, "Gra/a"
      // together with "Gra/a/b" fails, because one name cannot be both a file and a directory.
      foreach(var path in paths){int cut=path.LastIndexOf('/');while(cut>0){if(paths.Contains(path.Substring(0,cut)))throw BadPath();cut=path.LastIndexOf('/',cut-1);}}
      return release;
    }
    static void CheckDiskPath(string path){
      // Walks from the path up through each parent and fails if any existing entry is a reparse
      // point such as a symbolic link or junction.
      for(string p=path;!String.IsNullOrEmpty(p);p=Path.GetDirectoryName(p)) if((File.Exists(p)||Directory.Exists(p))&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new IOException("Folder gry lub jego plik wskazuje w inne miejsce.");
    }
    public static string NormalizeTarget(string path){
      string full=Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);string windows=Environment.GetFolderPath(Environment.SpecialFolder.Windows);
      // Refuses short paths, a drive root (for "C:\" the trimmed result "C:" equals its trimmed
      // root), and the Windows folder or anything inside it.
      if(full.Length<5||full==Path.GetPathRoot(full).TrimEnd(Path.DirectorySeparatorChar)||full.StartsWith(windows+"\\",StringComparison.OrdinalIgnoreCase)||String.Equals(full,windows,StringComparison.OrdinalIgnoreCase))throw new IOException("Wybierz osobny folder dla WellaTo.");
      CheckDiskPath(full);
      return full;
    }
    public static Version InstalledVersion(string root){
      // A missing manifest returns null, which Apply treats as a fresh install.
      var manifestPath=Path.Combine(root,Manifest);if(!File.Exists(manifestPath))return null;CheckDiskPath(manifestPath);
      var installed=Json().Deserialize<InstalledGame>(File.ReadAllText(manifestPath,Utf8));
      if(installed==null||installed.product!="WellaTo")throw new InvalidDataException("Ten folder nie zawiera instalacji WellaTo.");
      return ReadVersion(installed.version);
    }
    static void CheckGameClosed(string root){
      string game=Path.Combine(root,"WellaTo.exe");if(!File.Exists(game))return;CheckDiskPath(game);
      // An exclusive read-write open fails while something else has the executable open; that
      // failure is reported as the game still running.
      try{using(File.Open(game,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){}}catch(IOException){throw new IOException("Zamknij grę przed aktualizacją.");}
    }
    static void SavePlan(string transaction,Operation[] plan){
      var data=Utf8.GetBytes(Json().Serialize(plan));string tmp=Path.Combine(transaction,"plan.tmp");
      // CreateNew fails if a plan.tmp already exists. Flush(true) forces the bytes to disk before
      // the move, so plan.json only ever appears complete.
      using(var output=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){output.Write(data,0,data.Length);output.Flush(true);}
      File.Move(tmp,Path.Combine(transaction,"plan.json"));
    }
    /// <summary>
    /// Deletes depth-first, checking each entry for reparse points before removing it.
    /// </summary>
    static void RemoveTree(string directory){
      if(!Directory.Exists(directory))return;CheckDiskPath(directory);
      foreach(var child in Directory.EnumerateDirectories(directory))RemoveTree(child);
      foreach(var child in Directory.EnumerateFiles(directory)){CheckDiskPath(child);File.Delete(child);}
      Directory.Delete(directory);
    }
    static void Recover(string root,string transaction){
      if(!Directory.Exists(transaction))return;CheckDiskPath(transaction);
      string owner=Path.Combine(transaction,"owner.txt");CheckDiskPath(owner);
      // A transaction folder that is empty and has no owner file is simply removed.
      if(!File.Exists(owner)&&!Directory.EnumerateFileSystemEntries(transaction).Any()){Directory.Delete(transaction);return;}
      if(!File.Exists(owner)||File.ReadAllText(owner,Utf8)!="WellaTo Launcher")throw new IOException("Folder transakcji aktualizacji już istnieje i należy do innej operacji.");
      string planPath=Path.Combine(transaction,"plan.json");
      // The plan is undone only when no "committed" marker exists. After commit the backups are
      // just discarded below.
      if(File.Exists(planPath)&&!File.Exists(Path.Combine(transaction,"committed"))){
        CheckDiskPath(planPath);
        var plan=Json().Deserialize<Operation[]>(File.ReadAllText(planPath,Utf8));
        // Undoes the moves in reverse order. A backup in "old" means the original was moved away,
        // so it is put back. A file that did not exist before and is gone from "next" was already
        // moved in, so it is deleted.
        foreach(var item in plan.Reverse()){
          string dest=GamePath(root,item.path),old=GamePath(Path.Combine(transaction,"old"),item.path),next=GamePath(Path.Combine(transaction,"next"),item.path);
          CheckDiskPath(dest);CheckDiskPath(old);CheckDiskPath(next);
          if(File.Exists(old)){if(File.Exists(dest))File.Delete(dest);File.Move(old,dest);}
          else if(!item.existed&&!File.Exists(next)&&File.Exists(dest))File.Delete(dest);
        }
        // With no manifest left, the rolled-back install was a fresh one, so now-empty folders are
        // deleted upward until the root.
        if(!File.Exists(GamePath(root,Manifest)))
          foreach(var item in plan)
            for(string folder=Path.GetDirectoryName(GamePath(root,item.path));folder!=root&&Directory.Exists(folder)&&!Directory.EnumerateFileSystemEntries(folder).Any();folder=Path.GetDirectoryName(folder))Directory.Delete(folder);
      }
      RemoveTree(transaction);
    }
    public static void Apply(string path,Release release,Action<ReleaseFile,string> fetch,Action<string,int> report,Action<string> configureRuntime){
      string root=NormalizeTarget(path);Directory.CreateDirectory(root);
      string transaction=Path.Combine(root,Transaction);
      string lockPath=Path.Combine(root,".wellato-launcher.lock");CheckDiskPath(lockPath);
      // FileShare.None makes a second launcher fail to open the lock while this one runs, and
      // DeleteOnClose removes the lock file when it is released.
      using(var globalLock=new FileStream(lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None,1,FileOptions.DeleteOnClose)){
      CheckGameClosed(root);Recover(root,transaction);var installed=InstalledVersion(root);
      if(installed!=null&&installed>ReadVersion(release.version))throw new IOException("Instalacja gry jest nowsza niż wydanie na serwerze.");
      // A fresh install is allowed only into a folder holding nothing but the lock file and an
      // optional Zapisy directory.
      if(installed==null&&Directory.EnumerateFileSystemEntries(root).Any(entry=>!String.Equals(entry,lockPath,StringComparison.OrdinalIgnoreCase)&&(!Path.GetFileName(entry).Equals("Zapisy",StringComparison.OrdinalIgnoreCase)||!Directory.Exists(entry))))throw new IOException("Wybierz pusty folder, folder z zapisami albo istniejącą instalację WellaTo.");
      // Selects only files that are missing or differ. The cheap size check runs before hashing.
      // Ordering by the boolean puts the manifest last, so it is replaced only after every other
      // file.
      var files=release.files.Where(file=>{string actual=GamePath(root,file.path);CheckDiskPath(actual);return !File.Exists(actual)||new FileInfo(actual).Length!=file.size||FileHash(actual)!=file.sha256;}).OrderBy(file=>String.Equals(file.path,Manifest,StringComparison.OrdinalIgnoreCase)).ToArray();
      if(files.Length==0){report("Pliki gry są aktualne.",100);return;}
      // The owner file lets Recover distinguish this launcher's transaction from an unrelated
      // folder of the same name.
      Directory.CreateDirectory(transaction);File.WriteAllText(Path.Combine(transaction,"owner.txt"),"WellaTo Launcher",Utf8);
      string stage=Path.Combine(transaction,"next"),old=Path.Combine(transaction,"old");
      long total=files.Sum(f=>f.size),finished=0;
      try{
        report("Pobieranie plików gry…",0);
        // Downloads run up to six at a time, and each file is rechecked for size and hash before
        // anything is installed.
        Parallel.ForEach(files,new ParallelOptions{MaxDegreeOfParallelism=6},file=>{
          string tmp=GamePath(stage,file.path);Directory.CreateDirectory(Path.GetDirectoryName(tmp));fetch(file,tmp);
          if(new FileInfo(tmp).Length!=file.size||FileHash(tmp)!=file.sha256)throw new InvalidDataException("Pobrany plik nie pasuje do podpisanego wydania: "+file.path);
          // Download progress is scaled to 85 percent. For example, with 200 bytes in total and 50
          // finished, 85*50/200 gives 21.
          long done=Interlocked.Add(ref finished,file.size);report("Pobieranie plików gry…",total==0?85:(int)(85*done/total));
        });
        // If the manifest did not change, the installed one is read instead. Either way its
        // version must equal the signed release version.
        string newManifest=GamePath(stage,Manifest);if(!File.Exists(newManifest))newManifest=GamePath(root,Manifest);
        var actualInstall=Json().Deserialize<InstalledGame>(File.ReadAllText(newManifest,Utf8));
        if(actualInstall==null||actualInstall.product!="WellaTo"||actualInstall.version!=release.version)throw new InvalidDataException("Numer wersji plików gry różni się od podpisanego wydania.");
        // The mutex name comes from the lowercased root path. A zero timeout means the install
        // fails immediately if another holder owns it, while an abandoned mutex counts as
        // acquired.
        bool owned=false;var runtimeKey=(root+Path.DirectorySeparatorChar).ToLowerInvariant().GetHashCode().ToString("x");using(var mutex=new Mutex(false,"Local\\WellaTo-"+runtimeKey)){
          try{try{owned=mutex.WaitOne(0);}catch(AbandonedMutexException){owned=true;}
          if(!owned)throw new IOException("Zamknij grę przed aktualizacją.");
          CheckGameClosed(root);
          // Records whether each destination existed, so Recover knows whether to restore a backup
          // or delete a newly added file.
          var plan=files.Select(file=>new Operation{path=file.path,existed=File.Exists(GamePath(root,file.path))}).ToArray();
          SavePlan(transaction,plan);report("Instalowanie sprawdzonych plików…",90);
          foreach(var item in plan){
            string dest=GamePath(root,item.path),backup=GamePath(old,item.path);CheckDiskPath(dest);Directory.CreateDirectory(Path.GetDirectoryName(dest));
            // Existing files are moved into "old" rather than deleted, so a failure can restore
            // them.
            if(item.existed){Directory.CreateDirectory(Path.GetDirectoryName(backup));File.Move(dest,backup);}
            File.Move(GamePath(stage,item.path),dest);
          }
          string saves=Path.Combine(root,"Zapisy");CheckDiskPath(saves);Directory.CreateDirectory(saves);
          if(configureRuntime!=null)configureRuntime(root);
          // The flushed marker is the commit point: from here on Recover keeps the new files.
          using(var done=File.Create(Path.Combine(transaction,"committed")))done.Flush(true);
          }catch{if(owned)Recover(root,transaction);throw;}finally{if(owned)mutex.ReleaseMutex();}
        }
      }catch{Recover(root,transaction);throw;}
      // On success the committed marker exists, so this only deletes the transaction folder and
      // its backups.
      Recover(root,transaction);
      report("Gra jest gotowa.",100);
      }
    }
  }
  /// <summary>
  /// Reads the signed release list over HTTPS and downloads release files into the paths Apply
  /// gives it.
  /// </summary>
  public sealed class ReleaseServer:IDisposable{
    readonly HttpClient client;
    readonly Uri feed;
    public ReleaseServer(string address){
      // The address must be an absolute HTTPS URI with no user information or fragment.
      if(!Uri.TryCreate(address,UriKind.Absolute,out feed)||feed.Scheme!=Uri.UriSchemeHttps||!String.IsNullOrEmpty(feed.UserInfo)||!String.IsNullOrEmpty(feed.Fragment))throw new ArgumentException("Podaj pełny adres HTTPS pliku aktualizacji.");
      // These are process-wide settings: at least 8 connections per host, to serve the parallel
      // downloads, and TLS 1.2.
      System.Net.ServicePointManager.DefaultConnectionLimit=Math.Max(8,System.Net.ServicePointManager.DefaultConnectionLimit);
      System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12;
      // Redirects are disabled, so every request goes only to the configured host.
      client=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false});client.Timeout=TimeSpan.FromSeconds(45);
    }
    public Release Read(string publicKey){
      using(var request=new HttpRequestMessage(HttpMethod.Get,feed)){request.Headers.CacheControl=new System.Net.Http.Headers.CacheControlHeaderValue{NoCache=true};using(var response=client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult()){
        // The body is capped at 4,000,000 bytes and must arrive within 45 seconds before it is
        // verified and parsed.
        response.EnsureSuccessStatusCode();using(var cancel=new CancellationTokenSource(TimeSpan.FromSeconds(45)))using(var source=response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())using(var data=new MemoryStream()){CopyBounded(source,data,4000000,cancel.Token);return UpdateEngine.ParseSignedFeed(System.Text.Encoding.UTF8.GetString(data.ToArray()),publicKey);}
      }}
    }
    static void CopyBounded(Stream source,Stream output,long maximum,CancellationToken timeout){
      var buffer=new byte[65536];long copied=0;int count;
      // Throws once the running total exceeds the maximum, before the extra chunk is written. The
      // token bounds the whole read loop.
      while((count=source.ReadAsync(buffer,0,buffer.Length,timeout).GetAwaiter().GetResult())>0){copied+=count;if(copied>maximum)throw new InvalidDataException("Serwer przesłał za dużo danych.");output.Write(buffer,0,count);}
    }
    public void Fetch(ReleaseFile file,string path){
      Uri uri=new Uri(feed,"files/"+file.sha256);using(var response=client.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult()){
        response.EnsureSuccessStatusCode();using(var cancel=new CancellationTokenSource(TimeSpan.FromMinutes(15)))using(var source=response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())using(var output=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
          // The copy limit is the expected size, so an oversized body fails here. A body that is
          // too short is caught by Apply's size and hash check.
          CopyBounded(source,output,file.size,cancel.Token);output.Flush(true);
        }
      }
    }
    public void Dispose(){client.Dispose();}
  }
}
