/*
 * Runs a Windows Forms installer that checks the embedded zip payload against its embedded SHA-256
 * digest and unpacks it into a validated target folder, skipping anything under Zapisy. It then
 * grants read-and-execute rights on the Silnik folder. Install drives the flow from the UI thread.
 * Target checks the path, Extract runs on a worker thread and reports percentages back through
 * BeginInvoke, and shortcuts and the per-user uninstall entry are written only after extraction
 * succeeds. The busy flag blocks closing mid-install, and done turns the button into a game
 * starter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;
using System.Web.Script.Serialization;

/// <summary>
/// Uses path, install, status and progress from InstallerWindow. busy is true only while Install
/// runs, and done becomes true only after a full install.
/// </summary>
class Installer : InstallerWindow {
 readonly Button browse = new Button();
 readonly CheckBox desktop = new CheckBox();
 readonly CheckBox start = new CheckBox();
 bool busy, done;
 /// <summary>
 /// A --test-install &lt;folder&gt; run extracts without UI or progress, writes a marker file into
 /// the folder and returns 0. On failure it writes the exception beside the folder as
 /// &lt;folder&gt;.error.txt and returns 1. No shortcuts or registry entries are made in this mode.
 /// </summary>
 [STAThread] static int Main(string[] args){
  Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
  if (args.Length == 2 && args[0] == "--test-install") {
   try { Extract(Path.GetFullPath(args[1]), null); File.WriteAllText(Path.Combine(args[1], "instalacja-test.txt"), "OK"); return 0; }
   catch (Exception e) { File.WriteAllText(args[1] + ".error.txt", e.ToString()); return 1; }
  }
  Application.Run(new Installer()); return 0;
 }
 Installer():base("WellaTo — instalacja"){
  path.Width = 344;
  // Defaults to a folder on drive E: when that drive exists, otherwise to a folder under the
  // user's local application data.
  path.Text = Directory.Exists("E:\\") ? "E:\\Gry\\WellaTo" : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WellaTo");
  StyleAction(browse); browse.Text = "Wybierz…"; browse.SetBounds(396,282,100,34);
  browse.Click += (_,__) => { using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description="Folder instalacji WellaTo", SelectedPath=path.Text }) if (dialog.ShowDialog() == DialogResult.OK) path.Text = dialog.SelectedPath; };
  Controls.Add(browse);
  desktop.Text="Utwórz skrót na pulpicie"; desktop.Checked=true; desktop.SetBounds(40,340,440,29); desktop.BackColor=Color.Transparent; Controls.Add(desktop);
  start.Text="Dodaj do menu Start"; start.Checked=true; start.SetBounds(40,378,440,29); start.BackColor=Color.Transparent; Controls.Add(start);
  install.Text="Zainstaluj"; install.Click += Install;
  path.TabIndex=0; browse.TabIndex=1; desktop.TabIndex=2; start.TabIndex=3; install.TabIndex=4;
  // Cancelling the close while busy keeps the window open until extraction and registration finish
  // or fail.
  FormClosing += delegate(object _, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
 }
 /// <summary>
 /// Throws unless the engine executable is inside Silnik. On Windows it then adds an allow rule for
 /// ReadAndExecute plus Synchronize for each of two fixed SIDs to the folder's ACL, with container
 /// and object inheritance so that subfolders and files receive it too.
 /// </summary>
 internal static void RuntimePermissions(string root) {
  string runtime = Path.Combine(root, "Silnik");
  if (!File.Exists(Path.Combine(runtime, "msedgewebview2.exe"))) throw new Exception("Pakiet nie zawiera silnika gry.");
  if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
  DirectoryInfo directory = new DirectoryInfo(runtime );
  DirectorySecurity security = directory.GetAccessControl();
  foreach (string sid in new[] { "S-1-15-2-1", "S-1-15-2-2" })
   security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid),
    FileSystemRights.ReadAndExecute | FileSystemRights.Synchronize, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
    PropagationFlags.None, AccessControlType.Allow));
  directory.SetAccessControl(security);
 }
 /// <summary>
 /// Normalises the path without a trailing separator and rejects anything shorter than five
 /// characters, a drive root, or a path under the Windows folder. An existing folder passes only if
 /// it holds the install manifest or contains nothing but a Zapisy subfolder. For example, a folder
 /// holding only Zapisy\ passes, while one with a stray readme.txt throws.
 /// </summary>
 static string Target(string value){
  string target=Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar);string windows=Environment.GetFolderPath(Environment.SpecialFolder.Windows);
  if (target.Length<5 || target==Path.GetPathRoot(target).TrimEnd('\\') || target.StartsWith(windows+"\\",StringComparison.OrdinalIgnoreCase) || string.Equals(target,windows,StringComparison.OrdinalIgnoreCase)) throw new Exception("Wybierz osobny folder dla gry.");
  if (Directory.Exists(target) && !File.Exists(Path.Combine(target,"wellato-install.json"))) {
   bool unrelatedData = false;
   foreach (string entry in Directory.EnumerateFileSystemEntries(target))
    unrelatedData |= !Directory.Exists(entry) || !string.Equals(Path.GetFileName(entry),"Zapisy",StringComparison.OrdinalIgnoreCase);
   if (unrelatedData) throw new Exception("Ten folder zawiera inne pliki. Wybierz pusty folder, folder z zachowanymi Zapisami albo istniejący folder instalacji WellaTo.");
  }
  return target;
 }
 static void Extract(string value, Action<int> onProgress){
  string target=Target(value);
  Directory.CreateDirectory(target);
  string executable = Path.Combine(target, "WellaTo.exe");
  // Opening an existing WellaTo.exe with FileShare.None throws if the game is running, so
  // extraction aborts before any file is overwritten.
  if (File.Exists(executable)) using (new FileStream(executable, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {}
  Action<int> progress = onProgress ?? delegate { };
  System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
  using (Stream payload = assembly.GetManifestResourceStream("payload.zip"))
  using (StreamReader hashReader = new StreamReader(assembly.GetManifestResourceStream("payload.sha256"))) {
   string expected = hashReader.ReadToEnd().Trim();
   using (SHA256 sha = SHA256.Create()) {
    // BitConverter yields dash-separated upper-case hex, so the dashes are removed and the text
    // lowered to match the digest text.
    string actual = BitConverter.ToString(sha.ComputeHash(payload)).Replace("-", "").ToLowerInvariant();
    if (actual != expected) throw new Exception("Uszkodzony instalator. Pobierz obraz ISO ponownie.");
   }
   // ComputeHash left the stream at its end. Rewinding lets the archive read from offset 0.
   payload.Position = 0;
   using (ZipArchive archive=new ZipArchive(payload,ZipArchiveMode.Read)) {
    int n=0;
    foreach (ZipArchiveEntry entry in archive.Entries) {
    string destination = Path.GetFullPath(Path.Combine(target, entry.FullName));
    // Rejects entries whose resolved path leaves the target, such as ..\x. Appending the separator
    // stops a sibling folder like Game2 from matching a target named Game.
    if (!destination.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("Nieprawidłowa ścieżka instalacji.");
    string protectedData = Path.Combine(target, "Zapisy");
    // Entries for Zapisy itself or anything under it are skipped, so existing saves are never
    // overwritten.
    if (string.Equals(destination.TrimEnd(Path.DirectorySeparatorChar), protectedData, StringComparison.OrdinalIgnoreCase)
        || destination.StartsWith(protectedData + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
      continue;
    // Names ending in a slash are directory entries and only create the folder.
    if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\")) { Directory.CreateDirectory(destination); }
    else {
     Directory.CreateDirectory(Path.GetDirectoryName(destination));
     using(var input=entry.Open()) using(var output=new FileStream(destination,FileMode.Create, FileAccess.Write, FileShare.None)) input.CopyTo(output);
     // Only written files advance the counter, but it is divided by the total entry count, so
     // directory or skipped entries can keep it below 100. With four file entries it reports 25,
     // 50, 75 and 100.
     progress(++n*100/archive.Entries.Count);
    }
   }}
  }
  // Zapisy is always created so that a fresh install has a saves folder. Applying permissions
  // afterwards throws if the payload lacked the engine.
  Directory.CreateDirectory(Path.Combine(target,"Zapisy"));
  RuntimePermissions(target);
 }
 /// <summary>
 /// Builds a .lnk file through the late-bound shell COM object. The icon is index 0 of the .ico in
 /// the install root.
 /// </summary>
 static void Shortcut(string file,string target,string root){
  dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
  dynamic link=shell.CreateShortcut(file);link.TargetPath=target;link.WorkingDirectory=root;link.IconLocation=Path.Combine(root,"WellaTo.ico")+",0";link.Description="WellaTo — przetrwaj w postapokaliptycznym Poznaniu";link.Save();
 }
 async void Install(object sender, EventArgs args){
  // After a successful install the same button starts the installed game and closes the installer.
  if (done) { System.Diagnostics.Process.Start(Path.Combine(path.Text,"WellaTo.exe")); Close(); return; }
  busy=true; install.Enabled=browse.Enabled=path.Enabled=false; desktop.Enabled=start.Enabled=false;
  // On failure the catch re-enables the path, browse and checkbox controls for a retry. The
  // finally always re-enables install and clears busy.
  try{
   // The path is validated on the UI thread so that a bad folder fails before the worker starts.
   // Extract checks it again.
   string target=Target(path.Text);
   status.Text="Sprawdzanie i kopiowanie plików gry…";
   // Progress arrives on the worker thread, so it is marshalled to the UI with BeginInvoke and
   // capped at 100.
   await System.Threading.Tasks.Task.Run(() => Extract(target, n => BeginInvoke(new Action(() => progress.Value=Math.Min(100,n)))));
   if(desktop.Checked)Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"WellaTo.lnk"),Path.Combine(target,"WellaTo.exe"),target);
   if(start.Checked){string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"WellaTo");Directory.CreateDirectory(folder);Shortcut(Path.Combine(folder,"WellaTo.lnk"),Path.Combine(target,"WellaTo.exe"),target);Shortcut(Path.Combine(folder,"Odinstaluj.lnk"),Path.Combine(target,"Odinstaluj.exe"),target);}
   // Reads the manifest from the extracted files and uses its version as DisplayVersion. A missing
   // file or key throws into the catch after the files and shortcuts already exist.
   var manifest=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(target,"wellato-install.json")));
   // Writing under HKCU needs no elevation. NoModify and NoRepair hide those options in the system
   // uninstall list.
   using(var u=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\WellaTo")){u.SetValue("DisplayName","WellaTo");u.SetValue("DisplayVersion",Convert.ToString(manifest["version"]));u.SetValue("InstallLocation",target);u.SetValue("DisplayIcon",Path.Combine(target,"WellaTo.exe"));u.SetValue("UninstallString","\""+Path.Combine(target,"Odinstaluj.exe")+"\"");u.SetValue("NoModify",1);u.SetValue("NoRepair",1);}
   path.Text=target;progress.Value=100;status.Text="Instalacja zakończona.";install.Text="Uruchom grę";done=true;
  }catch(Exception e){MessageBox.Show(e.Message,"WellaTo — instalacja",MessageBoxButtons.OK,MessageBoxIcon.Error);status.Text="Instalacja nie została zakończona.";browse.Enabled=path.Enabled=desktop.Enabled=start.Enabled=true;}
  finally{busy=false;install.Enabled=true;}
 }
}
/// <summary>
/// Value is clamped to 0–100 and repaints on every set.
/// </summary>
class InstallProgress : Control{
 int current;
 public int Value{get{return current;} set{current=Math.Max(0,Math.Min(100,value));Invalidate();}}
 internal bool LauncherStyle{get;set;}
 public InstallProgress(){SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);}
 protected override void OnPaint(PaintEventArgs e){
  if (LauncherStyle) { PaintLauncherProgress(e.Graphics); return; }
  using(SolidBrush back=new SolidBrush(Color.FromArgb(37,38,35))) e.Graphics.FillRectangle(back,ClientRectangle);
  // The fill width is proportional: a Width of 300 at 40 gives 120 pixels.
  using(SolidBrush fill=new SolidBrush(Color.FromArgb(179,149,112))) e.Graphics.FillRectangle(fill,0,0,Width*current/100,Height);
  using(Pen border=new Pen(Color.FromArgb(98,86,67))) e.Graphics.DrawRectangle(border,0,0,Width-1,Height-1);
 }
 /// <summary>
 /// Keeps the right 54 pixels for the percentage text behind a vertical divider and insets the bar
 /// by 3 pixels. Returns without painting if the control is too small for the bar.
 /// </summary>
 void PaintLauncherProgress(Graphics graphics) {
  Rectangle bar = new Rectangle(3, 3, Width - 54 - 6, Height - 6);
  if (bar.Width <= 0 || bar.Height <= 0) return;
  using(SolidBrush back=new SolidBrush(Color.FromArgb(25,27,24)))
  using(SolidBrush channel=new SolidBrush(Color.FromArgb(54,52,44)))
  using(Pen border=new Pen(Color.FromArgb(133,111,78)))
  using(Pen notch=new Pen(Color.FromArgb(70,23,21,17))) {
   graphics.FillRectangle(back, ClientRectangle);
   graphics.FillRectangle(channel, bar);
   Rectangle filled = bar; filled.Width = bar.Width * current / 100;
   if (filled.Width > 0)
    using (LinearGradientBrush fill = new LinearGradientBrush(filled,
     Color.FromArgb(227,200,155), Color.FromArgb(147,114,70), LinearGradientMode.Vertical))
     graphics.FillRectangle(fill, filled);
   // Draws nine translucent notches over the fill, splitting the bar into ten equal segments.
   for (int segment = 1; segment < 10; segment++) {
    int x = bar.Left + bar.Width * segment / 10;
    graphics.DrawLine(notch, x, bar.Top, x, bar.Bottom - 1);
   }
   graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
   graphics.DrawLine(border, Width - 54, 1, Width - 54, Height - 2);
  }
  TextRenderer.DrawText(graphics, current + "%", Font, new Rectangle(Width - 54, 0, 54, Height),
   Color.FromArgb(226,205,172), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
 }
}
