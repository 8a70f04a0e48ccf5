/*
 * Keeps encrypted local drafts of entry edits, fires start-time reminders, and builds the search
 * dialog, month picker, colour picker and help pane, and it also recolours theme brushes and loads
 * yearly calendar and holiday data. Drafts are stored per account, written by a timer while an
 * editor is open and cleared once a save succeeds. Calendar and holiday data are read from cache
 * first and fetched only when missing, stale or forced. Reminders share the snoozed and delivered
 * maps with the reminder state store, and a feed update ends by re-checking reminders.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace Cydalor {
public partial class CalendarWindow : Window {
    /// <summary>
    /// Drafts live under a folder named by the SHA-256 hex of server plus newline plus user name,
    /// so different accounts never share draft files; one server address is rewritten before
    /// hashing so that it and its alternate form map to the same folder.
    /// </summary>
    String DraftPath(long id) {
        using (var sha = SHA256.Create()) {
            string host = cfg.server == "https://app.planner-host.example" ? "https://planner-host.example:8781" : cfg.server;
            string account = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(host + "\n" + cfg.name))).Replace("-", "");
            return Path.Combine(cfg.Storage, "drafts", account, id + ".bin");
        }
    }
    /// <summary>
    /// Returns null both when no draft exists and when the file cannot be decrypted or parsed, so
    /// callers treat a corrupt draft like a missing one.
    /// </summary>
    PlannerDraft ReadDraft(long id) {
        string path = DraftPath(id);
        if (!File.Exists(path)) return null;
        try {
            // DataProtectionScope.CurrentUser means only the same Windows user can decrypt what
            // TrackDraft wrote.
            return Client.Json.Deserialize<PlannerDraft>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser)));
        } catch (Exception) { return null; }
    }
    /// <summary>
    /// Autosaves the editor's snapshot every 400 ms and on Closing, writing only when the
    /// serialized JSON differs from the last saved text. The returned action deletes the draft and
    /// resets the baseline to the current snapshot, so the next tick does not write it again.
    /// </summary>
    Action TrackDraft(Window window, long id, Func<PlannerDraft> snapshot) {
        // The baseline is taken at the start, so an editor that is opened and left untouched never
        // creates a file.
        string file = DraftPath(id); string last = DraftJson(snapshot); bool stopped = false, warned = false;
        Action flush = delegate {
            if (stopped) return;
            try {
                string current = DraftJson(snapshot);
                if (current == null || current == last) return;
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(file + ".new", ProtectedData.Protect(Encoding.UTF8.GetBytes(current), null, DataProtectionScope.CurrentUser));
                // The data is written to a ".new" file first and then swapped in with File.Replace
                // or File.Move, so an interrupted write leaves the previous draft whole.
                if (File.Exists(file)) File.Replace(file + ".new", file, null); else File.Move(file + ".new", file);
                last = current;
            } catch (Exception) {
                // The warning is shown once per tracked window, even though later ticks keep
                // retrying and failing.
                if (!warned) { warned = true; MessageBox.Show("无法保存本机草稿，请在关闭前复制输入内容。", "时屿日历"); }
            }
        };
        DispatcherTimer tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        tick.Tick += delegate { flush(); }; tick.Start();
        // Closing runs one last flush before Closed stops the timer, so edits made in the final
        // 400 ms are still saved.
        window.Closing += delegate { flush(); };
        window.Closed += delegate { tick.Stop(); };
        return delegate {
            stopped = true;
            try {
                if (File.Exists(file)) File.Delete(file);
                last = DraftJson(snapshot);
            } finally { stopped = false; }
        };
    }
    /// <summary>
    /// The draft's JSON, or null while the form does not validate yet (a blank or half-typed form
    /// makes snapshot throw ArgumentException): such a form writes nothing and keeps the last draft.
    /// </summary>
    static string DraftJson(Func<PlannerDraft> snapshot) {
        try { return Client.Json.Serialize(snapshot()); } catch (ArgumentException) { return null; }
    }
    /// <summary>
    /// Keeps theme 0 and the listed ink, dark and paper colours as they are; for the other themes
    /// it shifts teal-range hues toward the theme hue while keeping saturation and lightness.
    /// </summary>
    static Color ThemeColor(string text)
    {
        var color = (Color)ColorConverter.ConvertFromString(text);
        if (currentTheme == 0 || Ink.Contains(text) || Dark.Contains(text) || EventPapers.Contains(text)) {
            return color;
        }
        var drawColor = System.Drawing.Color.FromArgb(color.R, color.G, color.B);
        double hue = drawColor.GetHue();
        double saturation = drawColor.GetSaturation();
        double brightness = drawColor.GetBrightness();
        // Only hues from 85 to 210 with saturation of at least 0.04 are moved, so greys and warm
        // colours stay the same in every theme.
        if (hue < 85 || hue > 210 || saturation < 0.04) return color;
        // Hue 172 lands exactly on ThemeHues[currentTheme], and other hues keep 27% of their
        // distance from it; for example 200 becomes the theme hue plus 7.56. Adding 360 before the
        // modulo keeps the result positive.
        double adapted = (ThemeHues[currentTheme] + (hue - 172) * 0.27 + 360) % 360;
        // This is the standard HSL-to-RGB conversion: chroma, the second-largest component, then
        // the offset that restores lightness. For lightness 0.5 and saturation 1, chroma is 1 and
        // match is 0.
        double chroma = (1 - Math.Abs(2 * brightness - 1)) * saturation;
        double secondary = chroma * (1 - Math.Abs(adapted / 60 % 2 - 1));
        double match = brightness - chroma / 2;
        double red = 0, green = 0, blue = 0;
        if (adapted < 60) { red = chroma; green = secondary; }
        else if (adapted < 120) { red = secondary; green = chroma; }
        else if (adapted < 180) { green = chroma; blue = secondary; }
        else if (adapted < 240) { green = secondary; blue = chroma; }
        else if (adapted < 300) { red = secondary; blue = chroma; }
        else { red = chroma; blue = secondary; }
        return Color.FromArgb(color.A,
            (byte)Math.Round((red + match) * 255), (byte)Math.Round((green + match) * 255), (byte)Math.Round((blue + match) * 255));
    }
    /// <summary>
    /// An unknown name gives IndexOf -1, which is clamped to theme 0 (no recolouring).
    /// </summary>
    void SelectTheme(string name) {
        currentTheme = Math.Max(0, Array.IndexOf(ThemeNames, name));
        // Frozen brushes are skipped because setting Color on a frozen brush throws.
        foreach (KeyValuePair<string, SolidColorBrush> entry in themeBrushes) if (!entry.Value.IsFrozen) entry.Value.Color = ThemeColor(entry.Key);
        // The palette entries get new brushes under keys such as ThemeAccent and ThemeAccentInk,
        // which AccentButton binds to by resource reference.
        if (palette != null) foreach (KeyValuePair<string, string> entry in new Dictionary<string, string> {
            {"ThemeButton", "#164F5C"}, {"ThemeInk", "#EFFAF6"}, {"ThemeAccent", "#BDECD7"},
            {"ThemeAccentInk", "#193E3D"}, {"ThemeFocus", "#348475"}, {"ThemeScroll", "#79A79D"}
        }) palette[entry.Key] = new SolidColorBrush(ThemeColor(entry.Value));
    }
    static void AccentButton(Button button) {
        button.SetResourceReference(Control.BackgroundProperty, "ThemeAccent");
        button.SetResourceReference(Control.ForegroundProperty, "ThemeAccentInk");
    }
    /// <summary>
    /// The index of the selected lead in leads picks the item; a value not in leads falls back to
    /// index 0, "no reminder".
    /// </summary>
    ComboBox ReminderField(StackPanel panel, int selected) {
        var combo = new ComboBox { ItemsSource = new[] {"不提醒", "提前 5 分钟",
            "提前 15 分钟", "提前 30 分钟"}, SelectedIndex = Math.Max(0, Array.IndexOf(leads, selected)) };
        Label(panel, "开始前提醒", combo); return combo;
    }
    ComboBox WeekField(StackPanel panel, int selected) {
        // Index i means i+1 weekly occurrences, so the selected count is clamped to 1–52 before it
        // becomes an index.
        var combo = new ComboBox { ItemsSource = Enumerable.Range(1, 52).Select(v => WeekItem(v == 1 ? "仅这一次" : "每周一次，共 " + v + " 次", v)).ToArray(),
            SelectedIndex = Math.Max(0, Math.Min(51, selected - 1)) };
        Label(panel, "重复（含本次）", combo); return combo;
    }
    /// <summary>
    /// An item that shows text while the combo's Text reads the count, so callers parse weeks.Text.
    /// </summary>
    static ComboBoxItem WeekItem(string text, int count) { var item = new ComboBoxItem { Content = text }; TextSearch.SetText(item, count.ToString()); return item; }
    /// <summary>
    /// Collects entries whose reminders are due now: snoozed ones whose wake time has passed, plus
    /// entries inside their reminder window that have not been delivered. It saves the state and
    /// shows them together.
    /// </summary>
    void DueReminders() {
        if (!cfg.notifyEvents || preview || tray == null) return;
        DateTime now = DateTime.Now;
        var due = new List<Entry>();
        // While snoozes are pending and no revision has loaded, it waits, unless a feed update is
        // running.
        if (snoozed.Count > 0 && lastRevision < 0 && !showingSnapshot) return;
        foreach (var later in snoozed.Where(v => v.Value <= now).ToList()) {
            snoozed.Remove(later.Key);
            var e = events.Find(v => v.id == later.Key);
            // A snoozed entry fires again only if its schedule is still the same as when it was
            // snoozed; edited or deleted entries drop out quietly.
            if (e != null && snoozeSchedule[later.Key] == Schedule(e)) due.Add(e);
            snoozeSchedule.Remove(later.Key);
            SaveReminderState();
        }
        // Delivered keys are kept until seven days after the event start, so recent reminders are
        // not repeated.
        foreach (var key in delivered.Where(v => v.Value < now.AddDays(-7)).Select(v => v.Key).ToArray()) delivered.Remove(key);
        foreach (Entry e in events) {
            DateTime start;
            if (e.done || e.reminder <= 0 || string.IsNullOrEmpty(e.start) ||
                !DateTime.TryParseExact(e.date + " " + e.start, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out start)) continue;
            DateTime moment = start.AddMinutes(-e.reminder);
            // The key includes the user, the entry id and the reminder moment, so changing the
            // start time or the lead gives a new key and the reminder can fire again.
            string sent = cfg.name + "/" + e.id + "/" + moment.Ticks;
            // Fires only in the window [start − lead, start). For example, at 09:30 with a
            // 15-minute lead it fires at any check from 09:15 to 09:29:59 and at most once.
            if (now < moment || now >= start || delivered.ContainsKey(sent)) continue;
            delivered[sent] = start;
            due.Add(e);
        }
        if (due.Count > 0) { SaveReminderState(); ShowReminders(due); }
    }
    /// <summary>
    /// Builds the jump-and-search dialog. search is declared before it is assigned so that the
    /// "show more" button and the event handlers can call it.
    /// </summary>
    void FindSchedule() {
        if (cfg.masked) { MessageBox.Show(this, "请先恢复日程内容显示。", "查找日程"); return; }
        var body = new StackPanel();
        var w = BuildDialog("查找与跳转", body, 470, true, true);
        DateTime chosen = day;
        Label(body, "跳到日期", DateField(day, d => chosen = d));
        body.Children.Add(Btn("查看这一天", delegate { w.Close(); Open(chosen); }));
        var input = new TextBox { MaxLength = 100 };
        Label(body, "搜索标题或备注", input);
        var period = new ComboBox { ItemsSource = new[] {"全部日期", "今天起", "过去", "自选日期"}, SelectedIndex = 0 };
        Label(body, "时间范围", period);
        var dates = new WrapPanel { Visibility = Visibility.Collapsed };
        body.Children.Add(dates);
        // The custom range starts as the whole month that contains the current day.
        DateTime from = new DateTime(day.Year, day.Month, 1), until = from.AddMonths(1).AddDays(-1);
        var list = new ListBox { MaxHeight = 205 };
        body.Children.Add(list);
        var matches = new List<Entry>();
        int limit = 50;
        Action search = null;
        Button more = SoftAction("显示更多", () => { limit += 50; search(); });
        body.Children.Add(more);
        var status = Text("", 12, "#526F70");
        body.Children.Add(status);
        search = delegate {
            string text = input.Text.Trim().ToLower();
            int mode = period.SelectedIndex;
            list.Items.Clear();
            if (mode == 3 && until < from) { status.Text = "结束日期需要晚于开始日期"; more.Visibility = Visibility.Collapsed; return; }
            // "All dates" (mode 0) still limits results to 183 days either side of the current
            // day. "From today" includes today and "Past" excludes it.
            matches = events.Where(e => (mode != 0 || Math.Abs((DateTime.ParseExact(e.date, "yyyy-MM-dd", CultureInfo.InvariantCulture).Date - Day(day)).TotalDays) <= 183)
                && (mode != 1 || DateTime.ParseExact(e.date, "yyyy-MM-dd", CultureInfo.InvariantCulture).Date >= Day(day))
                && (mode != 2 || DateTime.ParseExact(e.date, "yyyy-MM-dd", CultureInfo.InvariantCulture).Date < Day(day))
                && (mode != 3 || DateTime.ParseExact(e.date, "yyyy-MM-dd", CultureInfo.InvariantCulture).Date >= from && DateTime.ParseExact(e.date, "yyyy-MM-dd", CultureInfo.InvariantCulture).Date <= until)
                && (text.Length == 0 || e.title.ToLower().Contains(text) || e.note.ToLower().Contains(text)))
                .OrderBy(e => DateTime.ParseExact(e.date, "yyyy-MM-dd", CultureInfo.InvariantCulture)).ThenBy(e => e.start).ToList();
            foreach (var e in matches.Take(limit)) {
                var row = Text((e.done ? "已完成 · " : "") + e.date + (string.IsNullOrEmpty(e.start) ? "" : " " + e.start) + "  " + e.title);
                row.Tag = e.id;
                list.Items.Add(row);
            }
            // Results are capped at limit; each "show more" adds 50, and typing resets the limit
            // to 50.
            more.Visibility = limit < matches.Count ? Visibility.Visible : Visibility.Collapsed;
            status.Text = matches.Count == 0 ? "没有找到日程" : matches.Count > limit ? "已显示 " + limit + " 项" : "共 " + matches.Count + " 项";
        };
        dates.Children.Add(DateField(from, d => from = d));
        dates.Children.Add(Text(" 至 ", 13, "#526F70"));
        dates.Children.Add(DateField(until, d => until = d));
        period.SelectionChanged += delegate {
            dates.Visibility = period.SelectedIndex == 3 ? Visibility.Visible : Visibility.Collapsed;
            search();
        };
        search();
        // Row tags hold the entry id, which is used to close this dialog and open that entry.
        Action open = delegate { if (list.SelectedItem is TextBlock row) { w.Close(); Open((long)row.Tag, filter:false); } };
        input.TextChanged += delegate { limit = 50; search(); };
        list.MouseDoubleClick += delegate { open(); };
        body.Children.Add(Btn("查看选中日程", open));
        input.KeyDown += delegate(object sender, KeyEventArgs e) {
            // Down moves focus into the results and selects the first row; Enter opens the
            // selected row, or the first one if none is selected.
            if (e.Key == System.Windows.Input.Key.Down) { list.Focus(); list.SelectedIndex = list.Items.Count > 0 ? 0 : -1; e.Handled = true; }
            else if (e.Key == System.Windows.Input.Key.Enter && list.Items.Count > 0) { if (list.SelectedIndex < 0) list.SelectedIndex = 0; open(); e.Handled = true; }
        };
        // Clears any selection made during the first search so that focus starts in the search
        // box.
        w.Loaded += (ss, ee) => {list.SelectedIndex = -1;input.Focus();};
        w.ShowDialog();
    }
    /// <summary>
    /// Builds a date button with a fold-out month grid. choose is the single path that commits a
    /// date: it updates the state, calls back, collapses the grid and redraws.
    /// </summary>
    StackPanel DateField(DateTime initial, Action<DateTime> select) {
        var panel = new StackPanel();
        var row = Row();
        panel.Children.Add(row);
        StackPanel grid = new StackPanel { Margin = new Thickness(8) };
        Border card = Box(grid, "#DDEDE5", 9, 4);
        card.Margin = new Thickness(0, 6, 0, 0);
        card.Visibility = Visibility.Collapsed;
        panel.Children.Add(card);
        StackPanel controls = Row();
        grid.Children.Add(controls);
        UniformGrid cells = new UniformGrid { Columns = 7 };
        grid.Children.Add(cells);
        var jump = new TextBox { Width = 124, ToolTip="输入日期，例如 2027-02-06" };
        DateTime selected = initial.Date, shown = MonthStart(selected);
        Button toggle = Btn("", delegate { card.Visibility = card.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible; });
        toggle.MinWidth=178;
        row.Children.Add(toggle);
        Action draw = null;
        Action<DateTime> choose = delegate(DateTime d) {
            selected = d; shown = MonthStart(d); select(d); card.Visibility = Visibility.Collapsed; draw(); toggle.Focus();
        };
        row.Children.Add(Btn("今天", () => choose(DateTime.Today)));
        row.Children.Add(Btn("明天", () => choose(DateTime.Today.AddDays(1))));
        Button prev = Btn("‹", delegate { shown = shown.AddMonths(-1); draw(); }, "上个月");
        controls.Children.Add(prev);
        TextBlock caption = Text("", 15, "#244D4A", true); caption.MinWidth = 112; caption.TextAlignment = TextAlignment.Center;
        controls.Children.Add(caption);
        Button next = Btn("›", delegate { shown = shown.AddMonths(1); draw(); }, "下个月");
        controls.Children.Add(next); controls.Children.Add(jump);
        Action go = delegate {
            DateTime parsed;
            // Dates outside 1901–2099 are rejected like text that does not parse, matching the
            // limits of the month navigation.
            if (DateTime.TryParseExact(jump.Text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) &&
                parsed.Year >= 1901 && parsed.Year <= 2099) choose(parsed);
            else { jump.ToolTip = "请输入 1901–2099 年内的 yyyy-MM-dd 日期"; jump.SelectAll(); jump.Focus(); }
        };
        controls.Children.Add(Btn("跳转", go));
        jump.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Return) { e.Handled = true; go(); } };
        draw = delegate {
            toggle.Content = selected.ToString("yyyy年M月d日  ddd", Chinese) + "  ▾";
            jump.Text = Key(selected);
            caption.Text = shown.ToString("yyyy 年 M 月", Chinese);
            // Navigation stops at January 1901 and December 2099.
            prev.IsEnabled = shown > new DateTime(1901, 1, 1);
            next.IsEnabled = shown < new DateTime(2099, 12, 1);
            cells.Children.Clear();
            string weekdays = "一二三四五六日";
            for (int i = 0; i < weekdays.Length; i++) { var headerCell = Text(weekdays[i].ToString(), 11, "#51716C"); headerCell.TextAlignment = TextAlignment.Center; cells.Children.Add(headerCell); }
            // Columns start on Monday: Sunday (0) becomes 6 and Monday becomes 0. A month starting
            // on Wednesday gets two blank cells.
            int offset = ((int)shown.DayOfWeek + 6) % 7;
            for (int i = 0; i < offset; i++) cells.Children.Add(new Border());
            // date is declared inside the loop, so each button's lambda captures its own day and
            // not the last one.
            for (int day = 1; day <= DateTime.DaysInMonth(shown.Year, shown.Month); day++) { var date=shown.AddDays(day-1);Button cellForDate = Btn(day.ToString(), () => choose(date), Key(date));
                cellForDate.Padding = new Thickness(2, 4, 2, 4);
                cellForDate.Background = BrushOf(date == selected ? "#245A57" : date == DateTime.Today ? "#B6E4D2" : "#F4F9F5");
                cellForDate.Foreground = BrushOf(date == selected ? "#FFFFFF" : "#234943");
                cells.Children.Add(cellForDate);
            }
        };
        draw();
        return panel;
    }
    /// <summary>
    /// Colors and Ink are parallel arrays, so index i gives both the name and the swatch. paint
    /// redraws the check mark, bold weight and accessible name after each pick.
    /// </summary>
    WrapPanel ColorField(string initial, Action<string> select) {
        var panel = new WrapPanel();
        var options = new List<Button>();
        string choice = initial;
        Action paint = delegate {
            for (int i = 0; i < options.Count; i++) {
                options[i].Content = (Colors[i] == choice ? "✓ " : "") + Colors[i];
                options[i].Background = BrushOf(Ink[i]);
                options[i].Foreground = BrushOf("#173C38");
                options[i].FontWeight = Colors[i] == choice ? FontWeights.Bold : FontWeights.Normal;
                AutomationProperties.SetName(options[i], Colors[i] + (Colors[i] == choice ? "，已选中" : ""));
            }
        };
        foreach (string color in Colors) {
            // The foreach variable is new on each pass, so each button remembers its own colour.
            var option = Btn("", delegate { choice = color; select(color); paint(); }, color);
            option.MinWidth = 72;
            options.Add(option);
            panel.Children.Add(option);
        }
        paint();
        return panel;
    }
    string FeedStatus(int year) { string status; return feedState.TryGetValue(year, out status) ? status : "尚未检查"; }
    /// <summary>
    /// Installs the cached calendar first and returns if it is fresh and not forced. Otherwise it
    /// tries each source's candidate addresses in order until one downloads and parses, and the
    /// first success ends both loops.
    /// </summary>
    async Task FetchYear(int year, bool force = false) {
        Cache.CalendarYear calendar = null;
        if (!cfg.runtimeDataFallback) calendar = Cache.ReadCalendar(year);
        if (calendar != null)
        {
            calendars[year] = calendar;
            feedState[year]=CalendarFeeds.Label(year)+": "+(Cache.Fresh(calendar) ? "已缓存" : "已缓存（可能过期）");
            calendarStates[year] = true;
            Cache.FestivalYear festival = Cache.ReadFestival(year);
            // A cached festival table is used only if none is loaded yet.
            if (festival != null && !festivals.ContainsKey(year)) festivals[year] = festival;
        }
        if (!force && calendar != null && Cache.Fresh(calendar)) return;
        bool updated = false;
        foreach (CalendarFeeds.Source source in CalendarFeeds.Sources) {
            foreach (string address in CalendarFeeds.Candidates(year, source)) {
                try
                {
                    string text = await Refreshes.Run(address, delegate { return App.Http.GetStringAsync(address); });
                    CalendarFeeds.BuildResult result = CalendarFeeds.Build(text, year, source);
                    calendars[year] = result.Calendar;
                    if (!cfg.runtimeDataFallback) Cache.WriteCalendar(year, text);
                    feedState[year]=CalendarFeeds.Label(year)+": "+CalendarFeeds.Status(result.Calendar);
                    calendarStates[year] = true; updated = true; break;
                } catch (Exception) { }
            }
            if (updated) break;
        }
        if (!updated)
        {
            // When every fetch fails, the year still counts as available if a stale cache was
            // loaded.
            calendarStates[year] = calendar != null;
            feedState[year]=CalendarFeeds.Label(year)+": "+(calendar==null ? "不可用" : "已缓存（可能过期）");
        }
        Repaint();
    }
    /// <summary>
    /// Loads the cached holiday table and refreshes it online when it is stale or forced. If the
    /// download or parse fails, it returns without repainting and keeps whatever was cached.
    /// </summary>
    async Task ReadYear(int year, bool force)
    {
        Cache.FestivalYear cached = cfg.runtimeDataFallback ? null : Cache.ReadFestival(year);
        if (cached != null) festivals[year] = cached;
        if (!force && cached != null && Cache.FestivalFresh(cached)) return;
        try
        {
            string text = await Refreshes.Run("festival:"+year, delegate { return App.Http.GetStringAsync("https://raw.githubusercontent.com/NateScarlet/holiday-cn/master/" + year + ".json"); });
            Holidays.Parsed table = Holidays.Build(year, text);
            festivals[year] = table;
            if (!cfg.runtimeDataFallback)
                Cache.WriteFestival(year, table.Source.RawData, table.FetchedOnUtc.Ticks, table.UpdatedOnUtc.Ticks,
                    table.Workdays.ToArray(), table.Holidays.Keys.ToArray(), table.Holidays.Values.ToArray());
        }
        catch (Exception) { return; }
        Repaint();
    }
    /// <summary>
    /// Runs the calendar fetch, then the holiday fetch, one after the other. The flag raised during
    /// the update lets DueReminders skip its early wait, and reminders are re-checked afterwards
    /// even if a fetch throws.
    /// </summary>
    async void UpdateCalendarFeeds(int year, bool force) {
        showingSnapshot = true;
        try { await FetchYear(year, force); await ReadYear(year, force); }
        finally { showingSnapshot = false; showingLeaseState = false; DueReminders(); }
    }
    /// <summary>
    /// Release notes come from an embedded resource; AboutPane treats the first element as the
    /// current version and the rest as history.
    /// </summary>
    static ReleaseNote[] ReadNotes() {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("releases.json"))
        using (StreamReader reader = new StreamReader(stream)) return Client.Json.Deserialize<ReleaseNote[]>(reader.ReadToEnd());
    }
    static BitmapImage LoadMark() {
        BitmapImage source = new BitmapImage();
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("cydalor.png")) {
            // OnLoad decodes the image before the stream is disposed, and Freeze lets the one
            // bitmap be shared by every AppMark image.
            source.BeginInit(); source.CacheOption = BitmapCacheOption.OnLoad; source.StreamSource = stream; source.EndInit(); source.Freeze();
        }
        return source;
    }
    static Image AppMark(int size) { return new Image { Source = MarkSource, Width = size, Height = size }; }
    static void HelpText(StackPanel panel, string heading, string message) {
        var head = Text(heading, 14, "#28574F", true);
        head.Margin = new Thickness(0, 10, 0, 3);
        panel.Children.Add(head);
        var body = Text(message, 13, "#3B5D55");
        body.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(body);
    }
    void AboutPane(StackPanel panel) {
        var title = Row();
        title.Children.Add(AppMark(44));
        var titleText = Text("时屿日历   " + VersionString, 21, "#244E48", true);
        titleText.Margin = new Thickness(12, 0, 0, 0);
        title.Children.Add(titleText);
        panel.Children.Add(title);
        var info = Text("本机 " + VersionString, 13, "#315D61");
        info.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(info);
        var check = new Button { Content = "检查更新", HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(check);
        // The update check runs once when the pane loads and again on each click; the last
        // argument is false for the automatic check and true for the click.
        check.Loaded += delegate { CheckUpdate(check, info, false); };
        check.Click += delegate { CheckUpdate(check, info, true); };
        ReleaseNote[] notes = ReadNotes();
        HelpText(panel, "本版更新 · " + notes[0].version, "• " + string.Join("\n• ", notes[0].changes));
        var history = new StackPanel();
        for (int i = 1; i < notes.Length; i++) HelpText(history, notes[i].version, string.Join("\n", notes[i].changes));
        panel.Children.Add(new Expander { Header = "历次更新", Content = history, Margin = new Thickness(0, 8, 0, 0) });
        HelpText(panel, "外部 AI 日程助手", "在 AI 客户端添加远程 MCP 服务器，通过时屿日历账户授权，即可按日期查询。授权时可勾选新建、修改和删除单条日程。");
        panel.Children.Add(SoftAction("打开 MCP 使用指南", () => { try { Process.Start(new ProcessStartInfo("https://app.planner-host.example/help/mcp") { UseShellExecute = true }); }
            catch (Win32Exception) { MessageBox.Show("请在浏览器打开 https://app.planner-host.example/help/mcp", "MCP 使用指南"); } }));
        HelpText(panel, "记录与同步", "双击日期，输入“9:30-11:30 数据结构课”，按 Enter 保存。只写标题即为全天事项。在另一台电脑登录同一账户，即可查看云端日程。");
        HelpText(panel, "托盘与快捷键", "点击托盘图标恢复日历。窗口快捷键 " + cfg.windowKey + "，内容快捷键 " + cfg.contentKey + "。全局速记 " + cfg.quickKey + "，输入一句日程后按 Enter 保存。右键日程或选中后按 Shift+F10 打开菜单，Ctrl+↓ 延后，Ctrl+→ 移到明天，Ctrl+D 复制到日期。");
        HelpText(panel, "数据与历法", "在「设置 → 通用」导入、导出或刷新日程。在「显示」选择农历、节气与休班标记。农历和节气取自香港天文台年度表，内地假期取自 holiday-cn 对国务院通知的整理；联网成功后按年缓存。");
    }
    /// <summary>
    /// Brings forward any owned dialog that is already open instead of opening a second one.
    /// </summary>
    bool ActivateExistingDialog() {
        foreach (Window window in OwnedWindows) {
            if (window.IsLoaded) { Restore(); window.Activate(); return true; }
        }
        return false;
    }
    void ShowHelp() {
        if (ActivateExistingDialog()) return;
        Restore();
        var body = new StackPanel();
        Window window = BuildDialog("关于与帮助", body, 510, false, true);
        AboutPane(body);
        body.Children.Add(Btn("完成", window.Close));
        window.ShowDialog();
    }
    /// <summary>
    /// Same as BuildDialog with the last flag false, which the search and help dialogs set to true.
    /// </summary>
    Window Dialog(string title, StackPanel body, double width = 420, bool sensitive = false) {
        return BuildDialog(title, body, width, sensitive, false);
    }
}
}
