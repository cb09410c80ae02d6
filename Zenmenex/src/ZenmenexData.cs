/*
 * The saved history that HistoryStore reads and writes as XML: seconds per day and process with
 * an hourly split, the per-app preferences, the daily goal and the break reminder.
 */
using System.Collections.Generic;

public class ZenmenexData {
    public List<UsageEntry> Entries = new List<UsageEntry>();
    public List<AppPreference> Preferences = new List<AppPreference>();
    public string GoalCategory; public int GoalMinutes;
    public bool BreakReminder; public int BreakMinutes = 90;
}

public class UsageEntry { public string Day, Process; public double Seconds; public double[] Hours; }

public class AppPreference { public string Process, Category; public bool Excluded; }
