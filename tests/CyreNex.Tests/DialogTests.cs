/*
 * Tests the manager's setup dialog, GarrodexManagerCA.exe, run with mono in a copy of the build
 * output whose manager config uses port 9123. xdotool drives the window by its title. The test
 * expects 91230 to be saved, and expects the config not to be recreated after it is deleted.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CyreNex.Tests
{
    // The setup dialog, run by mono under X; xdotool types at it as a person would
    public class DialogTests
    {
        // Appends a 0 to the port that the dialog shows, then presses Ok
        private static void AppendZeroToPortAndOk(string folder)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "GarrodexManagerCA.exe");
            start.WorkingDirectory = folder;
            start.UseShellExecute = false;
            Process dialog = Process.Start(start);
            try
            {
                // search --sync waits until the window exists, and sleep 1 gives it time to settle
                // before focus and keys go to it.
                Process keys = Process.Start("xdotool", "search --sync --name \"GarrodexManager Setup\" sleep 1 windowfocus --sync %1 key --window %1 shift+Tab End 0 Tab Return");
                Assert.True(keys.WaitForExit(20000) && dialog.WaitForExit(20000), "the dialog did not close on Ok");
            }
            finally
            {
                // After a failed run, kills the dialog if it is still open, so no dialog is left
                // running.
                if (!dialog.HasExited)
                    dialog.Kill();
            }
        }

        [Fact]
        public void DialogShowsAndSavesThePortOfTheManagerConfig()
        {
            string folder = Service.CopyOutput("GarrodexManager.exe", config => config.Replace("port=\"9001\"", "port=\"9123\""));
            try
            {
                string config = Path.Combine(folder, "GarrodexManager.exe.config");
                AppendZeroToPortAndOk(folder);
                Assert.Contains("port=\"91230\"", File.ReadAllText(config));
                File.Delete(config);
                AppendZeroToPortAndOk(folder);
                Assert.False(File.Exists(config));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
