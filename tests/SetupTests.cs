/*
 * ZenmenexSetup.exe as its users start it, in child processes under Mono, each with its own HOME
 * (Mono keeps the registry and LocalApplicationData there), so the runner's profile stays as it is.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

public class SetupTests {
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run", UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Zenmenex";
    static string Run(string program, string args, out int code) {
        var home = Path.Combine(Path.GetTempPath(), "zenmenex-home-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(home);
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program) + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = home };
        start.EnvironmentVariables["HOME"] = home; start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
        try { using (var process = Process.Start(start)) { var output = process.StandardOutput.ReadToEnd(); process.WaitForExit(); code = process.ExitCode; return output; } }
        finally { Directory.Delete(home, true); }
    }
    [Theory, InlineData("--verify-payload"), InlineData("--install-test")]
    public void CarriedAppIsTheRealBuild(string flag) {
        Run("ZenmenexSetup.exe", flag, out var code); Assert.Equal(0, code);
    }
    [Fact]
    public void UninstallRemovesTheInstallButNotAnotherProgramsRunValue() {
        var output = Run("Zenmenex.Tests.exe", "", out var code);
        Assert.Equal(0, code);
        Assert.Equal(new[] { "\"/opt/other/Zenmenex.exe\" --background False False False", " False False False" }, output.Trim('\n').Split('\n'));
    }
    /// <summary>
    /// The child of the uninstall test: prepares an install of this HOME's user twice, once with a Run
    /// value of another program and once with the installed one, and prints what each uninstall left.
    /// </summary>
    public static int Main() {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); var folder = Path.Combine(local, "Programs", "Zenmenex"); var history = Path.Combine(local, "Zenmenex");
        foreach (var run in new[] { "\"/opt/other/Zenmenex.exe\" --background", "\"" + Path.Combine(folder, "Zenmenex.exe") + "\" --background" }) {
            Directory.CreateDirectory(folder); File.WriteAllText(Path.Combine(folder, "Zenmenex.exe"), "app"); File.WriteAllText(Path.Combine(folder, "ZenmenexUninstall.exe"), "setup");
            Directory.CreateDirectory(history); File.WriteAllText(Path.Combine(history, "activity.xml"), "<ZenmenexData />");
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey)) key.SetValue("DisplayName", "Zenmenex");
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey)) key.SetValue("Zenmenex", run);
            ZenmenexSetup.Uninstall(true);
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey)) Console.WriteLine(key.GetValue("Zenmenex") + " " + Directory.Exists(folder) + " " + Directory.Exists(history) + " " + (Registry.CurrentUser.OpenSubKey(UninstallKey) != null));
        }
        return 0;
    }
}
