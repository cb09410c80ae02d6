/*
 * The main window, written in code: four pages chosen from a side list (the day's overview, the
 * apps with their categories and exclusions, the settings, the link check), the tray icon and its
 * menu, the per-second tracker, the break reminder card, CSV export, the update check and PNG
 * renders. A preview only reads the saved history: it neither tracks, saves nor shows a tray icon.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;

/// <summary>
/// Builds its whole interface in code and keeps one ZenmenexData in the data field, which every
/// page reads and edits in place. Tick adds the foreground app's time to it each second and Save
/// writes it at most once a minute. Refresh throws the current page away and builds it again from
/// data.
/// </summary>
public sealed class ZenmenexWindow : Window {
    /// <summary>
    /// Refresh picks the page builder by index into this array, and Capture selects a page by its
    /// title, so both the order and the exact strings matter.
    /// </summary>
    static readonly string[] Pages = { "Обзор дня", "Приложения", "Настройки", "Проверка ссылки" };
    /// <summary>
    /// The history file and the icon folder both lie under Program.DataFolder; the icon folder is
    /// the one Activity.IconPath writes into.
    /// </summary>
    readonly bool preview; readonly string file = Path.Combine(Program.DataFolder, "activity.xml"), icons = Path.Combine(Program.DataFolder, "icons");
    readonly Brush back, panel, text, muted; readonly ListBox list; readonly ScrollViewer view = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    /// <summary>
    /// Holds process names whose icon was already tried in this run, compared without case, so Tick
    /// calls SaveIcon once per name even when no file came of it.
    /// </summary>
    readonly HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// last is the time of the previous tick and starts the next tracked span, and saved is when
    /// Save last ran. blocked stops every write while an unreadable history is on disk, and exiting
    /// lets the Closing handler close the window instead of hiding it.
    /// </summary>
    ZenmenexData data; string problem; bool blocked, paused, locked, exiting; DateTime last = DateTime.Now, saved = DateTime.Now;
    /// <summary>
    /// Seconds tracked since the last stop (idle, lock, pause or sleep), counted toward the break reminder.
    /// </summary>
    double streak;
    /// <summary>
    /// Stays null in a preview, because the constructor returns before creating it.
    /// </summary>
    WinForms.NotifyIcon tray;
    public ZenmenexWindow(bool preview) {
        // The palette is chosen once here, and the brushes, frozen by Paint, are shared by every
        // page built later.
        this.preview = preview; bool light = Program.PreviewLight;
        back = light ? Paint(246, 246, 248) : Paint(12, 13, 16); panel = light ? Paint(255, 255, 255) : Paint(24, 26, 31);
        text = light ? Paint(20, 21, 24) : Paint(242, 242, 246); muted = light ? Paint(96, 100, 112) : Paint(165, 169, 180);
        Title = "Zenmenex"; Width = 1220; Height = 830; Background = back; FontFamily = new FontFamily("Segoe UI");
        list = new ListBox { ItemsSource = Pages, Width = 220, Background = panel, Foreground = text, BorderThickness = new Thickness(0), FontSize = 15, Padding = new Thickness(12, 24, 12, 0) };
        // Every change of page, including the first selection below, rebuilds the page from data.
        list.SelectionChanged += (s, e) => Refresh();
        var root = new DockPanel { Background = back }; DockPanel.SetDock(list, Dock.Left); root.Children.Add(list); root.Children.Add(view); Content = root;
        // An unreadable history is kept aside as a copy, and nothing is saved over it until the
        // user clears the history.
        if (File.Exists(file)) try { using (var stream = File.OpenRead(file)) data = HistoryStore.Read(stream); }
            catch (Exception ex) {
                // The exception text becomes part of the message that the overview shows above the
                // day's total.
                blocked = true; problem = "Сохранённая история не читается (" + ex.Message + ")";
                // A preview leaves the disk alone, so only the tracker makes the copy. It is named
                // after the history file plus the current time, the form that DeleteRecoveryFiles
                // removes.
                if (!preview) { var copy = file + ".unreadable-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture); File.Copy(file, copy); problem += ", её копия: " + copy; }
                problem += ". Новая активность не сохраняется, пока вы не очистите историю в настройках.";
            }
        // A missing file and an unreadable one both end with an empty history in memory.
        data = data ?? new ZenmenexData();
        // This is set only once data is ready, because the selection fires SelectionChanged and so
        // Refresh, which reads data.
        list.SelectedIndex = 0;
        // Everything after this belongs to the tracker: a preview gets no icon pruning, tray, lock
        // watch or timer.
        if (preview) return;
        // Deletes the cached icons of processes that no longer have an entry in the history.
        Activity.PruneIconFiles(icons, data.Entries.Select(x => x.Process));
        var menu = new WinForms.ContextMenuStrip();
        // The tray icon reuses the icon of the running executable.
        tray = new WinForms.NotifyIcon { Icon = Drawing.Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetEntryAssembly().Location), Text = "Zenmenex", ContextMenuStrip = menu, Visible = true };
        tray.DoubleClick += (s, e) => Open();
        menu.Items.Add("Открыть", null, (s, e) => Open());
        // The single item toggles paused and names the action it will take next; Tick reads paused
        // through CanTrack.
        var pause = menu.Items.Add("Пауза"); pause.Click += (s, e) => { paused = !paused; pause.Text = paused ? "Продолжить" : "Пауза"; };
        menu.Items.Add("Выход", null, (s, e) => QaExit());
        // The close button only hides the window, so tracking goes on from the tray. QaExit sets
        // exiting first so that its own shutdown is not cancelled here.
        Closing += (s, e) => { if (!exiting) { e.Cancel = true; Hide(); } };
        // SessionSwitch is a static event that keeps this window reachable through the handler,
        // which is why QaExit removes it again.
        SystemEvents.SessionSwitch += OnSessionSwitch;
        // Tick relies on this one-second spacing, because a gap of over a minute between ticks is
        // treated as sleep.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) }; timer.Tick += (s, e) => Tick(); timer.Start();
    }
    /// <summary>
    /// Only lock and unlock change locked; any other session switch leaves it as it was.
    /// </summary>
    void OnSessionSwitch(object sender, SessionSwitchEventArgs e) { if (e.Reason == SessionSwitchReason.SessionLock) locked = true; if (e.Reason == SessionSwitchReason.SessionUnlock) locked = false; }
    void Open() { Show(); WindowState = WindowState.Normal; Activate(); }
    /// <summary>
    /// Credits the time since the previous tick to whatever process is in front now. With ticks at
    /// 10:00:00 and 10:00:01 in an active, unlocked session, one second goes to that process and to
    /// streak. A gap over a minute, idle input, a lock or a pause adds nothing and sets streak back
    /// to 0. In every case last moves to now, so the next span never covers refused time.
    /// </summary>
    void Tick() {
        var now = DateTime.Now; var process = Activity.ForegroundProcess();
        if (now - last <= TimeSpan.FromMinutes(1) && Activity.CanTrack(paused, locked, Activity.IdleSeconds())) {
            Activity.Add(data, process, last, now); streak += (now - last).TotalSeconds;
            // SaveIcon also returns early when the icon file exists, so an app's icon is extracted
            // at most once across runs.
            if (seen.Add(process)) Activity.SaveIcon(process);
        } else streak = 0;
        last = now;
        // With BreakMinutes at 90, the card appears once streak reaches 5400 seconds. Setting
        // streak to 0 makes the next card wait another full period.
        if (data.BreakReminder && streak >= data.BreakMinutes * 60) { streak = 0; ShowRelief(); }
        // Save updates saved even when it writes nothing, so writes stay at most once a minute.
        if (now - saved >= TimeSpan.FromMinutes(1)) Save();
        // Only the overview is rebuilt each second; the other pages hold what the user is editing.
        if (IsVisible && list.SelectedIndex == 0) Refresh();
    }
    /// <summary>
    /// A failed save is tried again a minute later; the history stays in memory meanwhile.
    /// </summary>
    void Save() { saved = DateTime.Now; if (!blocked) try { HistoryStore.Write(file, data, false); } catch (Exception) { } }
    /// <summary>
    /// Saves first so the last minute of tracking is kept. exiting must be set before Shutdown
    /// closes this window, and disposing the tray removes its icon. The tray menu calls this, and
    /// so does CheckUpdate once the installer has started.
    /// </summary>
    public void QaExit() { Save(); exiting = true; SystemEvents.SessionSwitch -= OnSessionSwitch; tray.Dispose(); Application.Current.Shutdown(); }
    /// <summary>
    /// Setting SelectedItem fires SelectionChanged, so the requested page is built before the whole
    /// window content is rendered.
    /// </summary>
    public void Capture(string path, string page, int width, int height) { list.SelectedItem = page; Render((FrameworkElement)Content, path, width, height); }
    public void ExportReliefPreview(string path) { Render(Relief(), path, 400, 200); }
    /// <summary>
    /// Measure and Arrange give the element its size directly, so even a window that was never
    /// shown renders. At 96 DPI one layout unit is one pixel of the PNG.
    /// </summary>
    static void Render(FrameworkElement element, string path, int width, int height) {
        element.Measure(new Size(width, height)); element.Arrange(new Rect(0, 0, width, height)); element.UpdateLayout();
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32); bitmap.Render(element);
        var png = new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(bitmap)); using (var stream = File.Create(path)) png.Save(stream);
    }
    /// <summary>
    /// Opens a borderless, topmost window sized to the card; Show does not block, so the tracker's
    /// timer keeps running.
    /// </summary>
    void ShowRelief() { new Window { WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, Topmost = true, ShowInTaskbar = false, SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterScreen, FontFamily = FontFamily, Content = Relief() }.Show(); }
    FrameworkElement Relief() {
        // GetWindow finds the window that hosts the card when the button is pressed. For
        // ExportReliefPreview the card has no window, and ?. keeps the handler from failing.
        var card = new StackPanel(); var ok = Command("Хорошо", () => GetWindow(card)?.Close()); ok.HorizontalAlignment = HorizontalAlignment.Right;
        // The minutes in the text are taken from data.BreakMinutes when the card is built.
        card.Children.Add(Text("Пора сделать перерыв", 22, text)); card.Children.Add(Text("Вы за экраном уже " + data.BreakMinutes + " минут без остановки. Встаньте, разомнитесь и дайте глазам отдохнуть.", 14, muted)); card.Children.Add(ok);
        return new Border { Width = 400, Height = 200, Padding = new Thickness(28), Background = panel, Child = card };
    }
    void Refresh() {
        // The page title is the selected item, which is one of Pages.
        var page = new StackPanel { Margin = new Thickness(40, 32, 40, 32) }; page.Children.Add(Text((string)list.SelectedItem, 28, text));
        // Any index other than 0 to 2 shows the link check.
        switch (list.SelectedIndex) { case 0: Overview(page); break; case 1: Apps(page); break; case 2: Settings(page); break; default: LinkCheck(page); break; }
        // Replacing the content drops the old page along with its controls and handlers.
        view.Content = page;
    }
    void Overview(StackPanel page) {
        // Entries are matched on today's key, so a span across midnight counts only its part after
        // midnight here; the largest app comes first.
        var today = data.Entries.Where(x => x.Day == Activity.DayKey(DateTime.Today)).OrderByDescending(x => x.Seconds).ToList();
        if (problem != null) page.Children.Add(Text(problem, 14, text));
        page.Children.Add(Text("Сегодня за экраном: " + Time(today.Sum(x => x.Seconds)), 18, text));
        if (data.GoalCategory != null) {
            // Counts only the seconds of today's entries whose category, with the user's
            // preferences applied, equals the goal, divided by 60. For example, 2700 seconds show
            // as 45 minutes, and Maximum is GoalMinutes, so any time past the goal fills the bar.
            var done = today.Where(x => CategoryOf(x.Process) == data.GoalCategory).Sum(x => x.Seconds) / 60;
            page.Children.Add(Text("Цель «" + data.GoalCategory + "»: " + (int)done + " из " + data.GoalMinutes + " мин", 14, muted)); page.Children.Add(new ProgressBar { Maximum = data.GoalMinutes, Value = done, Height = 8, Width = 480, HorizontalAlignment = HorizontalAlignment.Left });
        }
        var hours = new StackPanel { Orientation = Orientation.Horizontal, Height = 150, Margin = new Thickness(0, 24, 0, 24) };
        for (int h = 0; h < 24; h++) {
            // Adds up hour h across all of today's apps; the tooltip shows that total.
            var sum = today.Sum(x => x.Hours[h]); var column = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Width = 34, ToolTip = h + ":00 — " + Time(sum) };
            // The bar gains 120 units per full hour on top of a 2-unit base. 1800 seconds give 2 +
            // 60 = 62, and a full 3600 gives 122, which still fits the 150-high strip.
            column.Children.Add(new Border { Height = 2 + 120 * sum / 3600, Margin = new Thickness(4, 0, 4, 4), Background = text, CornerRadius = new CornerRadius(3) }); column.Children.Add(Text(h.ToString(), 11, muted)); hours.Children.Add(column);
        }
        page.Children.Add(hours);
        // Adds one row per app used today, largest time first, showing its category and time.
        foreach (var entry in today) page.Children.Add(Row(entry.Process, Text(CategoryOf(entry.Process), 14, muted), Text(Time(entry.Seconds), 15, text)));
    }
    void Apps(StackPanel page) {
        page.Children.Add(Text("Категория засчитывается в цель дня. Исключённое приложение не отслеживается, и его история удаляется.", 14, muted));
        // Lists once each process that has history or a stored preference, sorted by display name.
        // An excluded app whose history was dropped still shows, so it can be included again.
        foreach (var process in data.Entries.Select(x => x.Process).Concat(data.Preferences.Select(x => x.Process)).Distinct().OrderBy(Activity.Name)) {
            var category = new ComboBox { ItemsSource = Activity.Categories, SelectedItem = CategoryOf(process), Width = 160, Margin = new Thickness(0, 0, 16, 8) };
            // The exact-case match depends on Normalize storing process names in lower case, which
            // HistoryTests expects.
            var excluded = new CheckBox { Content = "Не отслеживать", IsChecked = data.Preferences.Any(x => x.Process == process && x.Excluded), Foreground = text, Margin = new Thickness(0, 0, 16, 8) };
            // Both handlers pass the current value of both controls, so changing one keeps the
            // other's setting in the new preference.
            category.SelectionChanged += (s, e) => Prefer(process, (string)category.SelectedItem, excluded.IsChecked == true);
            excluded.Click += (s, e) => Prefer(process, (string)category.SelectedItem, excluded.IsChecked == true);
            page.Children.Add(Row(process, category, excluded));
        }
    }
    /// <summary>
    /// Normalize keeps the last preference of each process and drops an excluded app's history.
    /// </summary>
    void Prefer(string process, string category, bool excluded) { data.Preferences.Add(new AppPreference { Process = process, Category = category, Excluded = excluded }); data = HistoryStore.Normalize(data, DateTime.Today); }
    void Settings(StackPanel page) {
        // Index 0 stands for no goal; the other items are the categories in order.
        var goal = new ComboBox { ItemsSource = new[] { "Без цели" }.Concat(Activity.Categories).ToList(), SelectedItem = data.GoalCategory ?? "Без цели", Width = 200, Margin = new Thickness(0, 0, 16, 0) };
        // Moves in steps of 15 minutes from 15 to 720, and starts at 120 when no goal is stored.
        var minutes = new Slider { Minimum = 15, Maximum = 720, TickFrequency = 15, IsSnapToTickEnabled = true, Value = data.GoalMinutes == 0 ? 120 : data.GoalMinutes, Width = 320 };
        var amount = Text((int)minutes.Value + " мин в день", 14, text);
        // Stores both goal values together: no goal gives null and 0 minutes, otherwise the
        // category and the slider's minutes. It runs on every change of either control and also
        // updates the label.
        void Goal() { data.GoalCategory = goal.SelectedIndex > 0 ? (string)goal.SelectedItem : null; data.GoalMinutes = data.GoalCategory == null ? 0 : (int)minutes.Value; amount.Text = (int)minutes.Value + " мин в день"; }
        goal.SelectionChanged += (s, e) => Goal(); minutes.ValueChanged += (s, e) => Goal();
        var reminder = new CheckBox { Content = "Напоминать о перерыве каждые", IsChecked = data.BreakReminder, Foreground = text, Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
        reminder.Click += (s, e) => data.BreakReminder = reminder.IsChecked == true;
        // The stored value, once boxed, matches one of the three items by value; any other value
        // leaves nothing selected.
        var every = new ComboBox { ItemsSource = new[] { 60, 90, 120 }, SelectedItem = data.BreakMinutes, ItemStringFormat = "{0} мин", Width = 120 };
        every.SelectionChanged += (s, e) => data.BreakMinutes = (int)every.SelectedItem;
        // In a preview, settings can change in memory, but the two buttons that write files or
        // exit the app stay disabled.
        var update = Command("Проверить обновления", CheckUpdate); var clear = Command("Очистить историю", Clear); update.IsEnabled = clear.IsEnabled = !preview;
        page.Children.Add(Text("Цель дня", 18, text)); page.Children.Add(Line(goal, minutes)); page.Children.Add(amount);
        page.Children.Add(Text("Перерывы", 18, text)); page.Children.Add(Line(reminder, every));
        page.Children.Add(Text("Данные", 18, text)); page.Children.Add(Line(Command("Экспорт в CSV", Export), update, clear));
    }
    void LinkCheck(StackPanel page) {
        page.Children.Add(Text("Вставьте ссылку, чтобы узнать, что в ней может быть подозрительным.", 14, muted));
        var box = new TextBox { Width = 640, FontSize = 15, Padding = new Thickness(6), Margin = new Thickness(0, 0, 12, 0) }; var found = new StackPanel();
        // DefaultIfEmpty turns an address with no findings into the single line saying nothing was
        // found. IsDefault lets Enter in the box run the check.
        var check = Command("Проверить", () => { found.Children.Clear(); foreach (var note in Activity.Inspect(box.Text).DefaultIfEmpty("Явных признаков опасности не найдено.")) found.Children.Add(Text(note, 15, text)); }); check.IsDefault = true;
        page.Children.Add(Line(box, check)); page.Children.Add(found);
    }
    void Export() {
        var dialog = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "zenmenex-" + Activity.DayKey(DateTime.Today) + ".csv" };
        if (dialog.ShowDialog(this) != true) return;
        // Writes a header, then one line per entry with the oldest day first, passing every cell
        // through CsvCell. Minutes use the current culture with at most one decimal: 5430 seconds
        // become 90.5 or 90,5, and the ';' separator keeps a decimal comma from splitting the
        // cell. UTF8Encoding(true) writes a byte-order mark first.
        try { File.WriteAllLines(dialog.FileName, new[] { "Дата;Приложение;Категория;Минуты" }.Concat(data.Entries.OrderBy(x => x.Day).Select(x => string.Join(";", new[] { x.Day, Activity.Name(x.Process), CategoryOf(x.Process), (x.Seconds / 60).ToString("0.#", CultureInfo.CurrentCulture) }.Select(CsvCell)))), new UTF8Encoding(true)); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Zenmenex"); }
    }
    /// <summary>
    /// The installer waits for this app to close, so the app exits once the installer starts.
    /// </summary>
    async void CheckUpdate() {
        try {
            // Check runs on the thread pool, and the await resumes on the UI thread, which the
            // message boxes and QaExit need.
            var release = await Task.Run(() => ZenmenexUpdate.Check());
            // The check ends here when the offered version is the same as or older than the
            // running assembly's.
            if (release.Version <= GetType().Assembly.GetName().Version) { MessageBox.Show(this, "У вас самая новая версия Zenmenex.", "Zenmenex"); return; }
            if (MessageBox.Show(this, "Вышла версия " + release.Version + ". Скачать и установить её?", "Zenmenex", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // Download's result is the path of the file that gets started.
            System.Diagnostics.Process.Start(await Task.Run(() => ZenmenexUpdate.Download(release))); QaExit();
        } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Zenmenex"); }
    }
    void Clear() {
        // Nothing changes unless the user confirms.
        if (MessageBox.Show(this, "Удалить всю историю активности? Это нельзя отменить.", "Zenmenex", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Clearing lifts blocked, so from here on a write may replace an unreadable history.
        data = new ZenmenexData(); blocked = false; problem = null;
        try {
            // Writes the empty history, deletes recovery files such as the .unreadable copies, and
            // removes every cached icon. DeleteRecoveryFiles returns how many files it could not
            // delete.
            HistoryStore.Write(file, data, false); var failed = HistoryStore.DeleteRecoveryFiles(file); Activity.PruneIconFiles(icons, new string[0]);
            MessageBox.Show(this, failed == 0 ? "История очищена." : "История очищена, но не удалось удалить старых файлов: " + failed + ".", "Zenmenex");
        } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Zenmenex"); }
        // Runs even when a step failed, so the page shows the emptied history held in memory.
        Refresh();
    }
    /// <summary>
    /// A cell of a ';'-separated file. A value that a spreadsheet would read as a formula gets a
    /// leading apostrophe; quotes are doubled inside a quoted cell.
    /// </summary>
    public static string CsvCell(string value) {
        // Finds the first character that is neither a byte-order mark nor white space, which
        // decides whether a formula marker leads. For an empty value FirstOrDefault gives '\0',
        // which is not in the marker set.
        var first = value.SkipWhile(c => c == '\uFEFF' || char.IsWhiteSpace(c)).FirstOrDefault();
        // For example, " =1+1" skips the space, finds '=' and becomes "' =1+1". A leading tab is
        // passed over by SkipWhile, so the value[0] test is what catches it. A prefixed value
        // always goes on to be quoted.
        if ("=+-@".IndexOf(first) >= 0 || value.Length > 0 && "\t\r\n".IndexOf(value[0]) >= 0) value = "'" + value;
        else if (value.IndexOfAny(new[] { ';', '"', '\r', '\n' }) < 0) return value;
        // For example, a"b becomes "a""b".
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
    /// <summary>
    /// A stored preference, looked up with exact case, overrides the built-in category from
    /// Activity.
    /// </summary>
    string CategoryOf(string process) { return data.Preferences.FirstOrDefault(x => x.Process == process)?.Category ?? Activity.Category(process); }
    static ImageSource IconImage(string process) {
        var path = Activity.IconPath(process); if (path == null || !File.Exists(path)) return null;
        // OnLoad reads the whole file during EndInit, so the PNG is not held open and
        // PruneIconFiles can delete it. Freeze lets the image be shared, and any failure gives a
        // row without an icon.
        try { var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.UriSource = new Uri(path); image.EndInit(); image.Freeze(); return image; } catch (Exception) { return null; }
    }
    /// <summary>
    /// Puts the icon on the left, the given controls on the right, and the display name in the
    /// remaining space, since a DockPanel's last child fills what is left.
    /// </summary>
    FrameworkElement Row(string process, params UIElement[] right) {
        var row = new DockPanel { Background = panel, Margin = new Thickness(0, 0, 0, 6) };
        var icon = new Image { Width = 24, Height = 24, Margin = new Thickness(12, 8, 12, 8), Source = IconImage(process) }; DockPanel.SetDock(icon, Dock.Left); row.Children.Add(icon);
        var side = Line(right); side.Margin = new Thickness(0, 8, 8, 0); DockPanel.SetDock(side, Dock.Right); row.Children.Add(side);
        row.Children.Add(new TextBlock { Text = Activity.Name(process), FontSize = 15, Foreground = text, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }
    static StackPanel Line(params UIElement[] items) { var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) }; foreach (var item in items) line.Children.Add(item); return line; }
    static Button Command(string title, Action click) { var button = new Button { Content = title, Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 0, 12, 0) }; button.Click += (s, e) => click(); return button; }
    static TextBlock Text(string value, double size, Brush brush) { return new TextBlock { Text = value, FontSize = size, Foreground = brush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 16, 8) }; }
    /// <summary>
    /// Freezing makes the brush read-only, so one instance can be shared by every element.
    /// </summary>
    static Brush Paint(byte r, byte g, byte b) { var brush = new SolidColorBrush(Color.FromRgb(r, g, b)); brush.Freeze(); return brush; }
    /// <summary>
    /// Counts whole minutes, rounded down: 3725 seconds give 62 minutes, shown as "1 ч 2 мин", and
    /// anything under 60 seconds shows "0 мин".
    /// </summary>
    static string Time(double seconds) { var minutes = (int)(seconds / 60); return minutes >= 60 ? minutes / 60 + " ч " + minutes % 60 + " мин" : minutes + " мин"; }
}
