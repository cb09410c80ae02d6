/*
 * Installs, tests or removes a per-user copy of the Zenmenex app that is embedded in this
 * executable as two manifest resources: the program ("ZenmenexPayload") and its .config file
 * ("ZenmenexConfig"). Main picks a mode from the command-line flags. Two flags run silent checks
 * and return exit codes. Otherwise a WinForms dialog calls Install or Uninstall. Install writes
 * the files under LocalApplicationData, copies this executable in as the uninstaller, adds a Start
 * menu shortcut and writes HKCU registry entries. The registered UninstallString runs that copy
 * with --uninstall, and Uninstall reverses these steps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class ZenmenexSetup {
    private const string Version = "0.10.0";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Zenmenex";
    private static readonly string InstallDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Zenmenex");
    private static readonly string InstalledExe = Path.Combine(InstallDir, "Zenmenex.exe");
    private static readonly string Uninstaller = Path.Combine(InstallDir, "ZenmenexUninstall.exe");
    private static readonly string Shortcut = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Zenmenex.lnk");

    /// <summary>
    /// Marked STA because the setup window and the late-bound WScript.Shell COM object in
    /// CreateShortcut both need a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main(string[] args) {
        if (args.Contains("--verify-payload")) return VerifyPayload() ? 0 : 1;
        if (args.Contains("--install-test")) return TestInstall() ? 0 : 1;
        // The installed uninstaller lives inside InstallDir, which Uninstall deletes. It therefore
        // copies itself to a uniquely named temp file and starts that copy with --uninstall-now,
        // so the process showing the removal dialog does not run from the folder it removes.
        if (args.Contains("--uninstall")) {
            try {
                string helper = Path.Combine(Path.GetTempPath(), "ZenmenexUninstall-" + Guid.NewGuid().ToString("N") + ".exe");
                File.Copy(Assembly.GetExecutingAssembly().Location, helper);
                Process.Start(new ProcessStartInfo(helper, "--uninstall-now") { UseShellExecute = true });
                return 0;
            } catch (Exception ex) {
                MessageBox.Show("Не удалось открыть удаление: " + ex.Message, "Zenmenex");
                return 1;
            }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupWindow(args.Contains("--uninstall-now")));
        return 0;
    }

    /// <summary>
    /// Checks that both resources exist and are in range. The payload must be strictly between
    /// 100000 and 20000000 bytes, and the config must be over 40 bytes. Main turns true into exit
    /// code 0.
    /// </summary>
    private static bool VerifyPayload() {
        using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZenmenexPayload"))
        using (Stream config = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZenmenexConfig"))
            return payload != null && payload.Length > 100000 && payload.Length < 20000000 && config != null && config.Length > 40;
    }

    /// <summary>
    /// Runs a dry install into a fresh temp folder that the finally block always removes. Failed
    /// checks return false, but exceptions from the install steps propagate out instead of becoming
    /// false.
    /// </summary>
    private static bool TestInstall() {
        string testDir = Path.Combine(Path.GetTempPath(), "ZenmenexSetupTest-" + Guid.NewGuid().ToString("N"));
        try {
            string target = Path.Combine(testDir, "Zenmenex.exe");
            InstallBinary(target);
            if (!File.Exists(target) || FileVersionInfo.GetVersionInfo(target).FileVersion != "0.10.0.0") return false;
            InstallConfig(target);
            if (!File.Exists(target + ".config") || !File.ReadAllText(target + ".config").Contains("Version=v4.8")) return false;
            // The second install finds the target already present, so it exercises the
            // File.Replace branch rather than File.Move.
            InstallBinary(target);
            return File.Exists(target);
        }
        finally {
            if (Directory.Exists(testDir)) Directory.Delete(testDir, true);
        }
    }

    /// <summary>
    /// HasExited can throw for processes this user cannot inspect. The catch counts those as not
    /// running, so they do not block install or uninstall.
    /// </summary>
    private static bool Running() { return Process.GetProcessesByName("Zenmenex").Any(p => { try { return !p.HasExited; } catch { return false; } }); }

    /// <summary>
    /// Writes the payload to a GUID-named sibling file first, then swaps it into place. The target
    /// is only touched once the full copy has succeeded.
    /// </summary>
    private static void InstallBinary(string target) {
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        string staged = target + ".pending-" + Guid.NewGuid().ToString("N");
        try {
            using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZenmenexPayload")) {
                if (payload == null) throw new InvalidDataException("Файл приложения не найден в установщике.");
                // CreateNew makes the staged write fail instead of overwriting if a file with that
                // name somehow already exists.
                using (FileStream output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None)) payload.CopyTo(output);
            }
            // File.Replace with a null backup consumes the staged file. The finally block only
            // deletes the staged file when an earlier step failed and left it behind.
            if (File.Exists(target)) File.Replace(staged, target, null); else File.Move(staged, target);
        }
        finally { if (File.Exists(staged)) File.Delete(staged); }
    }

    /// <summary>
    /// Same staged write-and-swap as InstallBinary, but for the resource that becomes
    /// "&lt;executable&gt;.config" next to the program.
    /// </summary>
    private static void InstallConfig(string executable) {
        string target = executable + ".config";
        string staged = target + ".pending-" + Guid.NewGuid().ToString("N");
        try {
            using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZenmenexConfig")) {
                if (payload == null) throw new InvalidDataException("Конфигурация приложения не найдена в установщике.");
                using (FileStream output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None)) payload.CopyTo(output);
            }
            if (File.Exists(target)) File.Replace(staged, target, null); else File.Move(staged, target);
        }
        finally { if (File.Exists(staged)) File.Delete(staged); }
    }

    /// <summary>
    /// Builds the .lnk through late-bound WScript.Shell calls rather than a COM interop reference.
    /// The shortcut points at InstalledExe, uses its folder as the working directory, and takes its
    /// icon at index 0.
    /// </summary>
    private static void CreateShortcut() {
        Directory.CreateDirectory(Path.GetDirectoryName(Shortcut));
        object shell = null, link = null;
        try {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) throw new InvalidOperationException("Не удалось создать ярлык Windows.");
            shell = Activator.CreateInstance(t);
            link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { Shortcut });
            Type link_type = link.GetType();
            link_type.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { InstalledExe });
            link_type.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { InstallDir });
            link_type.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { InstalledExe + ",0" });
            link_type.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, new object[0]);
        }
        finally {
            // Releases the link before the shell that created it. Both are released even when a
            // property set or Save throws.
            if (link != null && Marshal.IsComObject(link)) Marshal.FinalReleaseComObject(link);
            if (shell != null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>
    /// Writes the per-user Add/Remove Programs entry. NoModify and NoRepair leave only removal
    /// available, and that removal goes through Uninstaller with the --uninstall flag handled in
    /// Main.
    /// </summary>
    private static void RegisterUninstall() {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
            key.SetValue("DisplayName", "Zenmenex");
            key.SetValue("DisplayVersion", Version);
            key.SetValue("Publisher", "Zenmenex");
            key.SetValue("InstallLocation", InstallDir);
            key.SetValue("DisplayIcon", InstalledExe);
            key.SetValue("UninstallString", "\"" + Uninstaller + "\" --uninstall");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
    }

    /// <summary>
    /// Drives the initial state of the autostart checkbox. It is true when any "Zenmenex" value
    /// exists under Run, whatever path that value holds.
    /// </summary>
    private static bool AutoStartEnabled() {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey)) return key != null && key.GetValue("Zenmenex") != null;
    }

    public static void Install(bool autoStart, bool launch) {
        // Waits at most 30 × 500 ms = 15 s for a running instance to exit. This runs on the UI
        // thread, so the dialog stays unresponsive during the wait.
        for (int i = 0; i < 30 && Running(); i++) System.Threading.Thread.Sleep(500);
        if (Running()) throw new IOException("Zenmenex всё ещё работает. Завершите приложение через значок в трее и повторите установку.");
        // The steps run in order with no rollback. If a later step throws, the files already
        // copied stay in place and the error reaches OnAction.
        InstallBinary(InstalledExe);
        InstallConfig(InstalledExe);
        File.Copy(Assembly.GetExecutingAssembly().Location, Uninstaller, true);
        CreateShortcut();
        RegisterUninstall();
        using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey)) {
            // The autostart command adds --background. Unchecking the option removes the value,
            // and a missing value is ignored.
            if (autoStart) run.SetValue("Zenmenex", "\"" + InstalledExe + "\" --background");
            else run.DeleteValue("Zenmenex", false);
        }
        if (launch) Process.Start(new ProcessStartInfo(InstalledExe) { UseShellExecute = true });
    }

    /// <summary>
    /// Checks for a running instance before anything is deleted, so a refusal leaves the install
    /// untouched.
    /// </summary>
    public static void Uninstall(bool deleteHistory) {
        if (Running()) throw new IOException("Завершите Zenmenex через значок в трее и повторите удаление.");
        using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey, true)) {
            // Removes the Run value only when it mentions InstalledExe, compared
            // case-insensitively. An entry that points at another copy of the app is kept.
            if (run != null && Convert.ToString(run.GetValue("Zenmenex") ?? "").IndexOf(InstalledExe, StringComparison.OrdinalIgnoreCase) >= 0)
                run.DeleteValue("Zenmenex", false);
        }
        if (File.Exists(Shortcut)) File.Delete(Shortcut);
        Registry.CurrentUser.DeleteSubKey(UninstallKey, false);
        if (Directory.Exists(InstallDir)) Directory.Delete(InstallDir, true);
        if (deleteHistory) {
            // Activity history lives in LocalApplicationData\Zenmenex, outside InstallDir under
            // Programs. It survives uninstall unless the user ticks the history box.
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenmenex");
            if (Directory.Exists(data)) Directory.Delete(data, true);
        }
    }

    /// <summary>
    /// One dialog serves both modes. The uninstall flag, fixed in the constructor, picks the texts,
    /// the visible checkboxes and whether OnAction installs or uninstalls.
    /// </summary>
    private sealed class SetupWindow : Form {
        private readonly bool uninstall;
        private readonly Button action;
        private readonly CheckBox start, launch, history;

        public SetupWindow(bool remove) {
            uninstall = remove;
            Text = remove ? "Удаление Zenmenex" : "Установка Zenmenex";
            Width = 560; Height = 445;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(12, 13, 16); ForeColor = Color.FromArgb(242, 242, 246);
            Font = new Font("Segoe UI", 10F);
            Panel mark = new Panel { Left = 32, Top = 31, Width = 29, Height = 29, BackColor = BackColor };
            // Draws the logo mark with rounded pen strokes (a polyline, a Bezier curve and a line)
            // in the 29×29 panel's own coordinates.
            mark.Paint += delegate(object s, PaintEventArgs e) { e.Graphics.SmoothingMode = SmoothingMode.AntiAlias; using (Pen pen = new Pen(Color.FromArgb(242,242,246), 2.4F)) { pen.StartCap=LineCap.Round; pen.EndCap=LineCap.Round; e.Graphics.DrawLines(pen,new PointF[]{new PointF(5,23),new PointF(5,6),new PointF(10,6),new PointF(10,12)}); e.Graphics.DrawBezier(pen,new PointF(10,12),new PointF(15,3),new PointF(23,5),new PointF(24,15)); e.Graphics.DrawLine(pen,24,15,24,23);} };
            Controls.Add(mark);
            Label brand = new Label { Text = "zenmenex", Left = 68, Top = 27, Width = 420, Height = 35, Font = new Font("Segoe UI Semibold", 18F), ForeColor = Color.FromArgb(242,242,246) };
            Controls.Add(brand);
            Label title = new Label { Text = remove ? "До встречи." : "Время — в фокусе.", Left = 32, Top = 95, Width = 490, Height = 48, Font = new Font("Segoe UI Semibold", 25F), ForeColor = Color.White };
            Controls.Add(title);
            Label text = new Label { Text = remove ? "Удалить Zenmenex с этого компьютера?" : "Zenmenex будет установлен в ваш профиль Windows. Права администратора не нужны.", Left = 34, Top = 156, Width = 480, Height = 62, Font = new Font("Segoe UI", 11F), ForeColor = Color.FromArgb(165,169,180) };
            Controls.Add(text);
            // All three checkboxes are always created, so OnAction can read them in either mode.
            // The start and history boxes share the same top position because only one of them is
            // ever added to the form.
            start = Option("Запускать вместе с Windows", 226, AutoStartEnabled());
            launch = Option("Открыть Zenmenex после установки", 264, true);
            history = Option("Удалить также историю активности", 226, false);
            if (remove) Controls.Add(history); else { Controls.Add(start); Controls.Add(launch); }
            Panel separator = new Panel { Left = 32, Top = 321, Width = 490, Height = 1, BackColor = Color.FromArgb(55,58,68) };
            Controls.Add(separator);
            action = new Button { Text = remove ? "Удалить Zenmenex" : "Установить Zenmenex", Left = 334, Top = 340, Width = 188, Height = 43, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(242,242,246), ForeColor = Color.FromArgb(15,16,18), Font = new Font("Segoe UI Semibold", 10F), Cursor = Cursors.Hand };
            action.FlatAppearance.BorderSize = 0;
            action.Click += OnAction;
            Controls.Add(action);
            Button cancel = new Button { Text = "Отмена", Left = 32, Top = 340, Width = 110, Height = 43, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(36,38,44), ForeColor = Color.White, Cursor = Cursors.Hand };
            cancel.FlatAppearance.BorderSize = 0;
            cancel.Click += delegate { Close(); };
            Controls.Add(cancel);
        }

        private CheckBox Option(string text, int top, bool value) {
            return new CheckBox { Text = text, Left = 34, Top = top, Width = 470, Height = 29, Checked = value, ForeColor = Color.FromArgb(211,212,218), BackColor = BackColor };
        }

        /// <summary>
        /// Disables the button while the work runs so a second click cannot start a parallel
        /// install or uninstall. On success it reports and closes the dialog.
        /// </summary>
        private void OnAction(object sender, EventArgs e) {
            action.Enabled = false;
            action.Text = uninstall ? "Удаляем…" : "Устанавливаем…";
            try {
                if (uninstall) Uninstall(history.Checked); else Install(start.Checked, launch.Checked);
                MessageBox.Show(uninstall ? "Zenmenex удалён." : "Zenmenex установлен. Найти его можно в меню «Пуск».", "Zenmenex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
            catch (Exception ex) {
                MessageBox.Show(ex.Message, "Zenmenex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                action.Enabled = true;
                action.Text = uninstall ? "Удалить Zenmenex" : "Установить Zenmenex";
            }
        }
    }
}
