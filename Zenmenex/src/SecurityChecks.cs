/*
 * Runs one fixed sequence of regression checks against the update parser, URL inspection, tracking
 * gates, history normalization, XML loading, CSV escaping and file saving. Each check goes through
 * Check, so the first failed expectation throws and stops the rest of Run. The checks share no
 * state except the normalized history built near the end, which is reused for the save and reload
 * checks. File checks run in a fresh directory under the application base directory, which is
 * always emptied and removed afterwards.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

public static class SecurityChecks
{
    /// <summary>
    /// Throws a plain Exception whose message names the failed expectation, so a caller sees
    /// exactly which check broke.
    /// </summary>
    static void Check(bool ok, string name)
    {
        if (!ok) throw new Exception("Security regression: " + name);
    }
    /// <summary>
    /// Counts any exception from HistoryStore.Read as a rejection, whether it comes from a
    /// prohibited DTD or from malformed XML, so the entity and truncation checks do not depend on
    /// the exception type.
    /// </summary>
    static bool Rejects(string xml)
    {
        try
        {
            using (var s = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml)))
                HistoryStore.Read(s);
            return false;
        }
        catch
        {
            return true;
        }
    }
    public static void Run()
    {
        string hash = new string('a', 64);
        // The manifest holds only a version and a 64-character hash; the check expects the
        // download URL to be built from the version rather than read from the manifest.
        var release = ZenmenexUpdate.Parse("version=0.10.0\nsha256=" + hash + "\n");
        Check(release.Version == new Version(0, 10, 0) && release.Url == "https://zenmenex-updates.example/downloads/Zenmenex-Setup-0.10.0.exe", "pinned update URL");
        // Each bad manifest must raise InvalidDataException: a hash that is too short, a version
        // carrying extra path characters, and an added url key.
        foreach (var bad in new[] { "version=0.10.0\nsha256=bad", "version=0.10.0/evil\nsha256=" + hash, "version=0.10.0\nsha256=" + hash + "\nurl=https://evil.test/file.exe" })
        {
            var threw = false;
            try { ZenmenexUpdate.Parse(bad); }
            catch (InvalidDataException) { threw = true; }
            Check(threw, "reject malformed update manifest");
        }

        // Covers null, empty, non-web schemes, an embedded CR LF, the U+202E direction override, a
        // backslash before @, a path of more than 4096 characters and an unclosed IPv6 bracket.
        foreach (var bad in new[] { null, "", "file:///C:/Windows/win.ini", "javascript:alert(1)", "https://example.com\r\n/hidden", "https://ex\u202Eample.com", "https://example.com\\@other.test", "https://example.com/" + new string('x', 4096), "https://[broken" })
        {
            Uri ignored;
            Check(!Activity.TryWebAddress(bad, out ignored), "reject malformed URL");
            // A rejected address must also produce at least one explanation, so the UI always has
            // something to show.
            Check(Activity.Inspect(bad).Count > 0, "malformed URL has explanation");
        }
        Check(Activity.Inspect("https://example.com/path?q=one#part").Count == 0, "normal URL");
        // Warnings are matched by a fragment of the localized message text, so rewording those
        // messages breaks these checks.
        Check(Activity.Inspect("https://xn--e1afmkfd.xn--p1ai").Any(x => x.Contains("Международный")), "IDN warning");
        Check(Activity.Inspect("https://[::1]").Any(x => x.Contains("IP-адрес")), "IPv6 warning");
        Check(Activity.Inspect("https://example.com:8443").Any(x => x.Contains("порт")), "port warning");

        // An idle value of 60 or NaN must block tracking, as must either flag being true; only
        // false, false and 0 may track.
        Check(!Activity.CanTrack(true, false, 0) && !Activity.CanTrack(false, true, 0)
            && !Activity.CanTrack(false, false, 60) && !Activity.CanTrack(false, false, double.NaN)
            && Activity.CanTrack(false, false, 0), "pause, lock and idle gate");

        var excluded = new ZenmenexData();
        excluded.Preferences.Add(new AppPreference { Process = "browser", Category = "Работа", Excluded = true });
        // The process is marked Excluded, so adding a two-second span must leave Entries empty.
        Activity.Add(excluded, "browser", DateTime.Now.AddSeconds(-2), DateTime.Now);
        Check(excluded.Entries.Count == 0, "excluded apps never enter history");
        // Added directly, so it bypasses Add; Normalize must remove it while keeping the
        // preference and its category.
        excluded.Entries.Add(new UsageEntry { Day = Activity.DayKey(DateTime.Today), Process = "browser", Seconds = 10, Hours = new[] { 10.0 } });
        excluded = HistoryStore.Normalize(excluded, DateTime.Today);
        Check(excluded.Entries.Count == 0 && excluded.Preferences.Count == 1 && excluded.Preferences[0].Category == "Работа",
            "excluded history removed and category preserved");

        var normalized = HistoryStore.Normalize(new ZenmenexData { Preferences = null, GoalCategory = "invalid", GoalMinutes = 60, BreakReminder = true, BreakMinutes = 900 }, DateTime.Today);
        // The goal category is not valid, so the 60-minute goal is reset to 0, and 900 break
        // minutes are capped at 90.
        Check(normalized.Preferences != null && normalized.GoalCategory == null && normalized.GoalMinutes == 0 && normalized.BreakMinutes == 90, "old history and malformed goal normalized");

        var unsafeData = new ZenmenexData();
        Activity.Add(unsafeData, "hidden\u202Eapp", DateTime.Today, DateTime.Today.AddSeconds(2));
        // An upper-case spelling of the app's own name must be dropped as well.
        Activity.Add(unsafeData, "ZENMENEX", DateTime.Today, DateTime.Today.AddSeconds(2));
        Check(unsafeData.Entries.Count == 0, "unsafe process name and self exclusion");

        var saved = Thread.CurrentThread.CurrentCulture;
        try
        {
            // Thai culture uses a Buddhist-era calendar by default, so a culture-sensitive format
            // would give a different year.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("th-TH");
            Check(Activity.DayKey(new DateTime(2026, 9, 23)) == "2026-09-23", "culture independent date keys");
        }
        finally { Thread.CurrentThread.CurrentCulture = saved; }

        Check(Rejects("<!DOCTYPE ZenmenexData [<!ENTITY x SYSTEM 'file:///does-not-exist'>]><ZenmenexData>&x;</ZenmenexData>"), "external entity prohibited");
        Check(Rejects("<!DOCTYPE ZenmenexData [<!ENTITY x 'expanded'>]><ZenmenexData>&x;</ZenmenexData>"), "internal entity prohibited");
        Check(Rejects("<ZenmenexData><Entries>"), "truncated XML rejected");
        // 16 MiB plus one byte of zeros must fail with InvalidDataException from the size limit,
        // not with an XML parsing error.
        using (var big = new MemoryStream(new byte[HistoryStore.MaxBytes + 1]))
        {
            var threw = false;
            try { HistoryStore.Read(big); }
            catch (InvalidDataException) { threw = true; }
            Check(threw, "oversized file rejected before parsing");
        }

        var data = new ZenmenexData();
        var day = Activity.DayKey(DateTime.Today);
        data.Entries.Add(new UsageEntry { Day = day, Process = "Code", Seconds = 30, Hours = new[] { 30.0 } });
        data.Entries.Add(new UsageEntry { Day = day, Process = "code", Seconds = 20, Hours = new[] { 20.0, double.PositiveInfinity } });
        data.Entries.Add(new UsageEntry { Day = day, Process = "bad", Seconds = double.MaxValue });
        data.Entries.Add(new UsageEntry { Day = day, Process = "hidden\u202Ename", Seconds = 10 });
        data.Entries.Add(new UsageEntry { Day = Activity.DayKey(DateTime.Today.AddDays(1)), Process = "future", Seconds = 10 });
        data.Entries.Add(new UsageEntry { Day = Activity.DayKey(DateTime.Today.AddDays(-90)), Process = "expired", Seconds = 10 });
        data = HistoryStore.Normalize(data, DateTime.Today);
        // "Code" and "code" merge to 30 + 20 = 50 seconds; the infinite hour is dropped and the
        // hours are padded to 24 slots summing to 50. The huge, hidden, future and 90-day-old
        // entries are all discarded.
        Check(data.Entries.Count == 1 && data.Entries[0].Seconds == 50 && data.Entries[0].Hours.Length == 24 && data.Entries[0].Hours.Sum() == 50, "normalize and merge history");
        foreach (var value in new[] { "=2+2", " \t+SUM(1)", "\uFEFF@SUM(1)", "\ntext", "-1" })
            Check(ZenmenexWindow.CsvCell(value).StartsWith("\"'"), "CSV spreadsheet formula neutralized");
        // The semicolon forces quoting and each inner quote is doubled, so a;"b" becomes
        // "a;""b""".
        Check(ZenmenexWindow.CsvCell("a;\"b\"") == "\"a;\"\"b\"\"\"", "CSV quotes escaped");

        var directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".build-temp", "security-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "activity.xml");
        try
        {
            File.WriteAllText(path, "broken-original");
            var threw = false;
            // With the flag set to true and an unreadable file in place, Write must throw
            // InvalidOperationException and leave the old bytes untouched.
            try { HistoryStore.Write(path, new ZenmenexData(), true); }
            catch (InvalidOperationException) { threw = true; }
            Check(threw && File.ReadAllText(path) == "broken-original", "unreadable history preserved");
            // FileShare.None keeps an exclusive handle, so replacing the destination must fail
            // with an IOException and leave no .tmp file.
            using (var locked = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                threw = false;
                try { HistoryStore.Write(path, data, false); }
                catch (IOException) { threw = true; }
                Check(threw, "locked destination reports failure");
            }
            Check(File.ReadAllText(path) == "broken-original" && Directory.GetFiles(directory, "*.tmp").Length == 0, "failed write preserves original and cleans temp");
            HistoryStore.Write(path, data, false);
            using (var stream = File.OpenRead(path))
                Check(HistoryStore.Read(stream).Entries[0].Seconds == 50, "atomic save round trip");
            File.WriteAllText(path + ".unreadable-old", "private");
            File.WriteAllText(path + ".tmp", "private");
            File.WriteAllText(Path.Combine(directory, "unrelated.txt"), "keep");
            // The expected return value is 0, yet the .tmp and .unreadable-* siblings must be
            // gone, while the history file and unrelated files stay.
            Check(HistoryStore.DeleteRecoveryFiles(path) == 0 && File.Exists(path) && File.Exists(Path.Combine(directory, "unrelated.txt")) &&
                  !File.Exists(path + ".tmp") && Directory.GetFiles(directory, "*.unreadable-*").Length == 0,
                "clear only owned recovery files");
        }
        finally
        {
            // Directory.Delete without the recursive flag needs an empty directory, so the files
            // are deleted first.
            foreach (var file in Directory.GetFiles(directory)) File.Delete(file);
            Directory.Delete(directory);
        }
    }
}
