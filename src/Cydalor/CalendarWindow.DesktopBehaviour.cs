/*
 * Runs the calendar window's desktop behaviour: hiding and restoring it, the global hotkeys,
 * dragging while docked, the settings dialog, and the encrypted local agenda snapshot with its
 * reminder and snooze state. Win32 messages reach DesktopMessage, which matches a hotkey id
 * against the registrations map that ConfigureKeys keeps, then calls HideCalendar, Restore,
 * ToggleContents or the quick capture. Hotkey text always passes through ParseKey, so stored names
 * and dictionary keys share one canonical form. LoadAgenda reads the reminder state and then the
 * DPAPI-protected snapshot that StoreAgenda writes. ReconcileReminders drops snoozes and open
 * reminders whose events no longer match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Cydalor
{
    public partial class CalendarWindow : Window
    {
        private void HideCalendar()
        {
            // Repeated hide requests are ignored, so bounds are remembered only once, from the
            // last visible layout.
            if (calendarHidden) return;
            // Bounds are captured while the window is still shown, before it is hidden below.
            RememberBounds();
            calendarHidden = true;
            // Owned dialogs stay up after their owner hides, so each visible one is hidden too. It
            // is kept in temporarilyHiddenDialogs, which lets dialogs the user had already hidden
            // stay apart from those hidden here.
            foreach (Window dialog in OwnedWindows)
            {
                var dialogHandle = new WindowInteropHelper(dialog).Handle;
                if (dialogHandle != IntPtr.Zero && DesktopHost.IsWindowVisible(dialogHandle))
                {
                    temporarilyHiddenDialogs.Add(dialog);
                    DesktopHost.ShowWindow(dialogHandle, 0);
                }
            }
            // When docked, the host is hidden rather than the WPF window itself.
            if (Docked) host.Show(false);
            else Hide();
        }
        private void ToggleContents()
        {
            // The flag is flipped before anything redraws, so the reminder window, Render and
            // every privacy callback read the new value.
            cfg.masked = !cfg.masked;
            if (reminderWindow != null) ShowReminders(new Entry[0]);
            Render();
            // The callbacks run over a copy, so a callback may add to or remove from
            // privacyUpdates without breaking the loop.
            foreach (var privacyUpdate in privacyUpdates.ToArray()) privacyUpdate();
            // The masked state is persisted, so it survives a restart.
            SavePreferences();
        }
        /// <summary>
        /// Window message hook. It handles the show request, a shell restart and hotkey messages,
        /// and returns zero for every message.
        /// </summary>
        private IntPtr DesktopMessage(IntPtr hwnd, int msg, IntPtr w, IntPtr l, ref bool handled)
        {
            if (msg == ShowCalendarMessage)
            {
                // Restore is queued on the dispatcher rather than called from inside the message
                // hook.
                Dispatcher.BeginInvoke(new Action(Restore));
                handled = true;
            }
            else if (msg == ShellRestarted && desktopReady && !calendarHidden && Content != frame)
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The conditions are checked again when the queued action runs, because the
                    // window may have been hidden or placed in the meantime. A docked window is
                    // re-shown only if its host can no longer present it.
                    if (desktopReady && !calendarHidden && Content != frame && (!Docked || !host.CanPresent())) ShowOnCurrentScreen(false);
                }));
            else if (msg == DesktopHost.WmHotkey)
            {
                // For a hotkey message, w carries the id passed to RegisterHotKey in
                // ConfigureKeys. That id is compared with the id stored under each configured key
                // name.
                int provided = w.ToInt32();
                if (registrations.TryGetValue(cfg.windowKey, out int expected) && expected == provided)
                {
                    // The window hotkey acts as a toggle, based on whether the calendar is
                    // currently visible.
                    if (CalendarVisible) HideCalendar(); else Restore();
                    handled = true; return IntPtr.Zero;
                }
                if (registrations.TryGetValue(cfg.contentKey, out expected) && expected == provided)
                {
                    ToggleContents();
                    handled = true; return IntPtr.Zero;
                }
                // The quick key is optional, so a null name is skipped before the lookup.
                if (cfg.quickKey != null && registrations.TryGetValue(cfg.quickKey, out expected) && expected == provided)
                {
                    // Capture for today is queued rather than run inside the message hook.
                    Dispatcher.BeginInvoke(new Action(() => CaptureLine(DateTime.Today)));
                    handled = true;
                }
            }
            return IntPtr.Zero;
        }
        /// <summary>
        /// Turns hotkey text into modifier flags and a key code, and returns the canonical name.
        /// Example: " ctrl + alt + h" becomes parts CTRL, ALT, H, giving mods 2|1 = 3, vk 'H' and
        /// the name "Ctrl+Alt+H". Any order of modifiers gives the same name, which lets duplicates
        /// be found by plain string comparison.
        /// </summary>
        private static string ParseKey(string text, out uint mods, out uint vk)
        {
            // Null becomes an empty string, which splits into one empty part. That part has no
            // modifiers and no valid key, so it throws at the final check.
            var parts = (text ?? "").ToUpperInvariant().Replace(" ", "").Split('+');
            mods = 0; vk = 0;
            // Every part except the last must be a modifier. An unknown word, or the same modifier
            // twice as in "Ctrl+Ctrl+H", throws.
            foreach (var key in parts.Take(parts.Length - 1))
            {
                var modifier = key == "CTRL" ? 2u : key == "ALT" ? 1u : key == "SHIFT" ? 4u : 0u;
                if (modifier == 0 || (mods & modifier) != 0) throw new ArgumentException("修饰键可选 Ctrl、Alt、Shift，每种只填一次。");
                mods |= modifier;
            }
            string name = parts.Last();
            // A single letter or digit is its own key code.
            if (name.Length == 1 && ((name[0] >= 'A' && name[0] <= 'Z') || (name[0] >= '0' && name[0] <= '9'))) vk = name[0];
            else if (name.StartsWith("F") && int.TryParse(name.Substring(1), out int f) && f >= 1 && f <= 11) { vk = (uint)(0x6F + f); name = "F" + f; }
            // At least one modifier is required, so a bare "H" is rejected.
            if (vk == 0 || mods == 0) throw new ArgumentException("请输入修饰键加字母、数字或 F1–F11，例如 Ctrl+Alt+H。");
            return ((mods & 2u) != 0 ? "Ctrl+" : "") + ((mods & 1u) != 0 ? "Alt+" : "") + ((mods & 4u) != 0 ? "Shift+" : "") + name;
        }
        private void SetHotkeys(string window, string contents)
        {
            // Keeps the quick key only if it is currently registered. Otherwise null is passed,
            // and ConfigureKeys then unregisters any stale quick registration.
            ConfigureKeys(window, contents, registrations.ContainsKey(cfg.quickKey ?? "") ? cfg.quickKey : null);
        }
        private void ConfigureKeys(string window, string contents, string quick)
        {
            // Parsing happens up front, so malformed text throws before any registration changes.
            string windowName = ParseKey(window, out _, out _), contentName = ParseKey(contents, out _, out _);
            string quickName = quick == null ? null : ParseKey(quick, out _, out _);
            var desired = quickName == null ? new[] { windowName, contentName } : new[] { windowName, contentName, quickName };
            // Because names are canonical, "Alt+Ctrl+H" and "Ctrl+Alt+H" count as the same key
            // here.
            if (desired.Distinct().Count() != desired.Length) throw new ArgumentException("每项操作需要使用不同的快捷键。");
            var created = new Dictionary<string, int>();
            try
            {
                foreach (var keyName in desired)
                {
                    // A name that is already registered keeps its existing id and registration.
                    if (registrations.ContainsKey(keyName)) continue;
                    // Takes the lowest id from 0x3400 upward that neither current nor newly
                    // created registrations use. With 0x3400 and 0x3401 taken, the next key gets
                    // 0x3402.
                    int id = 0x3400;
                    while (registrations.ContainsValue(id) || created.ContainsValue(id)) id++;
                    ParseKey(keyName, out uint modifiers, out uint key);
                    // The canonical name is parsed again to get the flags for registration.
                    if (!DesktopHost.RegisterHotKey(messageSource.Handle, id, modifiers | 0x4000, key))
                        throw new InvalidOperationException(keyName + " 注册失败，可能已被占用。可在桌面设置中换键。");
                    created.Add(keyName, id);
                }
            }
            catch
            {
                // On any failure, only the keys registered in this call are undone. The old
                // registrations and cfg stay as they were, then the exception reaches the caller.
                foreach (int id in created.Values) DesktopHost.UnregisterHotKey(messageSource.Handle, id);
                throw;
            }
            // Old registrations are removed only after every new key succeeded. When quickName is
            // null, any registered quick key is removed as well, while cfg.quickKey keeps its
            // text.
            foreach (var oldName in registrations.Keys.Where(k => k != windowName && k != contentName && k != quickName).ToArray())
            {
                DesktopHost.UnregisterHotKey(messageSource.Handle, registrations[oldName]);
                registrations.Remove(oldName);
            }
            // The new ids are merged only now, so registrations never holds a key whose
            // registration failed.
            foreach (var pair in created) registrations.Add(pair.Key, pair.Value);
            cfg.windowKey = windowName;
            cfg.contentKey = contentName;
            if (quickName != null) cfg.quickKey = quickName;
        }

        /// <summary>
        /// Drag handling for a docked window. With resize false the element moves the host; with
        /// resize true it changes the host's size. In both cases the result goes through
        /// DesktopHost.Accessible before placement.
        /// </summary>
        private void WireDrag(UIElement element, bool resize)
        {
            // These locals are shared by the handlers below and hold the state of one drag.
            var start = new System.Drawing.Point();
            var original = new System.Drawing.Rectangle();
            bool dragging = false;
            element.PreviewMouseLeftButtonDown += (s, e) =>
            {
                if (!Docked) return;
                // Both the cursor position and the host bounds are in screen pixels, so the later
                // deltas apply to the bounds directly.
                start = System.Windows.Forms.Cursor.Position; original = host.ReadBounds();
                dragging = element.CaptureMouse(); e.Handled = dragging;
            };
            element.MouseMove += (s, e) =>
            {
                // Moves while the window is not docked, or once the button is up, are ignored.
                if (!dragging || !Docked || e.LeftButton != MouseButtonState.Pressed) return;
                var point = System.Windows.Forms.Cursor.Position;
                // Each move is measured from the starting point, not from the last move. A start
                // at (100,100) with the cursor at (130,90) gives dx 30 and dy -10, applied to the
                // original rectangle.
                int dx = point.X - start.X, dy = point.Y - start.Y;
                var next = resize
                    ? new System.Drawing.Rectangle(original.X, original.Y, original.Width + dx, original.Height + dy)
                    : new System.Drawing.Rectangle(original.X + dx, original.Y + dy, original.Width, original.Height);
                host.Place(DesktopHost.Accessible(next));
            };
            element.PreviewMouseLeftButtonUp += (s, e) => { if (dragging) { element.ReleaseMouseCapture(); e.Handled = true; } };
            // Geometry is queued on any loss of capture, including the release above, so both a
            // finished drag and an interrupted drag are saved.
            element.LostMouseCapture += (s, e) => { if (dragging) { dragging = false; QueueGeometry(); } };
        }

        private void OpenSettings()
        {
            // If a settings dialog is already open it is brought forward instead of building a
            // second one.
            if (!desktopReady || ActivateExistingDialog()) return;
            Restore();
            var content = new StackPanel();
            var dialog = BuildDialog("时屿设置", content, 560, false, true);
            var tabs = Row(); var tabBox = Box(tabs, "#DBEAE3", 10, 3);
            tabBox.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; tabBox.Margin = new Thickness(0, 0, 0, 12);
            content.Children.Add(tabBox);
            var pageHost = new Grid { MinHeight = 260 };
            content.Children.Add(pageHost);
            var general = new StackPanel(); var display = new StackPanel(); var hotkeysPane = new StackPanel(); var about = new StackPanel();
            string[] names = { "通用", "显示", "快捷键", "关于与帮助" };
            var pages = new[] { general, display, hotkeysPane, about };
            var tabButtons = new List<Button>();
            // Shows only the selected page and styles its tab as the active one.
            void Open(int selected) { for (int j = 0; j < pages.Length; j++) { pages[j].Visibility = j == selected ? Visibility.Visible : Visibility.Collapsed; tabButtons[j].Style = (Style)FindResource(j == selected ? "SilverButton" : "SoftButton"); tabButtons[j].Foreground = (Brush)FindResource(j == selected ? "Ink" : "Muted"); } }
            // k copies i, so each tab's handler opens its own page rather than the loop's final
            // index.
            for (int i = 0; i < pages.Length; i++) { var k = i; pageHost.Children.Add(pages[i]); tabButtons.Add(Btn(names[i], () => Open(k), null)); tabs.Children.Add(tabButtons[i]); }
            Open(0);
            AboutPane(about);
            var closeTray = new CheckBox { Content = "关闭主窗口时收起到托盘", IsChecked = cfg.closeToTray, Margin = new Thickness(0, 6, 0, 4) };
            var startTray = new CheckBox { Content = "启动时仅显示托盘图标", IsChecked = cfg.startHidden, Margin = new Thickness(0, 4, 0, 4) };
            Label(general, "运行方式", closeTray); general.Children.Add(startTray);
            bool startupBefore = false; string startupError = "";
            // If the startup state can't be read, the checkbox is disabled and the error text
            // replaces the help line.
            try { startupBefore = StartupRegistration.Enabled; } catch (Exception ex) { startupError = ex.Message; }
            var startup = new CheckBox { Content = "登录 Windows 时自动启动时屿日历", IsChecked = startupBefore, IsEnabled = startupError == "", Margin = new Thickness(0, 6, 0, 4) };
            general.Children.Add(startup);
            var startupHelp = Text(startupError == "" ? "默认关闭，仅当前用户生效。Windows「启动应用」中的禁用设置优先。" : startupError, 11, "#526F70", false);
            startupHelp.TextWrapping = TextWrapping.Wrap; general.Children.Add(startupHelp);
            general.Children.Add(SoftAction("管理 Windows 启动应用", OpenStartupSetting));
            var data = new WrapPanel();
            data.Children.Add(SoftAction("导入日程", Import));
            data.Children.Add(SoftAction("导出日程", Export));
            data.Children.Add(SoftAction("刷新日程", async () => await Refresh(true)));
            data.Children.Add(SoftAction("学期课表", PickSemester));
            data.Children.Add(SoftAction("日程模板", OpenTemplates));
            Label(general, "日程数据", data);
            var year = day.Year;
            var source = Text($"{year} 年\u3000{FeedStatus(year)}", 12, "#526F70", false); source.TextWrapping = TextWrapping.Wrap;
            Label(general, "历法数据", source);
            var cal = SoftAction("更新历法", () => _ = UpdateCalendar(year));
            var calPanel = new WrapPanel(); calPanel.Children.Add(cal);
            general.Children.Add(calPanel);
            // Index 0 is docked, 2 is topmost and 1 is a normal window. The save handler maps the
            // same indices back to level strings.
            var view = new ComboBox { ItemsSource = new[] { "贴在桌面", "普通窗口", "窗口置顶" }, SelectedIndex = Docked ? 0 : (Topmost ? 2 : 1) };
            Label(display, "显示方式", view);
            // An unknown theme name falls back to the first entry.
            var theme = new ComboBox { ItemsSource = ThemeNames, SelectedIndex = Math.Max(0, Array.IndexOf(ThemeNames, cfg.theme)) };
            Label(display, "主题配色", theme);
            var busy = new CheckBox { Content = "按日程数量显示繁忙等级", IsChecked = cfg.showBusy };
            display.Children.Add(busy);
            data.Children.Add(SoftAction("最近删除", OpenTrash));
            var remind = new CheckBox { Content = "在此电脑接收日程提醒", IsChecked = cfg.notifyEvents };
            var pushPanel = new WrapPanel();
            pushPanel.Children.Add(remind);
            remind.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            pushPanel.Children.Add(SoftAction("测试提醒", ReminderCheck));
            Label(general, "通知提醒", pushPanel);
            var clock = new CheckBox { Content = "显示今天的时间进度线", IsChecked = cfg.showClock };
            display.Children.Add(clock);
            var hideDone = new CheckBox { Content = "隐藏已完成日程", IsChecked = cfg.hideCompleted };
            display.Children.Add(hideDone);
            var r = host.ReadBounds();
            var geometry = new UniformGrid { Columns = 4 };
            var edits = new List<TextBox>();
            string[] geometryLabels = { "左侧 X", "顶部 Y", "宽度", "高度" };
            int[] values = { r.X, r.Y, r.Width, r.Height };
            for (int i = 0; i < 4; i++)
            {
                var cell = new StackPanel { Margin = new Thickness(0, 0, 5, 0) };
                // Invariant culture is used, so coordinates show without group separators.
                var box = new TextBox { Text = values[i].ToString(System.Globalization.CultureInfo.InvariantCulture) };
                edits.Add(box); Label(cell, geometryLabels[i], box); geometry.Children.Add(cell);
            }
            Label(display, "位置与大小（屏幕像素）", geometry);
            display.Children.Add(SoftAction("使用紧凑尺寸", CompactSize));
            var slider = new Slider { Minimum = .45, Maximum = 1, Value = cfg.opacity, TickFrequency = .05, IsSnapToTickEnabled = true };
            Label(display, "背景不透明度", slider);
            var wide = new CheckBox { Content = "宽幅月历（收起每日详情）", IsChecked = cfg.wideMonth, Margin = new Thickness(0, 10, 0, 8) };
            display.Children.Add(wide);
            var types = new WrapPanel();
            CheckBox Mark(string name, bool selected) { var mark = new CheckBox { Content = name, IsChecked = selected, Margin = new Thickness(0, 0, 12, 6) }; types.Children.Add(mark); return mark; }
            var lunar = Mark("农历", cfg.showLunar); var terms = Mark("二十四节气", cfg.showTerms); var holidays = Mark("放假 / 补班", cfg.showHolidays);
            Label(display, "日历标记", types);
            var notice = new CheckBox { Content = "假期开始或补班时显示桌面通知", IsChecked = cfg.notifyHoliday, Margin = new Thickness(0, 4, 0, 4) };
            display.Children.Add(notice);
            display.Children.Add(Text("休班资料按年联网更新，离线时使用缓存或内置安排。", 11, "#526F70", false));
            display.Children.Add(SoftAction("铺满当前屏幕工作区", () => SetWorkArea(), "保留任务栏，保存后应用"));
            TextBox window = new TextBox { Text = cfg.windowKey }, contents = new TextBox { Text = cfg.contentKey };
            Label(hotkeysPane, "显示 / 隐藏整个日历", window); Label(hotkeysPane, "显示 / 隐藏日程内容", contents);
            var quick = new TextBox { Text = cfg.quickKey }; Label(hotkeysPane, "全局速记", quick);
            var msg = Text(shellNotice, 12, "#A03A30", false); msg.TextWrapping = TextWrapping.Wrap;
            msg.Margin = new Thickness(0, 8, 0, 0); content.Children.Add(msg);
            var actions = Row(); actions.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            actions.Margin = new Thickness(0, 12, 0, 0);
            content.Children.Add(actions);
            actions.Children.Add(SoftAction("取消", dialog.Close));
            var save = Btn("保存设置", () =>
            {
                try
                {
                    // The slider value is clamped again to 0.45–1.
                    double opacity = Math.Max(.45, Math.Min(1, slider.Value));
                    // Text that isn't a valid integer throws here. The error appears in msg and
                    // the dialog stays open.
                    int x = int.Parse(edits[0].Text), y = int.Parse(edits[1].Text), w = int.Parse(edits[2].Text), h = int.Parse(edits[3].Text);
                    if (w < 240 || h < 180) throw new ArgumentException("日历宽度至少 240 px，高度至少 180 px。");
                    // At least one of lunar, terms or holidays must stay checked.
                    if (!types.Children.OfType<CheckBox>().Any(c => c.IsChecked == true)) throw new ArgumentException("日历标记至少保留一项。");
                    var desktop = host != null; var level = view.SelectedIndex == 0 ? "desktop" : view.SelectedIndex == 2 ? "top" : "normal";
                    var bounds = new System.Drawing.Rectangle(x, y, w, h);
                    // Hotkeys are applied before any setting is written, so a bad or taken key
                    // aborts the whole save with nothing else changed. An empty quick key is
                    // passed as none.
                    ConfigureKeys(window.Text, contents.Text, string.IsNullOrWhiteSpace(quick.Text) ? null : quick.Text);
                    if (string.IsNullOrWhiteSpace(quick.Text)) cfg.quickKey = null;
                    string startupMessage = "";
                    try
                    {
                        // A failure to change login startup does not stop the save. It sets
                        // cfg.loginStart to false and the other settings are still stored.
                        StartupRegistration.SetEnabled(startup.IsChecked == true);
                    }
                    catch (Exception ex)
                    {
                        cfg.loginStart = false;
                        startupMessage = "已保存其他设置；" + ex.Message;
                    }
                    cfg.closeToTray = closeTray.IsChecked == true;
                    cfg.startHidden = startTray.IsChecked == true;
                    cfg.theme = theme.SelectedItem as string ?? "墨青";
                    cfg.showBusy = busy.IsChecked == true;
                    cfg.hideCompleted = hideDone.IsChecked == true;
                    cfg.showClock = clock.IsChecked == true;
                    cfg.wideMonth = wide.IsChecked == true;
                    cfg.showLunar = lunar.IsChecked == true;
                    cfg.showTerms = terms.IsChecked == true;
                    cfg.showHolidays = holidays.IsChecked == true;
                    cfg.notifyEvents = remind.IsChecked == true;
                    cfg.notifyHoliday = notice.IsChecked == true;
                    cfg.year = 0;
                    // The window mode, bounds and opacity are applied only after every check and
                    // field above has succeeded.
                    ApplyWindow(level, desktop, bounds, opacity);
                    ApplyTheme();
                    dialog.Close();
                    if (startupMessage != "") MessageBox.Show(this, startupMessage, "时屿设置");
                    Render();
                    _ = UpdateCalendar(Math.Max(year, DateTime.Today.Year));
                    if (cfg.notifyEvents && !string.IsNullOrEmpty(cfg.Token())) _ = RefreshEvents(true);
                    // Fitting is queued so it runs after the render above has been processed.
                    Dispatcher.BeginInvoke(new Action(() => FitContent()));
                }
                catch (Exception ex) { msg.Text = ex.Message; }
            }); AccentButton(save); actions.Children.Add(save);
            // Modal: the call returns when the dialog closes, either through Cancel or after a
            // successful save.
            dialog.ShowDialog();
        }

        /// <summary>
        /// The snapshot sits in the same folder as DraftPath(0). The reminder state file uses the
        /// same path with ".reminders" added.
        /// </summary>
        private string AgendaFile() => Path.Combine(Path.GetDirectoryName(DraftPath(0)), "agenda.snapshot");
        private string SyncCaption() => preview ? "示例日历  ·  登录后管理自己的日程" : syncLabel;
        private void LoadAgenda()
        {
            // Without a token the demo calendar is shown, and no snapshot or reminder state is
            // read.
            if (string.IsNullOrEmpty(cfg.Token())) { Demo(); return; }
            preview = false;
            client = new Client(cfg.server, cfg.Token());
            syncLabel = "正在获取日程…";
            // Reminder state is loaded even when no snapshot can be read.
            LoadReminderState();
            try
            {
                string path = AgendaFile();
                byte[] encrypted = File.ReadAllBytes(path);
                // Only the same Windows user can decrypt the snapshot. Decryption errors and bad
                // JSON fall into the filtered catch below.
                string json = Encoding.UTF8.GetString(ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser));
                var stored = Client.Json.Deserialize<Batch>(json);
                // A snapshot without events is ignored, and the label stays at "fetching".
                if (stored?.events == null) return;
                semester = stored.term;
                events = stored.events;
                usedBytes = stored.used;
                quotaBytes = stored.quota;
                // The file's write time stands for the last good sync. StoreAgenda sets it
                // explicitly when nothing changed.
                lastGoodSync = File.GetLastWriteTime(path);
                showingSnapshot = true;
                syncLabel = "上次同步 " + lastGoodSync.ToString("MM-dd HH:mm") + " · 等待连接";
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is CryptographicException || ex is ArgumentException || ex is InvalidOperationException) { }
        }
        private void StoreAgenda(Batch batch)
        {
            try
            {
                string path = AgendaFile();
                // For an unchanged batch the existing snapshot is kept, and only its timestamp is
                // set to lastGoodSync.
                if (batch.unchanged)
                {
                    if (File.Exists(path)) File.SetLastWriteTime(path, lastGoodSync);
                    return;
                }
                string json = Client.Json.Serialize(batch);
                byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Writes to a side file and then swaps it in, so a failed write never replaces the
                // previous good snapshot with a partial one.
                File.WriteAllBytes(path + ".new", encrypted);
                if (File.Exists(path)) File.Replace(path + ".new", path, null); else File.Move(path + ".new", path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is CryptographicException)
            {
                // Only a note is added to the sync label, so the sync itself still counts as done.
                syncLabel += " · 本机缓存未写入";
            }
        }
        private void ClearLocalAgenda()
        {
            // Open reminders are closed first, then the empty state is saved before the snapshot
            // is deleted.
            CancelReminderWindows();
            delivered.Clear(); snoozed.Clear();
            SaveReminderState();
            loginExpired = false;
            showingSnapshot = false;
            syncLabel = "";
            string path = AgendaFile();
            if (File.Exists(path)) File.Delete(path);
        }
        /// <summary>
        /// Identity of an event's reminder timing. If the date, start or reminder offset changes, a
        /// saved snooze no longer matches and is dropped.
        /// </summary>
        private string Schedule(Entry e) => e.date + "/" + e.start + "/" + e.reminder;
        private void SaveReminderState()
        {
            try
            {
                string path = AgendaFile() + ".reminders";
                var state = new ReminderState
                {
                    sent = delivered,
                    later = snoozed.ToDictionary(p => p.Key + "/" + snoozeSchedule[p.Key], p => p.Value)
                };
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The temporary file plus Replace keeps the previous state file intact if the
                // write fails.
                File.WriteAllText(path + ".tmp", Client.Json.Serialize(state));
                if (File.Exists(path)) File.Replace(path + ".tmp", path, null); else File.Move(path + ".tmp", path);
            }
            catch (Exception)
            {
                status.Text = "稍后提醒未能保存到本机";
            }
        }
        private void LoadReminderState()
        {
            // Everything is cleared first, so a missing or unreadable file leaves empty state
            // rather than stale entries.
            snoozed.Clear(); snoozeSchedule.Clear(); delivered.Clear();
            try
            {
                var state = Client.Json.Deserialize<ReminderState>(File.ReadAllText(AgendaFile() + ".reminders"));
                foreach (var item in state.sent)
                    if (item.Value.ToLocalTime() > DateTime.Now) delivered[item.Key] = item.Value.ToLocalTime();
                foreach (var item in state.later)
                {
                    // The id ends at the first '/'; the rest is the schedule string built by
                    // Schedule.
                    int separator = item.Key.IndexOf('/');
                    long id = long.Parse(item.Key.Substring(0, separator));
                    // Snoozes that came due up to ten minutes ago are kept; older ones are
                    // dropped.
                    if (item.Value.ToLocalTime() >= DateTime.Now.AddMinutes(-10))
                    {
                        snoozed[id] = item.Value.ToLocalTime();
                        snoozeSchedule[id] = item.Key.Substring(separator + 1);
                    }
                }
            }
            catch (Exception) { }
        }
        private void ReconcileReminders()
        {
            foreach (long id in snoozed.Keys.ToArray())
            {
                var entry = events.Find(e => e.id == id && !e.done);
                // A snooze is dropped when its event is gone, done, or rescheduled, and each
                // removal is saved immediately.
                if (entry == null || Schedule(entry) != snoozeSchedule[id]) { snoozed.Remove(id); snoozeSchedule.Remove(id); SaveReminderState(); }
            }
            if (reminderWindow != null)
            {
                // A shown reminder stays only while its event is open, has a start time and a
                // positive reminder, and is already due. A 09:30 start with a 15 minute reminder
                // is due from 09:15.
                displayedReminders.RemoveAll(id => !events.Any(e =>
                    e.id == id && !e.done && e.reminder > 0 && !string.IsNullOrEmpty(e.start) &&
                    DateTime.ParseExact(e.date + " " + e.start, "yyyy-MM-dd HH:mm", null)
                        .AddMinutes(-e.reminder) <= DateTime.Now));
                // The reminder window is redrawn from the pruned list.
                ShowReminders(new Entry[0]);
            }
        }
        private void CancelReminderWindows()
        {
            // The list is emptied before the window closes.
            displayedReminders.Clear();
            reminderWindow?.Close();
        }
    }
}
