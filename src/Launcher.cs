/*
 * The launcher's start, which GameLaunch.OpenLauncher runs with --game-folder <root>. Main first
 * lets LauncherUpdate finish a self-update handoff, then shows the installer's window in the
 * launcher style for the game folder, by default the launcher's own. The action button reads the
 * signed release list, hands over to a newer launcher when the release announces one, otherwise
 * brings the folder up to the release through UpdateEngine.Apply, and once the folder is current
 * starts the game. The release list's address and public key are settings under
 * LauncherUpdate.SettingsKey, beside Language, and default to the release server on this machine.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using WellaToUpdate;

/// <summary>
/// Uses path, install, status and progress from InstallerWindow. busy is true only while a check
/// or update runs, and done becomes true once the folder matches the release.
/// </summary>
class Launcher : InstallerWindow {
 internal const string ReleaseAddress = "https://localhost:8443/release.json";
 internal const string PublicKey = "<RSAKeyValue><Modulus>um7z/B8Od6bx99Fp5Df2e1nLMXebMjptqGeoZRdZKBhNIAAkkcMhRnegXFn7eD6o8j6eR+lK0rFkhzBcj3YVi7gQITnIchkfnEeWnAL0xfM6GOEybSm8B178H2XRvvXKRtfqH2A1lSe+fsJgcoWK+v5iZ/U34RZsjB/ILHGd7kX/RpNA0XM+JSx5e603N0QuZmxtK1ULUWwfpiXNcTfMRSGWN+/rsX2BaDyBdspy9oYd4gDx8XwiNa7z62gI3z9P07gpOLsq8XTnh2a1m0Kf+KqMjmr/Q8Ck7jkc+/clI/MgV4oyrcYWozu7XEF2zNXk1oJr5Vtw24Hookk24aTa5jL1VXGqJKv6Fx+gkG/6AIIUTmeGARVk5M1XwAFuo+jRW8Ek6YjxPmpBkqASJ6lxmQ8cup10Gzo6xo82Yfuj8OsUPKII4JaVXvDKZuvxpA3Hb7Z/s1nOjty5RQR9uAf4QwsTBumU7zrgU/QDz1/aHNbZI9/ESX+XADc+fxoOPXYR</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
 readonly Button browse = new Button();
 readonly Button news = new Button();
 Release release;
 bool busy, done;
 [STAThread] static void Main(string[] args){
  Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
  if (LauncherUpdate.HandleRestart(ref args)) return;
  Application.Run(new Launcher(args.Length == 2 && args[0] == "--game-folder" ? args[1] : Path.GetDirectoryName(Application.ExecutablePath)));
 }
 Launcher(string folder):base("WellaTo — launcher"){
  progress.LauncherStyle = true; progress.SetBounds(40,497,456,26);
  path.Width = 344; path.Text = folder;
  StyleAction(browse); browse.Text = "Wybierz…"; browse.SetBounds(396,282,100,34);
  browse.Click += (_,__) => {
   try { string chosen = WindowsFolderPicker.Select(Handle, path.Text, "Folder gry WellaTo"); if (chosen != null) path.Text = chosen; }
   catch (Exception e) { MessageBox.Show(e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
  };
  Controls.Add(browse);
  StyleAction(news); news.Text = "Co nowego"; news.SetBounds(282,541,214,44); news.Enabled = false; news.Click += ShowNews;
  Controls.Add(news);
  install.Text = "Aktualizuj"; install.Click += Run;
  path.TabIndex=0; browse.TabIndex=1; install.TabIndex=2; news.TabIndex=3;
  FormClosing += delegate(object _, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
 }
 static string Setting(string name, string fallback){
  return Convert.ToString(Registry.GetValue(LauncherUpdate.SettingsKey, name, null) ?? fallback);
 }
 async void Run(object sender, EventArgs args){
  // Once the folder is current the same button starts the game and closes the launcher.
  if (done) { Process.Start(Path.Combine(path.Text, "WellaTo.exe"), GameLaunch.FromLauncher); Close(); return; }
  busy=true; install.Enabled=browse.Enabled=path.Enabled=false;
  try{
   string folder=UpdateEngine.NormalizeTarget(path.Text);
   status.Text="Sprawdzanie aktualizacji…";
   using (ReleaseServer server=new ReleaseServer(Setting("ReleaseAddress", ReleaseAddress))) {
    release=await Task.Run(() => server.Read(Setting("PublicKey", PublicKey)));
    news.Enabled=true;
    // The staged launcher waits for this process to end before it replaces it.
    if (LauncherUpdate.Required(release)) {
     status.Text="Pobieranie nowego launchera…";
     await Task.Run(() => LauncherUpdate.DownloadAndRestart(release, server.Fetch, folder));
     busy=false; Close(); return;
    }
    await Task.Run(() => UpdateEngine.Apply(folder, release, server.Fetch, (text, n) => BeginInvoke(new Action(() => { status.Text=text; progress.Value=n; })), Installer.RuntimePermissions));
   }
   path.Text=folder; install.Text="Uruchom grę"; done=true;
  }catch(Exception e){MessageBox.Show(e.Message,Text,MessageBoxButtons.OK,MessageBoxIcon.Error);status.Text="Aktualizacja nie została zakończona.";browse.Enabled=path.Enabled=true;}
  finally{busy=false;install.Enabled=true;}
 }
 void ShowNews(object sender, EventArgs args){
  bool english=LauncherUpdate.English;
  ReleaseNews[] items=new ReleaseNews[] { release }.Concat(release.history ?? new ReleaseNews[0]).ToArray();
  using (NewsWindow window=new NewsWindow(english ? "What's new" : "Co nowego", english ? "Close" : "Zamknij", items,
   item => english ? item.titleEn : item.title, item => item.day, item => english ? item.notesEn : item.notes, 0))
   window.ShowDialog(this);
 }
}
