/*
 * Activity's rules, called directly: the tracker's spans, the tracking gate, the link check, the
 * names and categories of apps, and their icon files.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// Calls Activity's static rules directly, with no window or timer involved.
/// </summary>
public class ActivityTests {
    [Fact]
    public void SpansSplitAtMidnightAndAtEachHour() {
        var data = new ZenmenexData();
        // The name is trimmed and lowercased. The span from 23:59:30 to 00:00:20 gives 30 seconds
        // to hour 23 of the first day and 20 to hour 0 of the next.
        Activity.Add(data, " Code ", new DateTime(2026, 9, 22, 23, 59, 30), new DateTime(2026, 9, 23, 0, 0, 20));
        // Adds 10 seconds to hour 0 and 10 to hour 1, so the second day holds 40 seconds: 30 in
        // hour 0 and 10 in hour 1.
        Activity.Add(data, "code", new DateTime(2026, 9, 23, 0, 59, 50), new DateTime(2026, 9, 23, 1, 0, 10));
        var before = data.Entries.Single(x => x.Day == "2026-09-22"); var after = data.Entries.Single(x => x.Day == "2026-09-23");
        Assert.Equal(new[] { "code", "code" }, new[] { before.Process, after.Process });
        Assert.Equal(30, before.Seconds); Assert.Equal(30, before.Hours[23]);
        Assert.Equal(40, after.Seconds); Assert.Equal(30, after.Hours[0]); Assert.Equal(10, after.Hours[1]);
    }
    [Fact]
    public void RefusedSpansAddNothing() {
        var data = new ZenmenexData(); var now = new DateTime(2026, 9, 23, 12, 0, 30);
        data.Preferences.Add(new AppPreference { Process = "game", Excluded = true });
        // Each of these calls is refused: 61 seconds is over the one-minute limit, then come an
        // empty span, a backward span, the app's own name in another case, and an excluded app
        // matched without case.
        Activity.Add(data, "code", now, now.AddSeconds(61));
        Activity.Add(data, "code", now, now);
        Activity.Add(data, "code", now, now.AddSeconds(-5));
        Activity.Add(data, "ZenMenex", now, now.AddSeconds(2));
        Activity.Add(data, "Game", now, now.AddSeconds(2));
        // The name check refuses null, a blank, a path-like name and a name containing a format
        // character.
        foreach (var name in new[] { null, " ", "a/b", "hidden\u202Eapp" }) Activity.Add(data, name, now, now.AddSeconds(2));
        Assert.Empty(data.Entries);
        // Exactly 60 seconds is accepted, because only spans longer than a minute are dropped.
        Activity.Add(data, "code", now, now.AddSeconds(60));
        Assert.Equal(60, data.Entries.Single().Seconds);
    }
    [Fact]
    public void TrackingNeedsAnActiveUnlockedSession() {
        Assert.True(Activity.CanTrack(false, false, 0) && Activity.CanTrack(false, false, 59.9));
        // NaN is refused because every comparison with NaN is false.
        Assert.False(Activity.CanTrack(true, false, 0) || Activity.CanTrack(false, true, 0) || Activity.CanTrack(false, false, 60) || Activity.CanTrack(false, false, -1) || Activity.CanTrack(false, false, double.NaN));
    }
    [Fact]
    public void LinkCheckExplainsEachRisk() {
        // Each of these inputs fails TryWebAddress: a wrong scheme, a line break, a format
        // character, a backslash, overlong text, an unparsable host, null and empty. For each,
        // Inspect returns only its one not-a-web-address note.
        foreach (var bad in new[] { null, "", "ftp://example.com", "javascript:alert(1)", "https://example.com\r\n/hidden", "https://ex\u202Eample.com", "https://example.com\\@other.test", "https://example.com/" + new string('x', 4096), "https://[broken" }) {
            Assert.False(Activity.TryWebAddress(bad, out _)); Assert.Single(Activity.Inspect(bad));
        }
        Assert.True(Activity.TryWebAddress("http://example.com/a", out var uri)); Assert.Equal("example.com", uri.Host);
        Assert.Empty(Activity.Inspect("https://example.com/path?q=one#part"));
        // Plain http, text before @ and an IPv4 host together give three notes.
        Assert.Equal(3, Activity.Inspect("http://trusted.example@192.0.2.1").Count);
        // This address and the next two each trigger only their own note.
        Assert.Contains("IP-адрес", Activity.Inspect("https://[::1]").Single());
        Assert.Contains("Международный", Activity.Inspect("https://xn--e1afmkfd.xn--p1ai").Single());
        Assert.Contains("порт", Activity.Inspect("https://example.com:8443").Single());
    }
    [Fact]
    public void KnownAppsAreNamedAndOthersKeepTheirProcessName() {
        // Lookup trims and lowercases the name, so a mixed-case name still finds its built-in
        // entry.
        Assert.Equal("Общение", Activity.Category("AyuGram")); Assert.Equal("Firefox", Activity.Name("firefox"));
        Assert.Equal("myapp", Activity.Name("myapp")); Assert.Equal("Другое", Activity.Category("myapp"));
        // Names that fail the name check display as unknown, and Category falls back to the
        // catch-all category.
        Assert.Equal("Неизвестно", Activity.Name(" ")); Assert.Equal("Неизвестно", Activity.Name("a:b")); Assert.Equal("Другое", Activity.Category(null));
    }
    [Fact]
    public void IconsLiveInTheDataFolderAndPruningKeepsListedApps() {
        // A path-like name gets no icon path.
        Assert.Null(Activity.IconPath("../invalid"));
        Assert.Equal(Path.Combine(Program.DataFolder, "icons", "firefox.png"), Activity.IconPath("FireFox"));
        var folder = Path.Combine(Path.GetTempPath(), "zenmenex-icons-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
        try {
            foreach (var name in new[] { "expired.png", "current.png", "notes.txt" }) File.WriteAllText(Path.Combine(folder, name), "sample");
            // Only .png files missing from the keep list are deleted; files of any other type
            // stay.
            Activity.PruneIconFiles(folder, new[] { "current" });
            Assert.Equal(new[] { "current.png", "notes.txt" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(x => x));
        } finally { Directory.Delete(folder, true); }
    }
}
