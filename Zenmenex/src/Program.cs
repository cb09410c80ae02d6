/*
 * Main picks a mode from the command-line flags: a self-test that exercises the history, naming,
 * icon, CSV, idle and security helpers and then exits; a screenshot render; or the tray
 * application, guarded by a per-mode named mutex. HistoryStore reads history XML with size and DTD
 * limits and normalizes it to a 90-day window with per-day and per-hour caps. It writes history
 * through a unique temporary file that replaces the old one. ZenmenexUpdate fetches a two-line
 * manifest, parses it strictly, then downloads the installer with a size cap and saves it only if
 * its SHA-256 matches the manifest.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Threading;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;

public static class Program {
    /// <summary>
    /// Set only by Main from the arguments, before any window is created.
    /// </summary>
    public static bool QaMode, PreviewLight, InteractivePreview;
    /// <summary>
    /// Defaults to a folder under LocalApplicationData; the --qa-background flag reassigns it
    /// before anything else runs.
    /// </summary>
    public static string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenmenex");
    /// <summary>
    /// Receives the mutex constructor's out value: true when this process created the named mutex,
    /// so no other instance of the same mode is running.
    /// </summary>
    static bool fresh;
    [STAThread]
    public static int Main(string[] args) {
        PreviewLight = args.Contains("--light");
        InteractivePreview = args.Contains("--preview");
        // QA runs keep their data beside the executable, so they never read or overwrite the
        // user's real history.
        if (args.Contains("--qa-background")) { QaMode = true; DataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".build-temp", "qa-background"); }
        // Each check throws on its first failure, so the PASS report is written only when every
        // check succeeds, and the process exits without starting WPF.
        if (args.Contains("--self-test")) {
            var data = new ZenmenexData();
            // A two-second span crossing midnight must become two entries of one second each, one
            // for each day.
            Activity.Add(data, "code", new DateTime(2026, 9, 22, 23, 59, 59), new DateTime(2026, 9, 23, 0, 0, 1));
            if (data.Entries.Count != 2 || data.Entries.Any(x => x.Seconds != 1)) throw new Exception("Midnight split failed");
            // Adding a thirty-minute span must leave the total at the two seconds already
            // recorded.
            Activity.Add(data, "code", DateTime.Today, DateTime.Today.AddMinutes(30));
            if (data.Entries.Sum(x => x.Seconds) != 2) throw new Exception("Sleep gap counted");
            // Activity under the name zenmenex must not add a third entry.
            Activity.Add(data, "zenmenex", DateTime.Today, DateTime.Today.AddSeconds(2));
            if (data.Entries.Count != 2) throw new Exception("Self activity counted");
            if (Activity.Inspect("javascript:alert(1)").Count != 1 || Activity.Inspect("https://example.com").Count != 0 || Activity.Inspect("http://trusted.example@192.0.2.1").Count != 3) throw new Exception("URL checks failed");
            if (Activity.Name("") != "Неизвестно" || Activity.Category(null) != "Другое") throw new Exception("Malformed process name failed");
            if (Activity.IconPath("../invalid") != null || Activity.IconPath("firefox") == null || Activity.Category("ayugram") != "Общение") throw new Exception("Application icon and category checks failed");
            var icons = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".build-temp", "icon-check-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(icons);
            File.WriteAllText(Path.Combine(icons, "expired.png"), "sample"); File.WriteAllText(Path.Combine(icons, "current.png"), "sample");
            // With only current on the keep list, expired.png must be removed and current.png must
            // survive.
            Activity.PruneIconFiles(icons, new[] { "current" });
            if (File.Exists(Path.Combine(icons, "expired.png")) || !File.Exists(Path.Combine(icons, "current.png"))) throw new Exception("Icon retention failed");
            File.Delete(Path.Combine(icons, "current.png")); Directory.Delete(icons);
            // The cell for =2+2 must start with a double quote followed by an apostrophe.
            if (!ZenmenexWindow.CsvCell("=2+2").StartsWith("\"'=2+2")) throw new Exception("CSV formula protection failed");
            if (Activity.IdleSeconds() < 0) throw new Exception("Native idle query failed");
            SecurityChecks.Run();
            using (var ms = new MemoryStream()) {
                new XmlSerializer(typeof(ZenmenexData)).Serialize(ms, data);
                // A serialize and deserialize round trip must keep both entries.
                ms.Position = 0; var copy = (ZenmenexData)new XmlSerializer(typeof(ZenmenexData)).Deserialize(ms);
                if (copy.Entries.Count != 2) throw new Exception("Persistence failed");
            }
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "self-test.txt"), "PASS: midnight split; sleep gap; self exclusion; URL checks; malformed names; icon retention; CSV protection; native idle query; persistence round trip; XML and resource limits; history preservation; pause gate; security regressions.");
        return 0; }
        // Render modes need at least a mode flag and an output path.
        bool render = args.Length >= 2 && (args[0] == "--render" || args[0] == "--render-relief");
        // Each mode uses its own mutex name, so a preview, QA or render run never blocks the
        // normal desktop instance or is blocked by it.
        using (var mutex = new Mutex(true, render ? "ZenmenexPreview" : (InteractivePreview ? "ZenmenexInteractivePreview" : (args.Contains("--qa-background") ? "ZenmenexQaBackground" : "ZenmenexDesktop")), out fresh)) {
            // A render proceeds even when another render holds the mutex; other modes show a
            // message and exit.
            if (!fresh && !render) { MessageBox.Show("Zenmenex уже работает. Откройте его через значок в трее.", "Zenmenex"); return 0; }
            { var app = new Application(); app.ShutdownMode = ShutdownMode.OnMainWindowClose; var window = new ZenmenexWindow(render || InteractivePreview); app.MainWindow = window;
                // Renders return before app.Run, so no message loop starts; the size defaults to
                // 1220 by 830; an integer in either of two arguments after the page name replaces it.
                if (render) { if (args[0] == "--render-relief") { window.ExportReliefPreview(args[1]); return 0; } int w=1220,h=830; if(args.Length>4){if(int.TryParse(args[3],out var pw)) w=pw; if(int.TryParse(args[4],out var ph)) h=ph;} window.Capture(args[1],args.Length>2?args[2]:"Обзор дня",w,h); return 0; }
                // The timer is stopped inside its own handler, so the QA exit runs once after ten
                // minutes.
                if (args.Contains("--qa-background")) { var timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(10) }; timer.Tick += (s,e)=>{ timer.Stop(); window.QaExit(); }; timer.Start(); }
                // With --background or --qa-background the window stays hidden and the app starts
                // in the tray.
                if (!args.Contains("--background") && !args.Contains("--qa-background")) window.Show();
                app.Run(); return 0; } }
    }
}

public static class HistoryStore {
    /// <summary>
    /// 16 MiB, which is 16,777,216 bytes, caps both the read and the write path.
    /// </summary>
    public const long MaxBytes = 16L * 1024L * 1024L;
    public static ZenmenexData Read(Stream stream) {
        // Length is checked only on seekable streams; MaxCharactersInDocument bounds the others.
        if (stream.CanSeek && stream.Length > MaxBytes) throw new InvalidDataException("History is too large.");
        // Prohibiting DTDs and clearing the resolver stops entity expansion and external fetches;
        // CloseInput false leaves the caller's stream open.
        var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxBytes, CloseInput = false };
        ZenmenexData data; using (var reader = System.Xml.XmlReader.Create(stream, settings)) data = (ZenmenexData)new XmlSerializer(typeof(ZenmenexData)).Deserialize(reader);
        return Normalize(data, DateTime.Today);
    }
    public static ZenmenexData Normalize(ZenmenexData data, DateTime today) {
        if (data == null) data = new ZenmenexData();
        if (data.Entries == null) data.Entries = new System.Collections.Generic.List<UsageEntry>();
        if (data.Preferences == null) data.Preferences = new System.Collections.Generic.List<AppPreference>();
        if (data.Preferences.Count > 1000) throw new InvalidDataException("Too many app preferences.");
        // Drops null or unsafe names, lowercases the rest, nulls unknown categories, removes rows
        // with neither a category nor an exclusion, and keeps the last row per process, so Code
        // with a category followed by code excluded keeps only the exclusion.
        data.Preferences = data.Preferences.Where(x => x != null && SafeProcessName(x.Process)).Select(x => new AppPreference { Process = x.Process.Trim().ToLowerInvariant(), Category = Activity.Categories.Contains(x.Category) ? x.Category : null, Excluded = x.Excluded }).Where(x => x.Category != null || x.Excluded).GroupBy(x => x.Process, StringComparer.OrdinalIgnoreCase).Select(x => x.Last()).ToList();
        // Goal and category are cleared together unless the category is known and the minutes fall
        // in 15 to 720.
        if (!Activity.Categories.Contains(data.GoalCategory) || data.GoalMinutes < 15 || data.GoalMinutes > 720) { data.GoalCategory = null; data.GoalMinutes = 0; }
        // Only 60, 90 or 120 minutes are accepted; anything else resets to 90.
        if (data.BreakMinutes != 60 && data.BreakMinutes != 90 && data.BreakMinutes != 120) data.BreakMinutes = 90;
        if (data.Entries.Count > 50000) throw new InvalidDataException("Too many history entries.");
        var entries = new System.Collections.Generic.Dictionary<string, UsageEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in data.Entries) {
            // Keeps days from today minus 89 through today, which is 90 days inclusive, and skips
            // rows with bad dates or seconds outside (0, 86400].
            if (entry == null || !SafeProcessName(entry.Process) || !DateTime.TryParseExact(entry.Day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) || day < today.AddDays(-89) || day > today || !Finite(entry.Seconds) || entry.Seconds <= 0 || entry.Seconds > 86400) continue;
            entry.Process = entry.Process.Trim().ToLowerInvariant();
            // Copies into a fresh 24-slot array, ignoring extra slots, non-finite values and
            // non-positive values, and capping each hour at 3600.
            var hours = new double[24]; if (entry.Hours != null) for (int h = 0; h < Math.Min(24, entry.Hours.Length); h++) if (Finite(entry.Hours[h]) && entry.Hours[h] > 0) hours[h] = Math.Min(3600, entry.Hours[h]); entry.Hours = hours;
            var key = entry.Day + "/" + entry.Process;
            // Rows for the same day and process are summed under the same caps, so 50000 plus
            // 50000 seconds becomes 86400.
            if (entries.TryGetValue(key, out var current)) { current.Seconds = Math.Min(86400, current.Seconds + entry.Seconds); for (int h = 0; h < 24; h++) current.Hours[h] = Math.Min(3600, current.Hours[h] + hours[h]); }
            else entries.Add(key, entry);
        }
        var excluded = new System.Collections.Generic.HashSet<string>(data.Preferences.Where(x => x.Excluded).Select(x => x.Process), StringComparer.OrdinalIgnoreCase);
        // Exclusions are applied after merging, so every case variant of an excluded process is
        // removed.
        data.Entries = entries.Values.Where(x => !excluded.Contains(x.Process)).ToList();
        foreach (var row in data.Entries) {
            var sum = row.Hours.Sum();
            // Hourly values are scaled down so they never exceed the daily total: 1800 seconds
            // with two 1200-second hours gives a factor of 0.75, leaving 900 in each hour.
            if (sum > row.Seconds) for (int h = 0; h < 24; h++) row.Hours[h] *= row.Seconds / sum;
        }
        return data;
    }
    static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    /// <summary>
    /// Rejects blank names, names longer than 260 characters, control and format characters, and
    /// the characters Windows forbids in file names.
    /// </summary>
    public static bool SafeProcessName(string name) { return !string.IsNullOrWhiteSpace(name) && name.Length <= 260 && !name.Any(c => char.IsControl(c) || char.GetUnicodeCategory(c) == UnicodeCategory.Format || "\\/:*?\"<>|".IndexOf(c) >= 0); }
    public static void Write(string path, ZenmenexData data, bool blocked) {
        if (blocked) throw new InvalidOperationException("The original unreadable history must be preserved.");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The GUID makes each temporary name unique, and CreateNew fails rather than reusing an
        // existing file.
        var temporary = path + ".write-" + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                new XmlSerializer(typeof(ZenmenexData)).Serialize(stream, data);
                // The size is checked after serializing and before the swap, so an oversized write
                // throws and leaves the existing history untouched.
                if (stream.Length > MaxBytes) throw new InvalidDataException("History is too large.");
                // Flushing to disk before the replace ensures the new file's contents are stored
                // before it takes the old one's place.
                stream.Flush(true);
            }
            // File.Replace swaps in the new file without keeping a backup; Move covers the first
            // save.
            if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
        } finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch { } }
    }
    /// <summary>
    /// Removes unreadable copies, leftover write temporaries and path.tmp, and returns the number
    /// of deletions that failed instead of throwing.
    /// </summary>
    public static int DeleteRecoveryFiles(string path) {
        int failed = 0;
        var directory = Path.GetDirectoryName(path);
        var name = Path.GetFileName(path);
        // A failure to list the directory counts as one failure.
        try {
            var candidates = Directory.GetFiles(directory, name + ".unreadable-*")
                .Concat(Directory.GetFiles(directory, name + ".write-*.tmp")).Concat(new[] { path + ".tmp" });
            foreach (var candidate in candidates) {
                try { if (File.Exists(candidate)) File.Delete(candidate); }
                catch { failed++; }
            }
        } catch { failed++; }
        return failed;
    }
}

public static class ZenmenexUpdate {
    /// <summary>
    /// Both the manifest and the installer URLs are built from this origin.
    /// </summary>
    const string Origin = "https://zenmenex-updates.example";
    const int MaxManifestBytes = 4096;
    const int MaxInstallerBytes = 20 * 1024 * 1024;
    static byte[] Fetch(string url, int limit) {
        // TLS 1.2 is OR-ed into the allowed protocols, so the other enabled protocols stay on.
        System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
        var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
        // With redirects disabled, any redirect arrives as a non-200 status and is rejected.
        request.AllowAutoRedirect = false; request.Timeout = 15000; request.ReadWriteTimeout = 15000; request.UserAgent = "Zenmenex update check";
        using (var response = (System.Net.HttpWebResponse)request.GetResponse()) {
            // A declared length over the limit is refused at once; an unknown length reports -1
            // and passes on to the counted loop.
            if (response.StatusCode != System.Net.HttpStatusCode.OK || response.ContentLength > limit) throw new InvalidDataException("Сервер обновлений вернул неожиданный ответ.");
            using (var source = response.GetResponseStream()) using (var memory = new MemoryStream()) {
                var chunk = new byte[8192]; int read;
                while ((read = source.Read(chunk, 0, chunk.Length)) > 0) {
                    // The limit is checked before each write, so the buffer never grows past it.
                    if (memory.Length + read > limit) throw new InvalidDataException("Файл обновления слишком большой.");
                    memory.Write(chunk, 0, read);
                }
                return memory.ToArray();
            }
        }
    }
    public sealed class Release { public Version Version; public string Hash, Url; }
    public static Release Check() {
        // The UTF-8 decoder throws on invalid bytes instead of substituting characters.
        var body = new UTF8Encoding(false, true).GetString(Fetch(Origin + "/downloads/release.txt", MaxManifestBytes));
        return Parse(body);
    }
    public static Release Parse(string body) {
        if (body == null || body.Length > MaxManifestBytes) throw new InvalidDataException("Описание обновления повреждено.");
        // Carriage returns and empty lines are dropped, so the body must hold exactly two
        // non-empty lines.
        var lines = body.Replace("\r", "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length != 2 || !lines[0].StartsWith("version=", StringComparison.Ordinal) || !lines[1].StartsWith("sha256=", StringComparison.Ordinal)) throw new InvalidDataException("Описание обновления повреждено.");
        var text = lines[0].Substring(8); var hash = lines[1].Substring(7);
        if (!System.Text.RegularExpressions.Regex.IsMatch(text, @"^\d{1,3}\.\d{1,3}\.\d{1,3}$") || !System.Text.RegularExpressions.Regex.IsMatch(hash, @"^[0-9a-fA-F]{64}$")) throw new InvalidDataException("Описание обновления повреждено.");
        var version = Version.Parse(text);
        // The URL is built from the validated version, not read from the manifest, so
        // version=1.2.3 gives Zenmenex-Setup-1.2.3.exe under the downloads path; the hash is
        // lowercased to match Download's comparison.
        return new Release { Version = version, Hash = hash.ToLowerInvariant(), Url = Origin + "/downloads/Zenmenex-Setup-" + text + ".exe" };
    }
    public static string Download(Release release) {
        // Only installer URLs under the fixed origin's download path are accepted.
        if (release == null || release.Url == null || !release.Url.StartsWith(Origin + "/downloads/Zenmenex-Setup-", StringComparison.Ordinal)) throw new InvalidDataException("Недопустимый адрес обновления.");
        var bytes = Fetch(release.Url, MaxInstallerBytes); string hash;
        // Turns the digest into 64 lowercase hex characters with no dashes, the same form Parse
        // stores.
        using (var sha = System.Security.Cryptography.SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        if (!string.Equals(hash, release.Hash, StringComparison.Ordinal)) throw new InvalidDataException("Контрольная сумма обновления не совпала. Установка отменена.");
        string folder = Path.Combine(Path.GetTempPath(), "ZenmenexUpdates"); Directory.CreateDirectory(folder);
        // A GUID suffix keeps repeated downloads of the same version from overwriting one another.
        string file = Path.Combine(folder, "Zenmenex-Setup-" + release.Version + "-" + Guid.NewGuid().ToString("N") + ".exe");
        // Bytes reach disk only after the hash matched; the caller receives the saved path.
        File.WriteAllBytes(file, bytes);
    return file;
    }
}
