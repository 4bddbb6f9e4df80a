/*
 * Stand-in for the WellaTo game executable, an outside program that can't be had here. Started
 * without --from-launcher it does the game's part for GameLaunch: it opens the launcher from its
 * own folder and ends once that started. Started from the launcher, or where there is no launcher,
 * it shows a plain window titled as the game.
 */
using System;
using System.IO;
using System.Windows.Forms;

static class Game {
 [STAThread] static void Main(string[] args){
  if (Array.IndexOf(args, GameLaunch.FromLauncher) < 0 && GameLaunch.OpenLauncher(Path.GetDirectoryName(Application.ExecutablePath))) return;
  Application.Run(new Form { Text = "WellaTo" });
 }
}
