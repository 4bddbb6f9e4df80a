/*
 * Checks that LauncherUpdate.HandleRestart refuses a finish-update request whose staged launcher
 * sits in an unrelated temporary folder. It reports the arguments as handled, shows an error and
 * keeps the staged file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SelfUpdateTests {
	[Fact]
	public void FinishRefusesAStageOutsideTheLauncherFolder() {
		string stage = Path.Combine(Folders.New(), "RalraNix.update-" + Guid.NewGuid().ToString("N") + ".exe");
		File.Copy(Folders.Built("Launcher/WellaToLauncher.exe"), stage);
		string[] args = { "--finish-launcher-update", "1", "0", Convert.ToBase64String(Encoding.UTF8.GetBytes(stage)), "-" };
		string shown = null;
		// Ticking every 300 ms, the timer records and closes the error window so that
		// HandleRestart can return.
		using (Timer timer = new Timer { Interval = 300 }) {
			// Closes the error that HandleRestart shows.
			timer.Tick += delegate { foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) { shown = form.Text; form.Close(); } };
			timer.Start();
			Assert.True(LauncherUpdate.HandleRestart(ref args));
		}
		Assert.Equal("WellaTo", shown);
		Assert.Equal("--finish-launcher-update", args[0]);
		Assert.True(File.Exists(stage));
	}
}
