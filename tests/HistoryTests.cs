/*
 * HistoryStore's read limits, normalizing rules, saving and clean-up, and ZenmenexUpdate's manifest
 * parsing and download origin (nothing here opens a connection).
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

/// <summary>
/// Works on memory streams and a temporary folder, so no real history file is touched.
/// </summary>
public class HistoryTests {
    [Fact]
    public void ReadRefusesDtdsAndOversizedFiles() {
        // An inline DTD declaring an entity must make Read throw instead of expanding it.
        using (var dtd = new MemoryStream(Encoding.UTF8.GetBytes("<!DOCTYPE ZenmenexData [<!ENTITY x 'expanded'>]><ZenmenexData>&x;</ZenmenexData>"))) Assert.ThrowsAny<Exception>(() => HistoryStore.Read(dtd));
        // A stream one byte over MaxBytes is refused with InvalidDataException, whatever the bytes
        // are.
        using (var big = new MemoryStream(new byte[HistoryStore.MaxBytes + 1])) Assert.Throws<InvalidDataException>(() => HistoryStore.Read(big));
    }
    [Fact]
    public void NormalizeMergesCapsAndDropsWhatCannotBeTrusted() {
        var data = new ZenmenexData { GoalCategory = "Работа", GoalMinutes = 10, BreakMinutes = 45 };
        data.Preferences.Add(new AppPreference { Process = "Code", Category = "Работа" });
        data.Preferences.Add(new AppPreference { Process = "code", Excluded = true });
        data.Preferences.Add(new AppPreference { Process = "chat", Category = "Неизвестная" });
        data.Entries.Add(new UsageEntry { Day = "2026-09-23", Process = "Game", Seconds = 50000, Hours = new[] { 1800.0, 1800.0 } });
        data.Entries.Add(new UsageEntry { Day = "2026-09-23", Process = "game", Seconds = 50000, Hours = new[] { 3000.0, double.NaN } });
        data.Entries.Add(new UsageEntry { Day = "2026-09-23", Process = "tea", Seconds = 1800, Hours = new[] { 1200.0, 1200.0 } });
        data.Entries.Add(new UsageEntry { Day = "2026-09-23", Process = "CODE", Seconds = 10 });
        data.Entries.Add(new UsageEntry { Day = "2026-06-26", Process = "edge", Seconds = 10 });
        data.Entries.Add(new UsageEntry { Day = "2026-06-25", Process = "old", Seconds = 10 });
        data.Entries.Add(new UsageEntry { Day = "2026-09-24", Process = "future", Seconds = 10 });
        data.Entries.Add(new UsageEntry { Day = "23.09.2026", Process = "odd", Seconds = 10 });
        data.Entries.Add(new UsageEntry { Day = "2026-09-23", Process = "huge", Seconds = 86401 });
        // Today is passed in, so day limits are counted from it: the entry 89 days back stays, the
        // one 90 days back goes, and the future day, the day in another format and the entry over
        // 86400 seconds are all dropped, as is the excluded app's entry.
        data = HistoryStore.Normalize(data, new DateTime(2026, 9, 23));
        Assert.Equal(new[] { "edge", "game", "tea" }, data.Entries.Select(x => x.Process).OrderBy(x => x));
        // "Game" and "game" merge: 100000 seconds are capped at 86400, hour 0 becomes 1800 + 3000
        // = 4800 capped at 3600, and the NaN hour adds nothing.
        var game = data.Entries.Single(x => x.Process == "game"); Assert.Equal(86400, game.Seconds); Assert.Equal(new[] { 3600.0, 1800.0 }, game.Hours.Take(2));
        // This entry holds 2400 hourly seconds but only 1800 in total, so its hours scale down to
        // 900 each.
        Assert.Equal(new[] { 900.0, 900.0 }, data.Entries.Single(x => x.Process == "tea").Hours.Take(2));
        // The two preferences differing only by case collapse into the later one, in lower case,
        // and the one naming an unknown category is gone.
        var code = data.Preferences.Single(); Assert.Equal("code", code.Process); Assert.True(code.Excluded);
        // The 10-minute goal is dropped along with its category, and a break length of 45 falls
        // back to 90.
        Assert.Null(data.GoalCategory); Assert.Equal(0, data.GoalMinutes); Assert.Equal(90, data.BreakMinutes);
    }
    [Fact]
    public void WriteReplacesTheHistoryUnlessBlockedAndRecoveryFilesCanBeCleared() {
        var folder = Path.Combine(Path.GetTempPath(), "zenmenex-history-" + Guid.NewGuid().ToString("N")); var path = Path.Combine(folder, "activity.xml");
        Directory.CreateDirectory(folder);
        try {
            File.WriteAllText(path, "broken-original");
            // With true as the last argument, Write must throw and leave the existing file
            // untouched; the window always passes false.
            Assert.Throws<InvalidOperationException>(() => HistoryStore.Write(path, new ZenmenexData(), true));
            Assert.Equal("broken-original", File.ReadAllText(path));
            var data = new ZenmenexData { BreakReminder = true, BreakMinutes = 60 }; var noon = DateTime.Today.AddHours(12);
            Activity.Add(data, "code", noon, noon.AddSeconds(3));
            HistoryStore.Write(path, data, false);
            using (var stream = File.OpenRead(path)) data = HistoryStore.Read(stream);
            // After the round trip, the hourly split and both break settings survive.
            Assert.Equal(3, data.Entries.Single().Hours[12]); Assert.True(data.BreakReminder); Assert.Equal(60, data.BreakMinutes);
            File.WriteAllText(path + ".unreadable-20260923-120000", "private"); File.WriteAllText(path + ".tmp", "private"); File.WriteAllText(Path.Combine(folder, "notes.txt"), "keep");
            // The timestamped .unreadable copy and the .tmp sibling are deleted while the
            // unrelated file stays, and 0 means no deletion failed.
            Assert.Equal(0, HistoryStore.DeleteRecoveryFiles(path));
            Assert.Equal(new[] { "activity.xml", "notes.txt" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(x => x));
            // A folder that does not exist counts as one failure.
            Assert.Equal(1, HistoryStore.DeleteRecoveryFiles(Path.Combine(folder, "missing", "activity.xml")));
        } finally { Directory.Delete(folder, true); }
    }
    [Fact]
    public void UpdateManifestIsParsedStrictlyAndDownloadsStayOnTheOrigin() {
        var hash = new string('A', 64);
        // Both CRLF and LF line ends, plus trailing blank lines, are accepted. The hash comes back
        // in lower case, and the URL is built from the version alone.
        var release = ZenmenexUpdate.Parse("version=1.2.3\r\nsha256=" + hash + "\n\n");
        Assert.Equal(new Version(1, 2, 3), release.Version); Assert.Equal(new string('a', 64), release.Hash);
        Assert.Equal("https://zenmenex-updates.example/downloads/Zenmenex-Setup-1.2.3.exe", release.Url);
        // These are all rejected: null, a missing hash, a two-part version, extra characters after
        // the version, keys out of order, and any extra key.
        foreach (var bad in new[] { null, "version=1.2.3", "version=1.2\nsha256=" + hash, "version=1.2.3/x\nsha256=" + hash, "sha256=" + hash + "\nversion=1.2.3", "version=1.2.3\nsha256=" + hash + "\nurl=https://evil.test/a.exe" })
            Assert.Throws<InvalidDataException>(() => ZenmenexUpdate.Parse(bad));
        release.Url = "https://evil.test/downloads/Zenmenex-Setup-1.2.3.exe";
        // Download refuses a release whose URL points to a different host than the update origin.
        Assert.Throws<InvalidDataException>(() => ZenmenexUpdate.Download(release));
    }
}
