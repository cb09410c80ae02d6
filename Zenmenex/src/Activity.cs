/*
 * The tracking rules: which spans count and how they split into days and hours, the pause, lock
 * and idle gate, the names and categories of well-known apps, their icon files, and the link
 * checks behind the "Проверка ссылки" page. The user32 calls give the idle time and the process
 * of the foreground window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

public static class Activity {
    public static readonly string[] Categories = { "Работа", "Общение", "Браузеры", "Развлечения", "Другое" };
    /// <summary>
    /// Process name, display name and category of the apps the overview names without asking.
    /// </summary>
    static readonly string[][] Known = {
        new[] { "code", "Visual Studio Code", "Работа" }, new[] { "devenv", "Visual Studio", "Работа" }, new[] { "winword", "Word", "Работа" }, new[] { "excel", "Excel", "Работа" },
        new[] { "telegram", "Telegram", "Общение" }, new[] { "ayugram", "AyuGram", "Общение" }, new[] { "discord", "Discord", "Общение" }, new[] { "ms-teams", "Microsoft Teams", "Общение" }, new[] { "outlook", "Outlook", "Общение" },
        new[] { "firefox", "Firefox", "Браузеры" }, new[] { "chrome", "Google Chrome", "Браузеры" }, new[] { "msedge", "Microsoft Edge", "Браузеры" },
        new[] { "steam", "Steam", "Развлечения" }, new[] { "spotify", "Spotify", "Развлечения" } };
    public static string DayKey(DateTime day) { return day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
    public static void Add(ZenmenexData data, string process, DateTime start, DateTime end) {
        if (!HistoryStore.SafeProcessName(process)) return;
        process = process.Trim().ToLowerInvariant();
        // The tracker samples every second, so a span longer than a minute is a sleep gap.
        if (process == "zenmenex" || data.Preferences.Any(x => x.Excluded && string.Equals(x.Process, process, StringComparison.OrdinalIgnoreCase)) || end <= start || end - start > TimeSpan.FromMinutes(1)) return;
        // Each piece ends at the next full hour, so a span crossing midnight lands on both days.
        for (var from = start; from < end; ) {
            var to = new DateTime(from.Year, from.Month, from.Day, from.Hour, 0, 0).AddHours(1); if (to > end) to = end;
            var day = DayKey(from); var entry = data.Entries.FirstOrDefault(x => x.Day == day && x.Process == process);
            if (entry == null) data.Entries.Add(entry = new UsageEntry { Day = day, Process = process, Hours = new double[24] });
            entry.Seconds += (to - from).TotalSeconds; entry.Hours[from.Hour] += (to - from).TotalSeconds; from = to;
        }
    }
    public static bool CanTrack(bool paused, bool locked, double idleSeconds) { return !paused && !locked && idleSeconds >= 0 && idleSeconds < 60; }
    [StructLayout(LayoutKind.Sequential)] struct LastInputInfo { public uint Size, Time; }
    [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LastInputInfo info);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
    /// <summary>
    /// Seconds since the last keyboard or mouse input, or -1 when Windows cannot tell, which
    /// CanTrack refuses.
    /// </summary>
    public static double IdleSeconds() { var info = new LastInputInfo { Size = 8 }; return GetLastInputInfo(ref info) ? unchecked((uint)Environment.TickCount - info.Time) / 1000.0 : -1; }
    public static string ForegroundProcess() {
        GetWindowThreadProcessId(GetForegroundWindow(), out var id); if (id == 0) return null;
        try { using (var process = Process.GetProcessById((int)id)) return process.ProcessName; } catch (Exception) { return null; }
    }
    /// <summary>
    /// Saves the icon of the process's executable at IconPath once; a process whose file is
    /// hidden from this user keeps no icon.
    /// </summary>
    public static void SaveIcon(string process) {
        var path = IconPath(process); if (path == null || File.Exists(path)) return;
        try { using (var running = Process.GetProcessesByName(process).First()) using (var icon = System.Drawing.Icon.ExtractAssociatedIcon(running.MainModule.FileName)) using (var bitmap = icon.ToBitmap()) {
            Directory.CreateDirectory(Path.GetDirectoryName(path)); bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png); } } catch (Exception) { }
    }
    public static bool TryWebAddress(string text, out Uri uri) {
        uri = null;
        if (string.IsNullOrEmpty(text) || text.Length > 4096 || text.Any(c => c == '\\' || char.IsControl(c) || char.GetUnicodeCategory(c) == UnicodeCategory.Format)) return false;
        return Uri.TryCreate(text, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }
    public static List<string> Inspect(string text) {
        var notes = new List<string>();
        if (!TryWebAddress(text, out var uri)) { notes.Add("Это не правильный веб-адрес: ссылка должна начинаться с http:// или https://."); return notes; }
        if (uri.Scheme == Uri.UriSchemeHttp) notes.Add("Соединение без шифрования (http): то, что вы вводите, могут подсмотреть.");
        if (uri.UserInfo.Length > 0) notes.Add("Текст до @ только для вида: на самом деле откроется сайт " + uri.Host + ".");
        if (uri.HostNameType == UriHostNameType.IPv4 || uri.HostNameType == UriHostNameType.IPv6) notes.Add("Вместо имени сайта указан IP-адрес.");
        if (uri.IdnHost.Split('.').Any(x => x.StartsWith("xn--", StringComparison.OrdinalIgnoreCase))) notes.Add("Международный адрес (xn--): похожие буквы могут подделывать знакомое имя.");
        if (!uri.IsDefaultPort) notes.Add("Указан необычный порт " + uri.Port + ".");
        return notes;
    }
    static string[] Find(string process) { return HistoryStore.SafeProcessName(process) ? Known.FirstOrDefault(x => x[0] == process.Trim().ToLowerInvariant()) : null; }
    public static string Name(string process) { return HistoryStore.SafeProcessName(process) ? Find(process)?[1] ?? process.Trim() : "Неизвестно"; }
    public static string Category(string process) { return Find(process)?[2] ?? "Другое"; }
    public static string IconPath(string process) { return HistoryStore.SafeProcessName(process) ? Path.Combine(Program.DataFolder, "icons", process.Trim().ToLowerInvariant() + ".png") : null; }
    public static void PruneIconFiles(string folder, IEnumerable<string> keep) {
        if (!Directory.Exists(folder)) return;
        var names = new HashSet<string>(keep, StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.GetFiles(folder, "*.png")) if (!names.Contains(Path.GetFileNameWithoutExtension(file))) File.Delete(file);
    }
}
