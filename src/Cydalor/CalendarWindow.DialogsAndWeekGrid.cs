/*
 * Implements the calendar window's dialogs and its draggable week grid: a term timetable preview,
 * a today board, account security, quick capture with server-side parsing, templates, work-hour
 * settings, move/delay/copy shortcuts, an update check and a reminder self-check. Dialogs are
 * built from shared helpers such as BuildDialog, Label, Btn, SoftAction, Toast and FormError. Each
 * async path first copies `client` into a local `owner`. After every await it calls CurrentAccount
 * or Ready before touching the UI, so a reply meant for a signed-out or switched account is
 * dropped. Successful writes usually reset HttpCache, then redraw through RefreshCalendarView,
 * Pull or RenderWeek and call ApplyUndo so undo state follows the server. The week grid draws 48
 * pixels per hour and holds times as minutes since midnight, converted by Minutes, ClockText and
 * WeekSelection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Cydalor
{
    public partial class CalendarWindow : Window
    {
        /// <summary>
        /// Returns a teaching-week label for dt, or an empty string when content is masked, no
        /// semester is loaded, semester.start does not parse, dt falls before the start, or the
        /// week number passes semester.weeks.
        /// </summary>
        string TeachingWeek(DateTime dt)
        {
            DateTime first;
            if (cfg.masked || semester == null || !DateTime.TryParse(semester.start, out first) || dt.Date < first) return "";
            // Weeks count in 7-day blocks from the start date itself, using integer division: 15
            // days after the start gives 15 / 7 + 1 = 3, so week 3. Days 0 to 6 are week 1.
            var week = (dt.Date - first).Days / 7 + 1;
            return week <= semester.weeks ? $"第{week}教学周" : "";
        }

        /// <summary>
        /// Opens the term timetable dialog for a start date, a week count, pasted course lines and
        /// a reminder choice. Its preview action parses the lines and shows a summary of the resulting
        /// dates through FormError; its second action runs the term import (RunImport).
        /// </summary>
        void School()
        {
            if (cfg.masked || !Ready()) return;
            owner = client;
            var panel = new StackPanel();
            termWindow = BuildDialog("学期课表", panel, 540);
            termPanel = panel;
            // With no semester loaded, the start field defaults to `day`, the date the window is
            // showing.
            first = semester == null ? day : DateTime.Parse(semester.start);
            // The DateField callback writes into the captured `first`, so the preview button
            // always parses against the latest pick.
            Label(panel, "开学日期  ·  所在周的周一为第一周起点", DateField(first, value => first = value));
            // Defaults to 16 weeks when no semester exists, otherwise shows the stored count.
            count = new TextBox { Text = semester == null ? "16" : semester.weeks.ToString() };
            Label(panel, "学期周数  ·  1 至 52", count);
            lines = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinLines = 3, MaxLines = 7, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Label(panel, "每行一门，可粘贴表格  ·  课程  星期  时间  周次  地点（选填）", lines);
            panel.Children.Add(Text("数据结构 周二 10:15-11:40 2-16双 天璇楼201\n周次也可写 1-16、1-15单、1,3,5-8", 13, "#526F70", false));
            reminder = new ComboBox { ItemsSource = new[] { "不提醒", "提前 5 分钟", "提前 15 分钟", "提前 30 分钟" }, SelectedIndex = 0 };
            Label(panel, "课程提醒  ·  请在设置中开启本机提醒", reminder);
            var preview = Btn("预览上课日期", delegate
            {
                var counted = 0;
                // Rejects a week count that is not an integer or lies outside 1 to 52, and stops
                // before any parsing.
                if (!int.TryParse(count.Text, out counted) || counted < 1 || counted > 52) { FormError("学期周数应为 1 至 52。", null); return; }
                // ParseCourseRows turns each pasted line into a row with a name, an error flag and
                // a `due` array of date strings, anchored on the chosen start date.
                var rows = ParseCourseRows(lines.Text, first);
                // Any row flagged as an error, or any due date that DateTime cannot parse, blocks
                // the whole preview.
                if (rows.Any(x => x.error) || rows.Any(x => x.due.Any(date => !DateTime.TryParse(date, out var _)))) { FormError("课表有格式需要修正。", null); return; }
                // Shows up to three courses, each with its session count and first date taken from
                // due[0].
                var sample = string.Join("\n", rows.Take(3).Select(x => $"{x.name}  共 {x.due.Length} 次  第一次 {x.due[0]}"));
                // With no rows, shows a "nothing to save" message instead. With more than three,
                // adds a count of the rest: 5 rows give "另有 2 门课程".
                FormError((sample.Length == 0 ? "没有可保存的课程。" : sample) + (rows.Count > 3 ? "\n另有 " + (rows.Count - 3) + " 门课程。" : ""), null);
            });
            AccentButton(preview);
            panel.Children.Add(preview);
            panel.Children.Add(Btn("生成课表并核对", RunImport));
            termWindow.ShowDialog();
        }

        /// <summary>
        /// Opens a board listing today's entries. It loads after first render, reloads every minute
        /// while visible, and rebuilds after each checkbox toggle or press of the refresh action.
        /// </summary>
        void TodayBoard()
        {
            if (cfg.masked || !Ready()) return;
            var owner = client;
            var panel = new StackPanel();
            var w = BuildDialog("今日工作台", panel, 445);
            var info = Text("正在读取日程…", 14, "#245A57", true);
            info.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(info);
            var body = new StackPanel();
            panel.Children.Add(body);
            // `busy` stops overlapping reloads, such as a timer tick arriving while a manual
            // refresh is still awaiting Pull.
            var busy = false;
            // Declared as null first so the lambda can refer to itself from the checkbox
            // continuation below.
            Action refresh = null;
            refresh = async delegate
            {
                if (busy) return;
                busy = true;
                try
                {
                    // Pull reloads `events` from the server before filtering, so the board
                    // reflects the latest data.
                    await Pull();
                    // Stops if the account changed during the await or the board is no
                    // longer visible.
                    if (!Ready(owner) || !w.IsVisible) return;
                    var today = DateTime.Today;
                    // Keeps entries dated today and sorts them by start time. Untimed entries use
                    // "99:99", which sorts after every zero-padded HH:mm value under string
                    // ordering.
                    var items = events.Where(x => x.date == today.ToString("yyyy-MM-dd")).OrderBy(x => string.IsNullOrEmpty(x.start) ? "99:99" : x.start).ToList();
                    // Because the list is already sorted by start, the first unfinished timed
                    // entry at or after now is the next one due.
                    var next = items.Where(x => !x.done && !string.IsNullOrEmpty(x.start)).FirstOrDefault(x => DateTime.ParseExact(x.date + " " + x.start, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) >= DateTime.Now);
                    // The summary gives the total, the done count and, when there is one, the next
                    // entry's start time and title.
                    info.Text = items.Count == 0 ? "今天暂无日程" : "今天 " + items.Count + " 项，完成 " + items.Count(x => x.done) + " 项" + (next == null ? "" : "\n下一项 " + next.start + "  " + next.title);
                    body.Children.Clear();
                    // At most five rows are drawn. The rest are counted below.
                    foreach (var item in items.Take(5))
                    {
                        var row = Row(); body.Children.Add(row);
                        // Course entries show their state but cannot be toggled from here.
                        var check = new CheckBox { IsChecked = item.done, IsEnabled = !item.isCourse, VerticalAlignment = VerticalAlignment.Center };
                        check.Click += delegate
                        {
                            // Reads the requested state, then puts the box back to item.done. The
                            // box only changes when a later refresh rebuilds it from server data.
                            var target = check.IsChecked == true;
                            check.IsChecked = item.done;
                            // The continuation runs on the dispatcher. If the dialog closed but
                            // the account is unchanged, it still refreshes. On success it calls
                            // Prepare and refreshes. On failure it toasts FailureMessage, reading
                            // task.Result only when the task did not fault.
                            completion.SetCompletion(ApiClient.EntryRequest(owner, item), target).ContinueWith(task => Dispatcher.Invoke(delegate { if (!Ready(owner) || !IsOpen(w)) { if (Ready(owner)) refresh(); return; } if (!task.IsFaulted && task.Result.IsSuccessStatusCode) { Prepare(); refresh(); } else Toast(FailureMessage("保存失败", task.IsFaulted ? null : task.Result, AfterChange)); }));
                        };
                        row.Children.Add(check);
                        var label = Text(CaptureLabel(item), 13.5, "#243E35", false);
                        label.TextWrapping = TextWrapping.Wrap;
                        row.Children.Add(label);
                        // handleClick is true, so single clicks on the label are marked handled
                        // and are not passed to ancestor elements.
                        BindEntryActions(label, item, true);
                    }
                    // Points the user to the week view for entries beyond the first five.
                    if (items.Count > 5) body.Children.Add(Text("还有 " + (items.Count - 5) + " 项，可打开周历查看。", 12, "#6F8280", false));
                }
                catch { if (Ready(owner) && IsOpen(w)) info.Text = "读取失败，请稍后刷新"; }
                finally { busy = false; }
            };
            var toolbar = Row();
            panel.Children.Add(toolbar);
            toolbar.Children.Add(SoftAction("刷新", refresh));
            // Closes the board before opening quick capture for today, so only one of the two
            // dialogs is up at a time.
            toolbar.Children.Add(SoftAction("速记", delegate { Close(w); CaptureLine(DateTime.Today); }, "速记中输入「今天找 30 分钟读书」"));
            var pin = new CheckBox { Content = "置顶", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            // Sets Topmost on the main calendar window, not on the board dialog.
            pin.Click += delegate { Topmost = pin.IsChecked == true; };
            toolbar.Children.Add(pin);
            // A one-minute timer keeps the "next" line and the done counts current. The tick
            // handler skips refresh when the dialog is hidden.
            var tick = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            tick.Tick += delegate { if (w.IsVisible) refresh(); };
            // The first load waits for ContentRendered so the loading text is on screen before the
            // network call starts.
            w.ContentRendered += delegate { refresh(); tick.Start(); };
            // Stops the timer when the dialog closes so it does not keep calling refresh.
            w.Closed += delegate { tick.Stop(); };
            w.ShowDialog();
        }

        /// <summary>
        /// Shows account-security cards filled from GET /api/v1/auth/security: email binding,
        /// recovery codes, two-step verification and signing out this device.
        /// </summary>
        void SecurityCenter()
        {
            if (!Ready() || cfg.masked) return;
            var owner = client;
            var panel = new StackPanel();
            var w = BuildDialog("账户安全", panel, 490);
            var body = new StackPanel();
            panel.Children.Add(body);
            // Typed as Func<object, Task> so follow-up dialogs can call refresh(null) as their
            // completion callback.
            Func<object, Task> refresh = null;
            refresh = async delegate
            {
                // Clears the body and shows a loading line before each fetch, so a reload never
                // shows stale cards during the request.
                body.Children.Clear();
                body.Children.Add(Text("正在读取安全状态…", 14, "#526F70", false));
                try
                {
                    // Any failure while fetching or deserializing falls to the catch, which shows
                    // a retry message only if the account and dialog are still current.
                    var status = await JsonValue<SecurityStatus>(await owner.GetAsync("/api/v1/auth/security"));
                    body.Children.Clear();
                    // Local helper for one card: a title with a "未开启" suffix and warm colour when
                    // `enabled` is false, a wrapped detail line, then the given action element.
                    Action<string, string, FrameworkElement, bool> panelRow = delegate(string title, string detail, FrameworkElement action, bool enabled)
                    {
                        var card = DetailCard();
                        // DetailCard returns the inner panel. Its parent Border is what gets added
                        // to the body, so the card keeps its frame.
                        body.Children.Add(card.Parent as Border);
                        card.Children.Add(Text(title + (enabled ? "" : "  未开启"), 13, enabled ? "#315551" : "#A57855", true));
                        var text = Text(detail, 12.5, "#6F8280", false); text.TextWrapping = TextWrapping.Wrap; text.Margin = new Thickness(0, 4, 0, 10); card.Children.Add(text);
                        card.Children.Add(action);
                    };
                    // The button reads "bind" when no email is stored and "change" otherwise. It
                    // closes this dialog before opening MailPanel.
                    panelRow("邮箱绑定", status.email, SoftAction(string.IsNullOrEmpty(status.email) ? "绑定邮箱" : "更换", delegate { Close(w); MailPanel(status.email, delegate { refresh(null); }); }), !string.IsNullOrEmpty(status.email));
                    // The card counts as enabled only when at least one unused recovery code
                    // remains.
                    panelRow("恢复码", "已有 " + status.recoveryCodes + " 个未使用恢复码。登录密码不会展示。", SoftAction("重新生成", delegate { Close(w); RegenerateRecovery(); }), status.recoveryCodes > 0);
                    var mfaActions = new WrapPanel();
                    // With two-step already on, the action regenerates the authenticator.
                    // Otherwise it creates one. Both close this dialog and pass refresh as the
                    // completion callback.
                    mfaActions.Children.Add(SoftAction(status.mfa ? "重新生成验证器" : "生成验证器", delegate { Close(w); StartTotp(status.mfa, delegate { refresh(null); }); }));
                    // The email route for enabling two-step is offered only while two-step is off.
                    if (!status.mfa) mfaActions.Children.Add(SoftAction("邮箱启用", delegate { Close(w); EmailRecovery(status.email, delegate { refresh(null); }); }));
                    panelRow("两步验证", status.mfa ? "已启用。新设备登录需要动态验证码。" : "启用后，新设备除了密码外还需要验证码。", mfaActions, status.mfa);
                    panelRow("设备记录", "最近有记录的设备会显示在这里。退出登录后，该设备需要重新验证身份。", SoftAction("退出本机登录", async delegate
                    {
                        // Nothing happens unless the user confirms with OK.
                        if (System.Windows.MessageBox.Show(w, "退出后需要输入密码重新登录。", "退出登录", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.OK) return;
                        // Signs out on the server before clearing local credentials.
                        await owner.PostAsync("/api/v1/auth/logout");
                        if (!Ready(owner) || !IsOpen(w)) return;
                        // Clears the token on the captured owner. The saved config token is
                        // cleared only if that owner is still the active client.
                        owner.Token = "";
                        if (client == owner) cfg.token = "";
                        // Drops cached responses so nothing from the signed-out session is reused.
                        HttpCache.Reset();
                        Close(w);
                        // Account opens the sign-in flow after this dialog closes.
                        Account();
                    }), true);
                }
                catch { if (Ready(owner) && IsOpen(w)) { body.Children.Clear(); body.Children.Add(Text("读取失败，请重试。", 13, "#822F2A", false)); } }
            };
            // The first load runs once the dialog has rendered.
            w.ContentRendered += delegate { refresh(null); };
            w.ShowDialog();
        }

        /// <summary>
        /// Opens the quick-capture dialog. Typed text is sent to the server parser after a short
        /// pause, and the result is previewed as warnings, review choices and a save label. Saving
        /// takes one of three routes: a plain save, a conflict path that extends existing entries,
        /// or a forced batch save that ignores conflicts.
        /// </summary>
        void CaptureLine(DateTime baseDate)
        {
            // Only one capture window is allowed. A second call brings the open one to the front.
            if (captureWindow != null) { captureWindow.Activate(); return; }
            if (cfg.masked) { System.Windows.MessageBox.Show("请先恢复日程内容显示。", "速记"); return; }
            if (ActivateExistingDialog() || !Ready()) return;
            // Remembers which window had focus so it can be brought back after this dialog closes.
            var previousForeground = DesktopHost.GetForegroundWindow();
            var owner = client;
            var panel = new StackPanel();
            var w = BuildDialog("速记", panel, 450);
            // Registers the dialog so later calls can find it. The Closed handler clears it again.
            captureWindow = w;
            w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var input = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinLines = 2, MaxLines = 5, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontSize = 17 };
            Label(panel, "写日程，或粘贴腾讯会议邀请", input);
            var previewText = Text("例如：每天9点站会，共5次；每月15日对账，共6次\n也可输入「这周找 90 分钟看论文」", 14, "#315D61", false);
            previewText.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(previewText);
            var options = new StackPanel();
            panel.Children.Add(options);
            var actions = Row();
            panel.Children.Add(actions);
            // One GUID per dialog, sent with every parse and save request from this capture
            // session.
            var key = Guid.NewGuid().ToString("N");
            var minutes = 0;
            // `sequence` rises on every text change and is sent with each parse, so requests for
            // the same key can be told apart.
            var sequence = 0;
            var extend = false;
            // Posts the text to the parser. A non-success status becomes a result holding one
            // warning, so the preview still shows something instead of throwing.
            Func<string, Task<CaptureResult>> parse = delegate (string value) { return owner.PostAsync(CapturePath, CaptureJson(value, key, sequence, minutes, extend, baseDate)).ContinueWith(task => task.Result.IsSuccessStatusCode ? JsonValue<CaptureResult>(task.Result).Result : new CaptureResult { warnings = new[] { "无法识别这段内容" }, entries = new Entry[0] }); };
            Button save = null;
            Action reload = null;
            var notice = "";
            var picks = new List<CheckBox>();
            // Holds the most recent parse result. The save handler and the candidate buttons work
            // from it.
            CaptureResult reviewed = null;
            // Rebuilds the warning and review area from a result and sets the save button's label.
            Action<CaptureResult> display = null; display = delegate (CaptureResult result)
            {
                // Saves the indices of checked review boxes before clearing them, so a rebuild
                // keeps the user's picks.
                var selected = new HashSet<int>(picks.Where(x => x.IsChecked == true).Select(x => int.Parse((string)x.Tag)));
                picks.Clear(); options.Children.Clear();
                foreach (var warning in result.warnings ?? new string[0])
                {
                    // Two known warning codes get fixed wording. Any other warning is shown as
                    // sent. Every warning gets the same hint about writing clearer times.
                    var label = Text((warning == "ending_date_assumed" ? "结束日期是检测到的内容，仍可修改。" : warning == "outside_term" ? "部分日期不在当前最新学期，保存后将超出上限。" : warning) + "\n如果时间不对，请写上午 十点或 14:30；晚间活动可写晚上 十点。", 13.5, "#873F35", false);
                    label.TextWrapping = TextWrapping.Wrap;
                    options.Children.Add(label);
                }
                foreach (var item in result.reviewItems ?? new Entry[0])
                {
                    var row = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
                    // The box's Tag holds the review item's index as text. Both the rebuild and
                    // the save filter compare against it.
                    var check = new CheckBox { Content = item.title + "  " + item.TimeLabel, IsChecked = selected.Contains(item.index), Tag = item.index.ToString(), FontWeight = FontWeights.SemiBold };
                    picks.Add(check);
                    row.Children.Add(check);
                    foreach (var candidate in item.candidates ?? new Entry[0])
                    {
                        // Each candidate time is shown on a copy carrying the review item's title
                        // and reminder, so the label matches what would be saved.
                        var copy = new Entry(); copy.ApplyCopy(candidate); copy.title = item.title; copy.remind = item.remind ?? copy.remind;
                        row.Children.Add(Text("本机时区 " + CaptureLabel(copy), 12.5, candidate.valid == false ? "#A5332F" : "#526F70", false));
                        // Candidates marked invalid are listed in red with no button to use them.
                        if (candidate.valid == false) continue;
                        var useButton = SoftAction("使用 " + candidate.timeZone, delegate
                        {
                            // Using a candidate writes its date and times into the review item
                            // held inside `reviewed`, then redraws from `reviewed`, so the choice
                            // survives later rebuilds.
                            item.date = candidate.date; item.start = candidate.start; item.end = candidate.end; item.remind = copy.remind;
                            display(reviewed);
                        });
                        row.Children.Add(useButton);
                    }
                    options.Children.Add(row);
                }
                // Label order: review items give "add selected", then any conflict gives "save
                // anyway", then an entry whose Action is "copy" (preferring one with a digest)
                // gives "confirm copy", otherwise plain "save".
                save.Content = result.reviewItems != null ? "添加所选\u3000↵" : result.conflicts != null && result.conflicts.Length > 0 ? "仍然保存\u3000↵" : (result.entries.FirstOrDefault(x => x.digest != null) ?? result.entries.FirstOrDefault())?.Action == "copy" ? "确认复制\u3000↵" : "保存\u3000↵";
            };
            // Parsing waits until typing pauses for 230 ms. Each text change restarts the timer.
            var debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(230) };
            debounce.Tick += async delegate
            {
                debounce.Stop();
                // Trailing ASCII spaces, ideographic spaces, newlines and tabs are ignored, both
                // for the emptiness check and for the staleness check after the await.
                var text = input.Text.TrimEnd(' ', '\u3000', '\n', '\r', '\t');
                // Empty input resets the preview, clears `reviewed` and disables save without
                // calling the server.
                if (string.IsNullOrWhiteSpace(text)) { reviewed = null; options.Children.Clear(); save.IsEnabled = false; previewText.Text = "例如：每天9点站会，共5次；每月15日对账，共6次\n也可输入「这周找 90 分钟看论文」"; return; }
                // A request that fails to reach the server shows why in the hint line. A reply
                // without an entries array is read as one with none.
                CaptureResult parsed; try { parsed = await parse(text); } catch (Exception err) { previewText.Text = ApiClient.HumanizeError(err.GetBaseException()); return; }
                parsed.entries = parsed.entries ?? new Entry[0];
                // Throws away the reply if the dialog closed or the text changed while the request
                // was in flight, so an older parse never overwrites a newer one.
                if (!w.IsVisible || input.Text.TrimEnd(' ', '\u3000', '\n', '\r', '\t') != text) return;
                reviewed = parsed;
                // Save is enabled only when the parse produced entries, a digest or at least one
                // review item.
                save.IsEnabled = parsed.entries != null && parsed.entries.Length > 0 || parsed.digest != null || parsed.reviewItems != null && parsed.reviewItems.Length > 0;
                previewText.Text = "正在整理";
                display(parsed);
            };
            reload = delegate { debounce.Stop(); debounce.Start(); };
            // The sequence counter rises before the debounce restarts, so the next parse carries
            // the newer number.
            input.TextChanged += delegate { sequence++; reload(); };
            // IsCancel lets Esc close the dialog.
            var cancel = Btn("取消", w.Close); cancel.IsCancel = true; actions.Children.Add(cancel);
            save = Btn("保存\u3000↵", async delegate
            {
                // A conflict notice shown by an earlier click is cleared first, and the button
                // stays disabled until the finally block below.
                if (notice.Length > 0) { options.Children.Clear(); save.IsEnabled = false; notice = ""; }
                var current = reviewed;
                // When there are review items, saves a copy that keeps only the items whose box is
                // checked, along with the serial, entries, expected count, conflicts, digest, key,
                // cross and reminder data.
                if (reviewed != null && reviewed.reviewItems != null) current = new CaptureResult { serial = reviewed.serial, entries = reviewed.entries, reviewItems = reviewed.reviewItems.Where(x => picks.Any(box => box.IsChecked == true && (string)box.Tag == x.index.ToString())).ToArray(), cross = reviewed.cross, reminder = reviewed.reminder, remind = reviewed.remind, expectedCount = reviewed.expectedCount, conflicts = reviewed.conflicts, digest = reviewed.digest, key = reviewed.key };
                if (current == null || current.entries.Length == 0 && (current.digest == null || current.entries.Length > 0) && (current.reviewItems == null || current.reviewItems.Length == 0)) { FormError("请先输入可识别的内容。", null); return; }
                if (current.digest != null && !current.digest.valid) { FormError("这条复制无法保存，请重新从原记录复制。", null); return; }
                if (current.reviewItems != null && current.reviewItems.Length != current.expectedCount) { FormError("已经取消的提取结果不会保存。", null); return; }
                var conflicts = current.conflicts ?? new ConflictPair[0];
                // When conflicts exist and the trimmed input differs from the reviewed serial,
                // this click only explains the overlap. The save continues only while the input is
                // unchanged.
                if (conflicts.Length > 0 && input.Text.Trim() != reviewed.serial)
                {
                    // Lists at most three distinct conflicting item numbers, such as "第 1、3 项".
                    notice = "第 " + string.Join("、", conflicts.Select(x => x.index).Distinct().Take(3).ToArray()) + " 项与现有日程时间重叠。请明确保存链接、延长至无空当或扩大范围；输入未变化时才可继续。";
                    save.IsEnabled = false;
                    display(current);
                    FormError(notice, null);
                    return;
                }
                // Disabled during the save. The finally block turns it back on if the dialog is
                // still open.
                save.IsEnabled = false;
                try
                {
                    // With no conflicts (the plain save has no other request), or when the input
                    // no longer matches the confirmed serial, the text is posted again with
                    // expectedSerial and confirmReview appended to the CaptureJson text. 412
                    // Precondition Failed means the content changed on the server side. On
                    // success, both `current` and `reviewed` are replaced with the new result.
                    if (conflicts.Length == 0 || input.Text.Trim() != current.serial) { sequence++; var response = await owner.PostAsync(CapturePath, CaptureJson(input.Text, key, sequence, minutes, extend, baseDate).TrimEnd('}') + ",\"expectedSerial\":" + SmallJson.Escape(current.serial) + ",\"confirmReview\":true}"); if (!CurrentAccount(owner) || !IsOpen(w)) return; if (!response.IsSuccessStatusCode) { FormError((response.StatusCode == System.Net.HttpStatusCode.PreconditionFailed ? "内容已变化，请重新确认。" : await ApiClient.CurrentError(response)) ?? "保存失败", null); return; } current = await JsonValue<CaptureResult>(response); reviewed = current; }
                    // Extend path: each conflicting existing entry has its end moved to meet the
                    // new one. Every change is recorded so a failure can post the saved versions
                    // to the import endpoint with a one-off serial as a rollback. If the rollback
                    // succeeds, the error is rethrown; if not, the user is asked to save a link
                    // instead.
                    if (conflicts.Length > 0 && extend)
                    {
                        var adjusted = false; var changes = new List<object>();
                        try
                        {
                            // Only save-start and save-end pairs with a positive conflict span are
                            // adjusted.
                            foreach (var pair in conflicts.Where(x => (x.action == "save-start" || x.action == "save-end") && x.conflictStart < x.conflictEnd))
                            {
                                // Uses the loaded copy of the entry if there is one, otherwise
                                // fetches it by id.
                                var item = events.FirstOrDefault(x => x.id == pair.entryId) ?? await JsonValue<Entry>(await owner.GetAsync("/api/v1/entries/" + pair.entryId + "?" + ApiClient.InstanceQuery(owner)));
                                // The entry's version, start and end before the change are
                                // recorded first as the restore record for rollback.
                                if (!CurrentAccount(owner) || !IsOpen(w)) return; var restore = item.version > 0 ? new { id = item.id, version = item.version, start = item.start, end = item.end } : null; if (restore != null) changes.Add(restore);
                                // For save-start the existing entry's end moves to the conflict's
                                // end. For save-end it moves to the conflict's start. Date and
                                // time are taken from the same DateTime.
                                var saveStart = pair.action == "save-start"; var nextDate = saveStart ? pair.conflictEnd.Date : pair.conflictStart.Date; var nextTime = saveStart ? pair.conflictEnd.ToString("HH:mm") : pair.conflictStart.ToString("HH:mm");
                                // Patches only when the end actually changes. A failed patch
                                // throws so the catch can roll back earlier changes.
                                if (item.endDate != nextDate.ToString("yyyy-MM-dd") || item.end != nextTime) { item.endDate = nextDate.ToString("yyyy-MM-dd"); item.end = nextTime; var response = await item.PatchAsync(owner); if (!CurrentAccount(owner) || !IsOpen(w)) return; if (!response.IsSuccessStatusCode) throw new InvalidOperationException(await ApiClient.CurrentError(response)); changes.Add(new { id = item.id, version = item.version, start = item.start, end = item.end }); adjusted = true; }
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception err) { if (changes.Count > 0 && Ready(owner) && IsOpen(w)) { var rollback = await owner.PostAsync("/api/v1/entries/import", SmallJson.Stringify(new { serial = "conflict-rollback-" + DateTime.UtcNow.Ticks, changes = changes.ToArray() })); if (!CurrentAccount(owner) || !IsOpen(w)) return; if (rollback.IsSuccessStatusCode) changes.Clear(); } if (changes.Count > 0) FormError("无法扩大原日程，方案可以保留。\n" + ApiClient.HumanizeError(err) + "\n请稍后重试一次；若仍失败，请把扩大日程改为保存链接。", null); else throw; return; }
                        // After any adjustment, waits about three seconds, then cancels the save
                        // if the account or dialog is gone.
                        if (adjusted) { var countdown = 0; w.Closing += delegate (object s, System.ComponentModel.CancelEventArgs e) { if (w.DialogResult == true) countdown = 3000; }; while (!IsOpen(w) && countdown-- > 0) await Task.Delay(1); await Task.Delay(3000); if (!Ready(owner) || !IsOpen(w)) throw new OperationCanceledException(); }
                    }
                    // Force path: without extend, the parsed entries are saved as one batch marked
                    // ignoreConflicts.
                    if (conflicts.Length > 0 && !extend)
                    {
                        // The trimmed input is sent as the serial only when it is exactly 10
                        // characters long.
                        var serial = input.Text.Trim().Length == 10 ? input.Text.Trim() : null;
                        if (serial == null && current.cross == null) current.serial = input.Text.Trim();
                        // `items` joins entries and series, with null treated as empty.
                        // confirmReview is set when the result came from review picks.
                        var request = new SaveRequest { action = current.action, mode = "batch", serial = serial, cross = current.cross, batch = new ForceBatch { ignoreConflicts = true, key = current.key, entries = current.entries, series = current.series, reminder = current.reminder, remind = current.remind, expectedSerial = current.serial }, movedId = current.movedId, target = current.target, moveId = current.moveId, moveVersion = current.moveVersion, moveFollowing = current.moveFollowing, series = current.series, item = current.item, following = current.following, key = current.key, items = (current.entries ?? new Entry[0]).Concat(current.series ?? new Entry[0]).ToArray(), reminder = current.reminder, remind = current.remind, confirmReview = current.reviewItems != null };
                        var response = await owner.PatchAsync("/api/v1/entries/calendar/save", request.ToJson());
                        // Waits 280 ms before checking that the account and dialog are still
                        // current.
                        await Task.Delay(280);
                        if (!CurrentAccount(owner) || !IsOpen(w)) return;
                        if (!response.IsSuccessStatusCode) { FormError(await ApiClient.CurrentError(response) ?? "保存失败", null); return; }
                        var force = await JsonValue<CaptureSave>(response);
                        // If the server still reports conflicts after a forced save, it says the
                        // original entries were left unchanged and the dialog stays open.
                        if ((force.conflicts ?? new ConflictPair[0]).Length > 0) { FormError("选择保存后仍出现冲突，原日程未更改。", null); return; }
                        await RefreshCalendarView(w);
                        await ApplyUndo();
                        // With an undo record, the toast offers undo for 7 seconds. Without one,
                        // it is a plain 2.5-second notice.
                        Toast(force.undo == null ? "已保存" : "已保存 · 可撤销", force.undo == null ? (Action)null : delegate { _ = UndoAction(force.undo.id, force.undo.serial); }, force.undo == null ? 2500 : 7000);
                        Close(w); return;
                    }
                    // Plain path, with no conflicts: refresh the view and undo state, show a short
                    // "saved" line, then close.
                    await RefreshCalendarView(w);
                    await ApplyUndo();
                    var complete = Text("已保存", 17, "#3A6756", true);
                    complete.TextAlignment = TextAlignment.Center;
                    options.Children.Add(complete);
                    await Task.Delay(280);
                    if (!Ready(owner) || !IsOpen(w)) return;
                    Close(w);
                }
                // A save cancelled because the dialog closed or the account changed ends quietly;
                // a request that timed out is shown like any other failure.
                catch (OperationCanceledException) when (!Ready(owner) || !IsOpen(w)) { }
                catch (Exception err) { if (Ready(owner)) FormError(ApiClient.HumanizeError(err), null); }
                finally { if (Ready(owner) && IsOpen(w)) save.IsEnabled = true; }
            });
            // Enter in the text box adds a newline because AcceptsReturn is set, so saving from
            // the keyboard goes through the Ctrl+Enter or Alt+Enter handler below.
            save.IsDefault = true;
            AccentButton(save);
            actions.Children.Add(save);
            input.PreviewKeyDown += delegate (object s, KeyEventArgs e)
            {
                // Raises Click directly, so it runs the same handler as pressing the button.
                if (e.Key == System.Windows.Input.Key.Enter && (Keyboard.Modifiers == ModifierKeys.Control || Keyboard.Modifiers == ModifierKeys.Alt)) { save.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); e.Handled = true; }
            };
            w.ContentRendered += delegate { input.Focus(); };
            // Stops any pending parse and releases the single-instance slot.
            w.Closed += delegate { debounce.Stop(); captureWindow = null; };
            w.ShowDialog();
            // Brings back the window that had focus before, if it still exists and is visible.
            if (previousForeground != IntPtr.Zero && DesktopHost.IsWindowVisible(previousForeground)) DesktopHost.SetForegroundWindow(previousForeground);
        }

        /// <summary>
        /// Builds a one-line summary: date, time label and title, plus " · N 周" when weeks &gt; 1
        /// and " · 提前 N 分钟" when a reminder is set. With weeks 3 and reminder 15 both suffixes
        /// appear.
        /// </summary>
        static string CaptureLabel(Entry item) { return item.date + "  " + item.TimeLabel + "  " + item.title + (item.weeks > 1 ? " · " + item.weeks + " 周" : "") + (item.reminder > 0 ? " · 提前 " + item.reminder + " 分钟" : ""); }


        /// <summary>
        /// Saves the entry as a template after asking for a name. The prompt is prefilled with the
        /// name of an existing template with the same title, or the entry's title.
        /// </summary>
        async void SaveTemplate(Entry item)
        {
            var owner = client;
            try
            {
                // A failing template listing becomes an empty list, so the prompt still opens.
                var listing = await owner.GetAsync("/api/v1/templates"); var templates = listing.IsSuccessStatusCode ? await JsonValue<Template[]>(listing) : new Template[0];
                if (!CurrentAccount(owner)) return;
                var name = Prompt("模板名称", templates.FirstOrDefault(x => x.title == item.title)?.name ?? item.title, alert: false);
                // A null from Prompt means the user cancelled, and nothing is saved.
                if (name == null) return;
                // The duration sent is WeekDuration(item).total.
                await Client.TextOf(await owner.PostAsync("/api/v1/templates/save", SmallJson.Stringify(new { name, title = item.title, note = item.note, duration = WeekDuration(item).total, reminder = item.reminder })));
                if (CurrentAccount(owner)) Toast("模板已保存");
            }
            catch (Exception err) { if (Ready(owner)) Toast(ApiClient.HumanizeError(err), null, 15000); }
        }

        /// <summary>
        /// Lists the saved templates as buttons. Clicking one imports it on `date`, reloads the
        /// calendar and closes the list.
        /// </summary>
        async void Templates(DateTime date)
        {
            var owner = client;
            try
            {
                var templates = await JsonValue<Template[]>(await owner.GetAsync("/api/v1/templates"));
                if (!CurrentAccount(owner)) return;
                // With no templates, shows a hint toast instead of an empty dialog.
                if (templates.Length == 0) { Toast("暂无模板，请在记录日程框输入「@模板名」或右键日程使用"); return; }
                var panel = new StackPanel(); var w = BuildDialog("导入模板", panel, 445);
                Label(panel, "点击模板即可导入当前位置", null);
                foreach (var template in templates)
                    panel.Children.Add(Btn(template.name + "  · " + template.title + "，时长 " + template.duration + " 分钟", async delegate
                    {
                        // Starts from the clicked date with the time of day taken from `day`.
                        var start = new DateTime(date.Year, date.Month, date.Day, day.Hour, day.Minute, 0);
                        // For today, uses now rounded up to the next half hour with seconds and
                        // milliseconds dropped: 10:07 gives (30 − 7) % 30 = 23 minutes, so 10:30.
                        // 10:30 stays 10:30.
                        if (date.Date == DateTime.Today) { start = DateTime.Now; start = start.AddMinutes((30 - start.Minute % 30) % 30).AddSeconds(-start.Second).AddMilliseconds(-start.Millisecond); }
                        // Each import sends a fresh serial.
                        await owner.PostAsync("/api/v1/templates/" + template.id + "/import", SmallJson.Stringify(new { serial = Guid.NewGuid().ToString("N"), start = start.ToString("yyyy-MM-ddTHH:mm:ss") }));
                        if (Ready(owner)) HttpCache.Reset();
                        // Pull is started without awaiting, after the dialog closes.
                        if (Ready(owner)) Close(w); if (Ready(owner)) Pull();
                    }, null));
                w.ShowDialog();
            }
            catch (Exception err) { if (Ready(owner)) Toast(ApiClient.HumanizeError(err), null, 15000); }
        }

        /// <summary>
        /// Edits `current` in place: allowed weekdays, comma-separated time spans and a buffer in
        /// minutes. Returns true only when the values passed validation and were written back.
        /// </summary>
        bool EditSlotHours(Window parent, Client owner, SlotHours current)
        {
            var body = new StackPanel { Margin = new Thickness(20) };
            var dialog = new Window { Owner = parent, Title = "找时间 · 作息", Content = body, Width = 370, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, FontFamily = parent.FontFamily };
            var days = Row();
            Label(body, "允许安排的日期", days);
            // One box per weekday character. Each box's Tag holds that character, and it starts
            // checked when current.dates contains it.
            var checks = "一二三四五六日".Select((name, index) => new CheckBox { Content = "周" + name, Tag = name.ToString(), IsChecked = current.dates.Contains(name), Margin = new Thickness(0, 0, 10, 0) }).ToArray();
            foreach (var check in checks) days.Children.Add(check);
            var hours = new TextBox { Text = current.hours };
            Label(body, "可用时段（逗号分隔，留出午休）", hours);
            // Buffer choices are 0, 10, 15 or 30. The current value is preselected by boxed int
            // equality.
            var gap = new ComboBox { ItemsSource = new[] { 0, 10, 15, 30 }, SelectedItem = current.buffer };
            Label(body, "日程间隔（分钟）", gap);
            var info = Text("", 12, "#873F35", false); info.TextWrapping = TextWrapping.Wrap;
            body.Children.Add(info);
            body.Children.Add(Btn("保存作息", delegate
            {
                // Joins the checked weekday characters in Monday-to-Sunday order into the stored
                // string.
                var selected = string.Concat(checks.Where(x => x.IsChecked == true).Select(x => (string)x.Tag));
                if (selected.Length == 0) { info.Text = "至少选择一个日期"; return; }
                // Each comma-separated span must be two-digit HH:MM-HH:MM after trimming:
                // "08:30-11:30, 13:30-17:30" passes, while "8:30-11:30" fails.
                if (hours.Text.Split(',').Any(span => !Regex.IsMatch(span.Trim(), @"^\d{2}:\d{2}-\d{2}:\d{2}$"))) { info.Text = "时段格式应为 08:30-11:30，多个时段用逗号分隔"; return; }
                // Writes to `current` only after both checks pass. Setting DialogResult closes the
                // dialog with true.
                current.dates = selected; current.hours = hours.Text.Trim(); current.buffer = (int)gap.SelectedItem; dialog.DialogResult = true;
            }, null));
            return dialog.ShowDialog() == true;
        }

        /// <summary>
        /// Makes a visual element act for an entry: tooltip, focus glow, context menu, double-click
        /// or Enter to edit, and Ctrl shortcuts for copy, move and delay.
        /// </summary>
        void BindEntryActions(FrameworkElement view, Entry item, bool handleClick)
        {
            // Skipped while content is masked or when the entry has no positive id yet.
            if (cfg.masked || item.id <= 0) return;
            view.Tag = item; view.Focusable = true; view.Cursor = Cursors.Hand;
            view.ToolTip = item.TimeLabel + "  " + item.title + "\n右键或 Shift+F10 打开菜单，双击或 Enter 编辑";
            var menu = new ContextMenu(); view.ContextMenu = menu;
            Action<string, string, Action> add = delegate (string label, string keys, Action fn)
            {
                var entry = new MenuItem { Header = label, InputGestureText = keys }; entry.Click += delegate { fn(); }; menu.Items.Add(entry);
            };
            add("编辑", "Enter", delegate { Edit(item); });
            // Delaying needs a start time, so menu item 1 (delay) is disabled for untimed entries.
            add("延后 15 分钟", "Ctrl+↓", delegate { EntryAction(item, "delay"); }); (menu.Items[1] as MenuItem).IsEnabled = !string.IsNullOrEmpty(item.start);
            add("移到明天", "Ctrl+→", delegate { EntryAction(item, "move"); });
            add("存为模板", "", delegate { SaveTemplate(item); });
            add("复制到日期…", "Ctrl+D", delegate { EntryAction(item, "copy"); });
            // The join-meeting item appears only when MeetingTarget finds a target for the entry.
            if (MeetingTarget(item) != null) add("加入会议", "", delegate { JoinMeeting(item); });
            // A right-click first gives the element focus, so the glow and keyboard shortcuts
            // follow the entry the menu is for.
            view.PreviewMouseRightButtonDown += delegate (object s, MouseButtonEventArgs e) { view.Focus(); };
            view.GotKeyboardFocus += delegate { view.Effect = new DropShadowEffect { BlurRadius = 5, ShadowDepth = 0, Color = ColorOf("#379DB2") }; };
            view.LostKeyboardFocus += delegate { view.Effect = null; };
            // A double-click opens the editor. With handleClick set, single clicks are also marked
            // handled so ancestor elements do not receive them.
            view.MouseLeftButtonDown += delegate (object s, MouseButtonEventArgs e)
            {
                view.Focus();
                if (e.ClickCount == 2) { e.Handled = true; Edit(item); }
                else if (handleClick) e.Handled = true;
            };
            view.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Shortcuts fire only when the element itself has keyboard focus, not a child of
                // it.
                if (Keyboard.FocusedElement != view) return;
                if (e.Key == System.Windows.Input.Key.Return && Keyboard.Modifiers == ModifierKeys.None) { e.Handled = true; Edit(item); return; }
                // The Apps key or Shift+F10 opens the same menu at the element.
                if (e.Key == System.Windows.Input.Key.Apps || (e.Key == System.Windows.Input.Key.F10 && Keyboard.Modifiers == ModifierKeys.Shift)) { menu.PlacementTarget = view; menu.IsOpen = true; e.Handled = true; return; }
                if (Keyboard.Modifiers == ModifierKeys.Control)
                {
                    // Ctrl+D copies, Ctrl+Right moves and Ctrl+Down delays, matching the gesture
                    // text in the menu.
                    var action = e.Key == System.Windows.Input.Key.D ? "copy" : e.Key == System.Windows.Input.Key.Right ? "move" : e.Key == System.Windows.Input.Key.Down ? "delay" : null;
                    if (action != null) { e.Handled = true; EntryAction(item, action); }
                }
            };
        }

        /// <summary>
        /// True only when `owner` is still the active client on the same server with the same
        /// token, and that token equals the one saved in config. False if either client is null.
        /// </summary>
        bool CurrentAccount(Client owner) { return client != null && owner != null && owner.Server == client.Server && owner.Token == client.Token && owner.Token == cfg.Token(); }

        /// <summary>
        /// Undoes the server's most recent action. It beeps when there is nothing to undo, when not
        /// ready, or in preview mode.
        /// </summary>
        async void UndoShortcut()
        {
            var owner = client;
            if (!Ready(owner) || preview) { SystemSounds.Beep.Play(); return; }
            try
            {
                var response = await owner.GetAsync("/api/v1/undo");
                if (!CurrentAccount(owner)) return;
                if (!response.IsSuccessStatusCode) { SystemSounds.Beep.Play(); return; }
                // The action's id and serial are passed to UndoAction. Its label, if any, is added
                // to the toast.
                var action = await JsonValue<UndoAction>(response);
                if (!CurrentAccount(owner)) return;
                if (await UndoAction(action.id, action.serial) && CurrentAccount(owner)) Toast("撤销" + (action.label ?? ""));
                else if (CurrentAccount(owner)) SystemSounds.Beep.Play();
            }
            catch (Exception err) { if (Ready(owner)) { SystemSounds.Beep.Play(); Toast(ApiClient.HumanizeError(err), null, 15000); } }
        }

        /// <summary>
        /// Runs a copy or move for an entry. Copy asks for a target date and posts to the entry's
        /// copy endpoint. Move and delay PATCH the calendar save endpoint with the entry's version.
        /// </summary>
        async Task<bool> ApplyShortcut(Window w, Entry item, string action, DateTime dest, bool following, string key)
        {
            var owner = client;
            if (!CurrentAccount(owner) || !IsOpen(w) || item == null) { Toast("没有选中日程"); return false; }
            if (action == "copy")
            {
                // The target date starts at the entry's own date.
                var panel = new StackPanel { Margin = new Thickness(20) }; var copyDate = DateTime.ParseExact(item.date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                panel.Children.Add(Text("选择要复制到的日期", 13, "#526F70", false)); panel.Children.Add(new Border { Margin = new Thickness(0, 4, 0, 12), Child = DateField(copyDate, delegate (DateTime value) { copyDate = value; }) });
                var dialog = new Window { Owner = w, Title = "复制到", Content = panel, Width = 340, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, FontFamily = w.FontFamily };
                Action copyClick = async delegate
                {
                    var payload = new CopyPayload { target = copyDate, key = key };
                    // A refused or failed copy shows why and leaves the picker open.
                    try { await Client.TextOf(await owner.PostAsync("/api/v1/entries/" + item.id + "/copy", payload.ToJson())); }
                    catch (Exception err) { if (CurrentAccount(owner)) FormError(ApiClient.HumanizeError(err), null); return; }
                    // Setting DialogResult closes the picker with true, which is what lets the
                    // method report success.
                    if (CurrentAccount(owner)) dialog.DialogResult = true;
                };
                panel.Children.Add(Btn("复制", copyClick, null));
                if (dialog.ShowDialog() != true || !CurrentAccount(owner)) return false;
                Toast("已复制");
                await RefreshCalendarView(w);
                await ApplyUndo();
                return true;
            }
            // moveVersion carries the entry's known version. moveFollowing applies only to moves.
            var body = SmallJson.Stringify(new
            {
                action,
                movedId = action == "move" ? item.id : 0,
                key,
                target = dest.ToString("yyyy-MM-dd"),
                moveId = item.id,
                moveVersion = item.version,
                moveFollowing = action == "move" && following
            });
            var response = await owner.PatchAsync("/api/v1/entries/calendar/save", body);
            if (!CurrentAccount(owner) || !IsOpen(w)) return false;
            if (!response.IsSuccessStatusCode)
            {
                // 412 Precondition Failed means the entry changed since it was loaded. Otherwise
                // the server's error text is shown, with a generic retry message as fallback. Pull
                // then reloads the entries.
                Toast(FailureMessage((response.StatusCode == System.Net.HttpStatusCode.PreconditionFailed ? "期间有改动，已取消。" : null) ?? await ApiClient.CurrentError(response) ?? "保存失败，请重试。", response, () => false), null, 7000);
                await Pull();
                return false;
            }
            // Mirrors the server change locally: new date and version plus one, so the next
            // request sends the matching version.
            item.date = dest.ToString("yyyy-MM-dd");
            item.version++;
            // A move closes the dialog. Other actions redraw the view and leave it open.
            if (action == "move") w.Close();
            else await RefreshCalendarView(w);
            await ApplyUndo();
            return true;
        }

        /// <summary>
        /// Opens a small dialog for delay or move. Copy goes straight to ApplyShortcut's own date
        /// picker.
        /// </summary>
        async void EntryAction(Entry item, string action)
        {
            var owner = client;
            try
            {
                var panel = new StackPanel { Margin = new Thickness(20) };
                var following = false;
                // `accepting` ignores repeat clicks while a request is running and is reset in
                // each finally.
                var accepting = true;
                var w = new Window { Owner = this, SizeToContent = SizeToContent.Height, Width = 340, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, FontFamily = FontFamily };
                w.Content = panel;
                var key = Guid.NewGuid().ToString("N");
                if (action == "copy")
                {
                    await ApplyShortcut(this, item, "copy", DateTime.Today, false, key);
                    return;
                }
                if (action == "delay")
                {
                    w.Title = "延后 15 分钟";
                    // The text shows the new time wrapped on the clock: 23:50 becomes 00:05.
                    panel.Children.Add(new TextBlock { Text = "将「" + item.title + "」从 " + item.start + " 延后至 " + DateTime.ParseExact(item.start, "HH:mm", null).AddMinutes(15).ToString("HH:mm"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14), Style = (Style)FindResource("GreenRainText") });
                    var ok = Btn("确认延后", async delegate
                    {
                        if (!accepting) return; accepting = false;
                        try
                        {
                            var parsed = DateTime.ParseExact(item.start, "HH:mm", null).AddMinutes(15);
                            // The shifted time of day is added to the entry's own date, so a delay
                            // past midnight keeps the same date.
                            var saved = await ApplyShortcut(w, item, "delay", DateTime.ParseExact(item.date, "yyyy-MM-dd", null).Add(parsed.TimeOfDay), false, key);
                            // Closes the dialog with success only if the move was saved and the
                            // dialog is still open.
                            if (saved && IsOpen(w)) w.DialogResult = true;
                        }
                        catch (Exception err) { if (Ready(owner)) Toast(ApiClient.HumanizeError(err), null, 15000); }
                        finally { accepting = true; }
                    });
                    panel.Children.Add(ok);
                    panel.Children.Add(Btn("取消", w.Close));
                    w.ShowDialog();
                    return;
                }
                w.Title = "移到明天";
                // The target date defaults to tomorrow, and DateField updates it.
                var dest = DateTime.Today.AddDays(1);
                panel.Children.Add(new TextBlock { Text = item.title + "  " + item.date + "  " + item.TimeLabel, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14), Style = (Style)FindResource("GreenRainText") });
                Label(panel, "移到日期", DateField(dest, value => dest = value));
                // Entries repeating over several weeks get a box to move the following occurrences
                // too.
                if (item.weeks > 1)
                {
                    var repeat = new CheckBox { Content = "同步本次及全部重复课", Margin = new Thickness(0, 0, 0, 12) };
                    repeat.Click += delegate { following = repeat.IsChecked == true; };
                    panel.Children.Add(repeat);
                }
                panel.Children.Add(Btn("移到此日", async delegate
                {
                    if (!accepting) return; accepting = false;
                    try { await ApplyShortcut(w, item, "move", dest, following, key); }
                    catch (Exception err) { if (Ready(owner)) Toast(ApiClient.HumanizeError(err), null, 15000); }
                    finally { accepting = true; }
                }));
                panel.Children.Add(Btn("取消", w.Close));
                w.ShowDialog();
            }
            catch (OperationCanceledException) when (!Ready(owner)) { }
            catch (Exception err) { if (Ready(owner)) Toast(ApiClient.HumanizeError(err), null, 15000); }
        }

        /// <summary>
        /// Checks the fixed official update endpoint and, when the reported version differs, shows
        /// notes, switches the button to download and calls DownloadUpdate.
        /// </summary>
        async void CheckUpdate(Button button, TextBlock info, bool interactive)
        {
            var owner = client;
            button.IsEnabled = false;
            info.Text = "正在检查官方版本…";
            try
            {
                // A separate HttpClient with a 15-second timeout is used, not the account client.
                using (var http = new HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(15)
                })
                {
                    // Keeps http when Server starts with it, otherwise https. The check below
                    // still requires HTTPS.
                    var scheme = Server.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? "http" : "https";
                    string apiHost;
                    try { apiHost = new Uri(Server).Host; }
                    catch { throw new InvalidOperationException("请求地址格式不正确。"); }
                    Uri endpoint;
                    // The built URI must be HTTPS on one fixed host, on port 443, with no user
                    // info, query or fragment, and with exactly the updates path. Anything else
                    // throws before a request is sent.
                    if (!Uri.TryCreate(scheme + "://" + apiHost.TrimEnd('.') + "/api/v1/updates/windows", UriKind.Absolute, out endpoint) || endpoint.Scheme != Uri.UriSchemeHttps || endpoint.Host != "api.calendar.example" || endpoint.Port != 443 || !string.IsNullOrEmpty(endpoint.UserInfo) || !string.IsNullOrEmpty(endpoint.Query) || !string.IsNullOrEmpty(endpoint.Fragment) || endpoint.AbsolutePath != "/api/v1/updates/windows") throw new InvalidOperationException("请求地址不是时屿日历官方服务。");
                    var response = await http.GetAsync(endpoint);
                    if (!CurrentAccount(owner) || !IsOpen(this)) return;
                    var raw = (await response.Content.ReadAsStringAsync()).Trim();
                    // A short error body without '<' is shown as the message. Anything else is
                    // reduced to the HTTP status code.
                    if (!response.IsSuccessStatusCode) throw new InvalidOperationException(raw.Length > 0 && raw.Length <= 120 && !raw.Contains("<") ? raw : "HTTP " + (int)response.StatusCode);
                    // Requires the body to be a top-level JSON object before mapping it to
                    // UpdateStatus.
                    if (!(new JavaScriptSerializer().DeserializeObject(raw) is Dictionary<string, object>)) throw new InvalidOperationException("响应不是官方更新元数据。");
                    var update = new JavaScriptSerializer().Deserialize<UpdateStatus>(raw);
                    Version parsed;
                    Version latest;
                    Version minimum;
                    // The reported version must be 2 to 4 dot-separated numbers. `latest` is
                    // parsed from the running Version. A non-blank minimumVersion must pass the
                    // same checks.
                    if (update.version == null || !System.Text.RegularExpressions.Regex.IsMatch(update.version, "^\\d+(\\.\\d+){1,3}$") || !System.Version.TryParse(update.version, out parsed) || !System.Version.TryParse(Version, out latest) || (!string.IsNullOrWhiteSpace(update.minimumVersion) && (!System.Text.RegularExpressions.Regex.IsMatch(update.minimumVersion, "^\\d+(\\.\\d+){1,3}$") || !System.Version.TryParse(update.minimumVersion, out minimum))))
                        throw new InvalidOperationException("收到的内容无法识别，请稍后再试。");
                    var downloads = new[] { update.installerUrl, update.portableUrl, update.packageUrl }.Where(url => !string.IsNullOrWhiteSpace(url)).ToArray();
                    // When a plan named "主线路" exists, downloads are narrowed to URLs that appear
                    // in its list.
                    var plan = Array.Find(update.downloadPlans ?? new DownloadPlan[0], x => x.name == "主线路");
                    var plans = new[]{plan}.Where(x=>x!=null).ToArray();
                    if (plans.Length > 0) downloads = new[] { update.installerUrl, update.portableUrl, update.packageUrl }.Where(url => !string.IsNullOrWhiteSpace(url) && plans[0].urls.Contains(url)).ToArray();
                    // Every remaining download must be absolute HTTPS on the fixed updates host,
                    // port 443, with no user info, and a path under /windows/ that does not end in
                    // a slash.
                    if (downloads.Any(url => { Uri link; return !Uri.TryCreate(url, UriKind.Absolute, out link) || link.Scheme != Uri.UriSchemeHttps || link.Host != "updates.calendar.example" || link.Port != 443 || !string.IsNullOrEmpty(link.UserInfo) || !link.AbsolutePath.StartsWith("/windows/", StringComparison.Ordinal) || link.AbsolutePath.EndsWith("/", StringComparison.Ordinal); }))
                        throw new InvalidOperationException("下载地址不属于官方发布页面。");
                    // Any difference between the running and reported versions, not only a newer
                    // one, takes the update branch.
                    if (!latest.Equals(parsed))
                    {
                        button.ToolTip = update.notes ?? "";
                        // The update is forced when a minimum is given and the running version is
                        // below it: running 1.2 with minimum 1.3 is forced.
                        var forced = !(string.IsNullOrWhiteSpace(update.minimumVersion) || latest >= new Version(update.minimumVersion));
                        info.Text = forced ? "必须更新到官方最新版后才能继续使用。" : "发现官方新版" + update.version + "（当前" + Version + "）。下载页面已加载。";
                        // The button's Tag holds the checked download URLs, or the downloads and
                        // homepage URLs when none remain.
                        button.Content = "下载官方更新"; button.Tag = downloads.Length > 0 ? downloads : new[] { update.downloadsUrl, update.homepageUrl }.Where(url => !string.IsNullOrWhiteSpace(url));
                        DownloadUpdate();
                        button.IsEnabled = true;
                        return;
                    }
                    info.Text = "当前已经是官方最新版本" + update.version;
                }
            }
            // A check whose window or account is gone ends quietly; a timeout is shown as a failure.
            catch (OperationCanceledException) when (!CurrentAccount(owner) || !IsOpen(this)) { }
            catch (Exception err) { if (CurrentAccount(owner) && interactive && IsOpen(this)) System.Windows.MessageBox.Show(this, ApiClient.HumanizeError(err), "更新检查", MessageBoxButton.OK, MessageBoxImage.Warning); if (Ready(owner)) info.Text = ApiClient.HumanizeError(err); }
            finally { if (Ready(owner)) button.IsEnabled = true; }
        }

        /// <summary>
        /// Converts "HH:mm" to minutes since midnight: "09:30" gives 570. Any other format throws.
        /// </summary>
        static int Minutes(string t) { return (int)TimeSpan.ParseExact(t, "hh\\:mm", CultureInfo.InvariantCulture).TotalMinutes; }

        /// <summary>
        /// Week-grid text with the week font, ellipsis trimming, grayscale rendering and tabular
        /// digits so times line up.
        /// </summary>
        static TextBlock WeekText(string value, double size, string color, bool emphasis = false) { var text = Text(value, size, color, false); text.FontFamily = WeekFace; text.FontWeight = emphasis ? FontWeights.SemiBold : FontWeights.Normal; text.TextTrimming = TextTrimming.CharacterEllipsis; TextOptions.SetTextFormattingMode(text, TextFormattingMode.Ideal); TextOptions.SetTextRenderingMode(text, TextRenderingMode.Grayscale); Typography.SetNumeralAlignment(text, FontNumeralAlignment.Tabular); return text; }
        /// <summary>
        /// Converts minutes to "HH:mm": 570 gives "09:30" and 1440 gives "24:00".
        /// </summary>
        static string ClockText(int m) { return (m / 60).ToString("00") + ":" + (m % 60).ToString("00"); }
        /// <summary>
        /// Returns {day column, start minute, end minute} for the ghost box. With no entry it marks
        /// a new slot in the anchor column. With an entry it keeps the entry's length and shifts
        /// its start by the pointer's vertical movement.
        /// </summary>
        internal static int[] WeekSelection(int pointerDay, int pointerMinute, int anchorDay, int anchorMinute, Entry item)
        {
            // New-slot case: the pointer's column is ignored, the span runs from the earlier
            // minute to the later minute plus 15, capped at 1439. Anchor 600 and pointer 540 give
            // {anchorDay, 540, 615}.
            if (item == null) return new[] { anchorDay, Math.Min(pointerMinute, anchorMinute), Math.Min(1439, Math.Max(pointerMinute, anchorMinute) + 15) };

            var from = Minutes(item.start); var untimed = string.IsNullOrEmpty(item.end);
            var length = untimed ? 15 : Minutes(item.end) - from;
            // The start is clamped so a timed entry ends by 1439. Untimed entries count as 15
            // minutes long. An entry 540–600 with anchor 570 and pointer 630 moves to 600–660.
            var start = Math.Max(0, Math.Min(untimed ? 1439 : 1439 - length, from + pointerMinute - anchorMinute));
            return new[] { pointerDay, start, Math.Min(1439, start + length) };
        }

        /// <summary>
        /// At 48 pixels per hour, 13:30 puts the clock line at 648.
        /// </summary>
        void PositionWeekClock(DateTime now) { if (weekClock != null) Canvas.SetTop(weekClock, now.TimeOfDay.TotalHours * HourHeight); }

        /// <summary>
        /// Rebuilds the week view: header rows with dates and chips for all-day or multi-week
        /// entries, and a 24-hour canvas with timed blocks. Pressing blank canvas opens the editor
        /// for a new entry; dragging an entry moves it.
        /// </summary>
        void RenderWeek()
        {
            // Goes back to Monday: Sunday has DayOfWeek 0, so (0 + 6) % 7 = 6 days back.
            weekFirst = day.Date.AddDays(-(((int)day.DayOfWeek + 6) % 7));
            clockDate = DateTime.Today;
            var weekLast = weekFirst.AddDays(6);
            // Within one month the title reads like "3月4–10日". When the week crosses months, both
            // ends show their month.
            monthTitle.Text = weekFirst.ToString(weekFirst.Month == weekLast.Month ? "M月d" : "M月d日") + "–" + weekLast.ToString(weekFirst.Month == weekLast.Month ? "d日" : "M月d日");
            monthSub.Text = cfg.masked ? "日程内容已隐藏" : weekFirst.Year + "年 · 周历  " + TeachingWeek(day);
            monthSub.ToolTip = "拖选空白处记日程，拖动时间块改期";
            mode.Content = "日视图"; account.Content = preview ? "登录 / 注册" : cfg.name;
            status.Text = SyncCaption();
            calendarArea.Visibility = Visibility.Visible; calendarArea.Margin = new Thickness(0, 0, 12, 0);
            // The side column is given zero width and the calendar takes all the space.
            layout.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star); side.Width = new GridLength(0);
            detailArea.Visibility = Visibility.Collapsed;
            // The paper opacity follows cfg.opacity, held between 0.45 and 1.
            var paper = new SolidColorBrush(ColorOf("#F7F8F2")) { Opacity = Math.Max(0.45, Math.Min(1, cfg.opacity)) };
            var frame = new Grid { Background = paper }; AutoRow(frame); FillRow(frame);
            calendarArea.Child = frame;
            var grid = new Grid { Margin = new Thickness(48, 0, 12, 0) };
            // Masked mode draws no entries. Otherwise done entries are dropped when hideCompleted
            // is set.
            var rows = cfg.masked ? new List<Entry>() : events.Where(e => !cfg.hideCompleted || !e.done).ToList();
            for (var i = 0; i < 7; i++)
            {
                var date = weekFirst.AddDays(i);
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                var head = new StackPanel { Margin = new Thickness(5, 6, 2, 6) };
                var headRow = Row(); headRow.Children.Add(WeekText("周" + "一二三四五六日"[i], 12, "#51645D", false));
                var dayNumber = WeekText(date.ToString("M/d"), 13, date == DateTime.Today ? "#FFFFFF" : "#243E35", true);
                var todayMark = Box(dayNumber, date == DateTime.Today ? "#345E4B" : "Transparent", 4, 3); todayMark.Margin = new Thickness(3, 0, 0, 0); headRow.Children.Add(todayMark);
                head.Children.Add(headRow);
                // All-day and multi-week entries appear as chips in the day header, not as canvas
                // blocks.
                foreach (var item in rows.Where(e => e.date == date.ToString("yyyy-MM-dd") && (e.IsAllDay || e.weeks > 1)))
                {
                    var chip = WeekText(item.title, 11.5, "#344C44", false);
                    chip.TextTrimming = TextTrimming.CharacterEllipsis; chip.ToolTip = "全天 · " + item.title; chip.Cursor = Cursors.Hand;
                    BindEntryActions(chip, item, true);
                    head.Children.Add(chip);
                }
                // The header is capped at 60 pixels and scrolls when there are many chips.
                var headerScroll = new ScrollViewer { Style = (Style)FindResource("CalendarScroll"), MaxHeight = 60, Content = head, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
                Place(grid, headerScroll, 0, i);
            }
            Place(frame, grid, 0, 0);
            // 24 hours × 48 pixels = 1152 pixels tall.
            var canvas = new Canvas { Height = HourHeight * 24, Background = Brushes.Transparent, ClipToBounds = true };
            var scroll = new ScrollViewer { Style = (Style)FindResource("CalendarScroll"), Content = canvas, VerticalScrollBarVisibility = ScrollBarVisibility.Visible };
            var offset = weekScroll;
            // Restores the saved scroll position on load. Only positive offsets are saved, so a
            // rebuild that starts at 0 does not erase the position.
            scroll.Loaded += delegate { scroll.ScrollToVerticalOffset(Math.Min(scroll.ScrollableHeight, Math.Max(0, offset))); }; scroll.ScrollChanged += delegate (object s, ScrollChangedEventArgs e) { if (e.VerticalOffset > 0) weekScroll = e.VerticalOffset; };
            Place(frame, scroll, 1, 0);
            // The ghost box previews the slot or the drop position. It ignores hit-testing so it
            // never catches the mouse.
            var ghost = new Border { Background = BrushOf("#706DBEA6"), BorderBrush = BrushOf("#BDECD7"), BorderThickness = new Thickness(1), IsHitTestVisible = false, Visibility = Visibility.Collapsed };
            // Drag state shared by the paint, target and mouse handlers: the press point, the
            // entry under it and whether movement has begun.
            var anchor = default(Point); Entry dragged = null; var active = false;
            // Redraws hour lines and blocks. Widths come from ActualWidth, so paint runs on each
            // size change.
            Action paint = delegate
            {
                canvas.Children.Clear();
                for (var h = 0; h < 24; h++)
                {
                    var line = new Border { BorderBrush = BrushOf("#66CBD5C7"), BorderThickness = new Thickness(0, 0, 0, 1), Height = HourHeight, Width = Math.Max(0, canvas.ActualWidth - 4) };
                    Canvas.SetTop(line, h * HourHeight);
                    canvas.Children.Add(line);
                }
                var width = canvas.ActualWidth / 7;
                foreach (var item in rows.Where(e => !e.IsAllDay && e.weeks == 1))
                {
                    // Column index is the day offset from Monday. Entries outside 0–6 or without a
                    // start are skipped.
                    var index = (DateTime.ParseExact(item.date, "yyyy-MM-dd", CultureInfo.InvariantCulture) - weekFirst.Date).Days;
                    if (index < 0 || index > 6 || string.IsNullOrEmpty(item.start)) continue;
                    var begin = Minutes(item.start); var rawEnd = string.IsNullOrEmpty(item.end) ? begin + 15 : Minutes(item.end);
                    // A missing end means 15 minutes, and an end at or before the start also falls
                    // back to 15 minutes. Ends are capped at 1439.
                    var until = rawEnd <= begin ? begin + 15 : Math.Min(rawEnd, 1439);
                    var dragging = dragged == item && active;
                    var activeItem = dragged == item;
                    var bodyColor = PriorityColors[Array.IndexOf(PriorityValues, item.priority ?? "general")];
                    // Height is minutes × 48 / 60 minus 1, at least 22 pixels: a 60-minute block
                    // is 47. The dragged entry gets a red, thicker left edge.
                    var block = new Border { Background = BrushOf("#FFFFFF9F"), BorderBrush = BrushOf(activeItem ? "#CA4F45" : item.done ? "#B8BFB6" : bodyColor), BorderThickness = new Thickness(activeItem ? 3 : 1, 1, 1, 1), Width = Math.Max(0, width - 5), Height = Math.Max(22, (until - begin) * HourHeight / 60 - 1), Opacity = item.done ? 0.5 : dragging ? .9 : 1 };
                    block.Child = new Border { Background = BrushOf(item.done ? "#F1F4F0" : bodyColor), Padding = new Thickness(6, 4, 6, 4), Child = new TextBlock { Text = item.end == null ? ClockText(begin) + " " + item.title : ClockText(begin) + "–" + ClockText(until) + " " + item.title, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, Foreground = BrushOf(item.done ? "#66736C" : "#17332C"), FontWeight = dragging || activeItem ? FontWeights.SemiBold : FontWeights.Normal, TextDecorations = item.done ? System.Windows.TextDecorations.Strikethrough : null } };
                    block.ToolTip = item.TimeLabel + "  " + item.title + (string.IsNullOrWhiteSpace(item.note) ? "" : "\n" + item.note);
                    block.Cursor = Cursors.Hand; BindEntryActions(block, item, false);
                    Canvas.SetLeft(block, index * width + 2); Canvas.SetTop(block, begin * HourHeight / 60 + 2); Canvas.SetZIndex(block, dragging || activeItem ? 20 : 1);
                    // Releasing the mouse on a block toggles done when the press began on the
                    // same entry and did not become a drag; the canvas then ends the press.
                    block.MouseLeftButtonUp += async delegate(object s, MouseButtonEventArgs e)
                    {
                        if (active || dragged != item) return;
                        var owner = client;
                        var done = !item.done;
                        // Sends the new done value with expectedVersion. Only on success does it
                        // update the local copy and bump the version, then redraw.
                        try { if ((await owner.PatchAsync("/api/v1/entries/" + item.id, SmallJson.Stringify(new { values = new { done }, expectedVersion = item.version }))).IsSuccessStatusCode) { item.done = done; item.version++; HttpCache.Reset(); RenderWeek(); } }
                        catch (Exception err) { Toast(ApiClient.HumanizeError(err)); }
                    };
                    canvas.Children.Add(block);
                }
                Canvas.SetZIndex(ghost, 10);
                canvas.Children.Add(ghost);
            };
            canvas.SizeChanged += delegate { paint(); };
            // The starting column (−1 for a blank press), the current column, and the press and
            // end minutes used by target and mouse-up.
            var original = 0; var column = 0; var from = 0; var to = 0;
            // Moves the ghost to the pointer through WeekSelection and keeps the chosen start
            // minute in the ghost's Tag for mouse-up.
            Action<Point> target = delegate (Point point)
            {
                ghost.Width = Math.Max(0, canvas.ActualWidth / 7 - 5);
                // The pointer's y position becomes minutes as y / 48 × 60, held between 0 and
                // 1439.
                var selection = WeekSelection(Math.Min(6, Math.Max(0, (int)Math.Floor(point.X / (canvas.ActualWidth / 7)))), Math.Min(1439, Math.Max(0, (int)(point.Y / HourHeight * 60))), column, from, dragged);
                column = selection[0]; var start = selection[1]; to = selection[2];
                ghost.Height = Math.Max(22, (to - start) * HourHeight / 60 - 1);
                Canvas.SetLeft(ghost, column * (canvas.ActualWidth / 7) + 2);
                Canvas.SetTop(ghost, start * HourHeight / 60 + 2);
                ghost.Visibility = Visibility.Visible;
                // Entries with a meeting target get a different ghost border colour.
                ghost.BorderBrush = BrushOf(dragged != null && MeetingTarget(dragged) != null ? "#BF8A4E" : "#4A9C8E");
                ghost.Child = new TextBlock { Text = (dragged == null ? "记入 " : "移到 ") + weekFirst.AddDays(column).ToString("M月d日 ") + ClockText(start) + " 开始\n" + (dragged == null ? "留空标题" : dragged.title), Padding = new Thickness(6, 4, 6, 4), TextWrapping = TextWrapping.Wrap, UseLayoutRounding = false };
                ghost.Tag = start;
            };
            // A press on a block takes the block's entry (its Tag). On blank space it looks for a
            // timed, single-week entry in the pressed column whose span holds the pressed minute.
            // With none, the press marks a new slot.
            canvas.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
            {
                var point = e.GetPosition(canvas);
                anchor = point;
                var index = Math.Min(6, Math.Max(0, (int)Math.Floor(point.X / (canvas.ActualWidth / 7))));
                var minute = Math.Min(1439, Math.Max(0, (int)(point.Y / HourHeight * 60)));
                dragged = rows.FirstOrDefault(x => x.date == weekFirst.AddDays(index).ToString("yyyy-MM-dd") && !x.IsAllDay && x.weeks == 1 && !string.IsNullOrEmpty(x.start) && minute >= Minutes(x.start) && minute < (string.IsNullOrEmpty(x.end) ? Minutes(x.start) + 15 : Minutes(x.end)));
                dragged = canvas.Children.OfType<FrameworkElement>().FirstOrDefault(x => x.IsMouseOver && x.Tag is Entry)?.Tag as Entry ?? dragged;
                original = dragged == null ? -1 : index;
                column = index;
                from = minute;
                to = Math.Min(1440, minute + 15);
                // Mouse capture keeps move and up events coming to the canvas even when the
                // pointer leaves it; the subtree mode lets a released block see its click.
                Mouse.Capture(canvas, CaptureMode.SubTree);
                target(point);
            };
            // Losing capture during an entry drag hides the ghost and resets the drag state.
            canvas.LostMouseCapture += delegate (object s, MouseEventArgs e)
            {
                if (dragged == null) return;
                ghost.Visibility = Visibility.Collapsed;
                canvas.Cursor = Cursors.Arrow;
                dragged = null;
                active = false;
            };
            canvas.MouseMove += delegate(object s, MouseEventArgs e)
            {
                // Only an entry drag follows the pointer. A blank-area press keeps its first
                // 15-minute slot.
                if (dragged == null) return;
                var point = e.GetPosition(canvas);
                // Movement counts as a drag only after the pointer travels more than 5 pixels, so
                // small jitters stay clicks.
                if (!active && Math.Sqrt((point.X - anchor.X) * (point.X - anchor.X) + (point.Y - anchor.Y) * (point.Y - anchor.Y)) > 5) { active = true; canvas.Cursor = Cursors.SizeAll; }
                if (active) target(point);
            };
            canvas.MouseLeftButtonUp += async delegate
            {
                if (!canvas.IsMouseCaptured) return;
                // The state is copied before the capture is released, because releasing capture
                // clears it.
                var moved = dragged; var moving = active; var start = ghost.Tag is int ? (int)ghost.Tag : from;
                canvas.ReleaseMouseCapture();
                ghost.Visibility = Visibility.Collapsed; canvas.Cursor = Cursors.Arrow; dragged = null; active = false;
                var owner = client;
                // Blank press: opens the editor for that day and start, then posts the new entry.
                // A saved entry reloads the week; a conflict reply is shown as an error and the
                // week is redrawn.
                if (moved == null) { var item = await ShowItemEditor(weekFirst.AddDays(column).ToString("yyyy-MM-dd"), TimeSpan.FromMinutes(start), this, null, null); if (item != null && !cfg.masked && Ready()) { try { var response = await owner.PostAsync("/api/v1/entries/save", SaveRequest.Post("date", owner, new { item })); if (!CurrentAccount(owner)) return; if (response.IsSuccessStatusCode) { if ((await JsonValue<CaptureSave>(response)).conflicts?.Length>0) throw new InvalidOperationException("不能移到已有冲突的时间。"); HttpCache.Reset(); await Pull(); return; } } catch (Exception err) { Toast(ApiClient.HumanizeError(err)); } RenderWeek(); } return; }
                // A press on an entry without movement ends here. The block's own mouse-up handler
                // deals with clicks.
                if (!moving) return;
                var oldEnd = string.IsNullOrEmpty(moved.end) ? Minutes(moved.start) + 15 : Minutes(moved.end);
                // A change is any difference in column, start or end. Entries spanning several
                // weeks need a choice between the whole series and one occurrence.
                var changed = !moved.IsAllDay && (original != column || Minutes(moved.start) != start || oldEnd != to); var recurring = moved.weeks > 1;
                // ShowSegmentChoice returns Yes for the series, No for this occurrence, or Cancel.
                var answer = changed && recurring ? ShowSegmentChoice(this, moved) : MessageBoxResult.No;
                if (changed && answer != MessageBoxResult.Cancel && recurring)
                {
                        if (MeetingTarget(moved) == null && await SaveMeetingLocation(moved, weekFirst.AddDays(column))) { moved.date = weekFirst.AddDays(column).ToString("yyyy-MM-dd"); moved.start = ClockText(start); moved.end = ClockText(to); moved.version++; }
                        // Recurring move: sends the target date, start and end minutes, whether
                        // the time changed, and mode "series" or "occurrence". Errors and
                        // conflicts become toasts.
                        try { var response = await owner.PatchAsync("/api/v1/entries/calendar/save", SaveRequest.Patch("recurring-day", owner, new { movedId = moved.id, mode = answer == MessageBoxResult.Yes ? "series" : "occurrence", target = weekFirst.AddDays(column).ToString("yyyy-MM-dd"), daySet = moved.weeks > 1 ? DaysBetween(moved.date, moved.endDate) : 0, start = start, end = to, timeChanged = Minutes(moved.start) != start || oldEnd != to, moveId = moved.id })); if (!CurrentAccount(owner)) return; if (response.IsSuccessStatusCode) { if ((await JsonValue<CaptureSave>(response)).conflicts?.Length>0) throw new InvalidOperationException("不能移到已有冲突的时间。"); HttpCache.Reset(); } else Toast(await ApiClient.CurrentError(response) ?? "移动失败"); } catch (Exception err) { Toast(ApiClient.HumanizeError(err)); }
                        RenderWeek();
                        return;
                }
                // Nothing is saved when nothing changed or the user cancelled.
                if (!changed || answer == MessageBoxResult.Cancel) return;
                if (MeetingTarget(moved) == null)
                {
                    // For entries without a meeting target, SaveMeetingLocation must return true
                    // or the move stops.
                    if (!await SaveMeetingLocation(moved, weekFirst.AddDays(column))) return;
                }
                // Single entry: PATCH with expectedVersion. Local fields and the version are
                // updated only on success.
                try { if ((await owner.PatchAsync("/api/v1/entries/" + moved.id, SmallJson.Stringify(new { values = new { date = weekFirst.AddDays(column).ToString("yyyy-MM-dd"), start = ClockText(start), end = ClockText(to) }, expectedVersion = moved.version }))).IsSuccessStatusCode) { moved.date = weekFirst.AddDays(column).ToString("yyyy-MM-dd"); moved.start = ClockText(start); moved.end = ClockText(to); moved.version++; HttpCache.Reset(); } else Toast("移动失败"); } catch (Exception err) { Toast(ApiClient.HumanizeError(err)); }
                RenderWeek();
            };
        }

        /// <summary>
        /// Shows the reminder self-check: app and Windows notification settings, last successful
        /// sync, the next planned reminder and a test-notification button.
        /// </summary>
        void ReminderCheck()
        {
            var panel = new StackPanel();
            var w = BuildDialog("提醒自检", panel, 460, false, true);
            // Reads the current user's ToastEnabled value. A missing value means the system
            // default.
            var toastSetting = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\PushNotifications", "ToastEnabled", null);
            // 0 means Windows notifications are off, and any other number means on.
            var system = toastSetting == null ? "使用系统默认设置" : Convert.ToInt32(toastSetting) == 0 ? "已关闭" : "已开启";
            HelpText(panel, "此设备", "日历提醒" + (cfg.notifyEvents ? "已开启" : "已关闭") + "；Windows 通知：" + system + "。勿扰模式也可能影响送达。");
            // DateTime.MinValue means no sync has succeeded since launch.
            HelpText(panel, "最近成功同步", lastGoodSync == DateTime.MinValue ? "本次启动尚未同步" : lastGoodSync.ToString("M月d日 HH:mm:ss"));
            // A reminder is due at start minus reminder minutes: a 14:00 entry with 15 is due at
            // 13:45. The earliest one not yet passed is picked. Preview mode gives none.
            var next = events
                .Where(e => !preview && !e.done && e.reminder > 0 && !string.IsNullOrEmpty(e.start))
                .Select(e => new { item = e, due = DateTime.ParseExact(e.date + " " + e.start, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture).AddMinutes(-e.reminder) })
                .Where(e => e.due >= DateTime.Now)
                .OrderBy(e => e.due)
                .FirstOrDefault();
            // Masked mode shows the time but hides the title.
            HelpText(panel, "下一条计划提醒", next == null ? "暂无" : next.due.ToString("M月d日 HH:mm") + "\u3000" + (cfg.masked ? "日程内容已隐藏" : next.item.title));
            panel.Children.Add(Btn("发送测试提醒", delegate
            {
                // Sends a 7-second balloon through the tray icon, when there is one.
                if (tray != null) tray.ShowBalloonTip(7000, "时屿日历 · 测试提醒", "看到这条通知说明本次测试已送达。", System.Windows.Forms.ToolTipIcon.Info);
            }, null));
            w.ShowDialog();
        }
    }
}
