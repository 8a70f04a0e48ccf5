/*
 * Drives three dialogs of the calendar window. The first is a term import: it posts pasted
 * timetable text, shows each returned class as a checkbox row marked with any holiday, and saves
 * only the ticked rows. The second is an agenda for today and tomorrow that fetches again every 40
 * seconds. The third is a security window that lists sessions and sign-in history and changes the
 * password. ImportTerm and the agenda refresh drop a server reply if their window has closed or the
 * account has changed. ImportTerm must run before SaveTerm, because SaveTerm reads the plan, picks
 * and key that ImportTerm sets up.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Cydalor
{
    public partial class CalendarWindow : Window
    {
        /// <summary>
        /// Saves the ticked rows. picks was filled in the same order as plan.events, so index i in
        /// the Where lambda pairs each event with its own checkbox. With three events and the
        /// middle one unticked, only events 0 and 2 are sent.
        /// </summary>
        async System.Threading.Tasks.Task SaveTerm()
        {
            Entry[] saved = plan.events.Where((e, i) => picks[i].IsChecked == true).ToArray();
            // The check is signalled by throwing, so nothing is sent when every row is unticked.
            if (saved.Length == 0) throw new Exception("请至少选择一节课");
            bool ok = await SaveBatch(owner, review, saved, key, plan.term);
            // A failed save, or a switch to another account, leaves both dialogs open and skips
            // the sync.
            if (!ok || !CurrentAccount(owner)) return;
            // Moves the calendar to the date of the first ticked class before the dialogs close
            // and the view resyncs.
            day = DateTime.Parse(saved[0].date);
            review.Close();
            termWindow.Close();
            await Sync(false);
        }

        /// <summary>
        /// An async void wrapper, so Save can be wired as a button handler; RunForm receives the
        /// review dialog and its panel.
        /// </summary>
        async void RunSave()
        {
            await RunForm(review, panel, SaveTerm);
        }

        /// <summary>
        /// Sends the timetable text and week count to the server, then opens a modal review dialog
        /// that lists every class it produced.
        /// </summary>
        async System.Threading.Tasks.Task ImportTerm()
        {
            int count;
            // A non-numeric week count stops here, before any request is made.
            if (!int.TryParse(this.count.Text, out count)) throw new Exception("请填写学期周数");
            // The array maps the dropdown index to minutes: index 0 sends 0, index 2 sends 15 and
            // index 3 sends 30. Only indexes 0 to 3 exist in the array.
            plan = await owner.Get<Batch>("POST", "/api/planner/term", new
            {
                start = Key(first),
                weeks = count,
                text = lines.Text,
                reminder = leads[reminder.SelectedIndex]
            });
            // The user may close the window or switch account while the request is in flight; the
            // result is then discarded and no dialog opens.
            if (!termWindow.IsVisible || !CurrentAccount(owner)) return;
            panel = new StackPanel();
            review = BuildDialog("确认课表", panel, 555, true, true);
            review.Owner = termWindow;
            panel.Children.Add(Text("第 1 周从 " + plan.term.start + " 开始  ·  取消勾选可跳过停课日", 14, "#245A57", true));
            panel.Children.Add(Text("请核对校历与休假日。保存后以这个学期显示教学周，原日程保留。", 12, "#526F70"));
            StackPanel rows = new StackPanel();
            // picks is rebuilt on each import so that its positions match plan.events one to one,
            // which Save depends on.
            picks = new List<CheckBox>();
            foreach (Entry e in plan.events)
            {
                DateTime day = DateTime.Parse(e.date);
                // A non-empty holiday name is appended to the row and switches its colour, marking
                // classes that fall on a break. They stay ticked until the user clears them.
                string holiday = Almanac.Holiday(day);
                CheckBox item = new CheckBox { IsChecked = true, Margin = new Thickness(0, 6, 0, 6), Content = Text(
                    "第" + e.weekNo + "周  " + day.ToString("MM/dd ddd", Chinese) + "  " + e.TimeLabel + "  " + e.title + " " + e.notes + "  " + holiday,
                    14, holiday == "" ? "#244847" : "#9A4826") };
                ((TextBlock)item.Content).TextWrapping = TextWrapping.Wrap;
                picks.Add(item);
                rows.Children.Add(item);
            }
            panel.Children.Add(new ScrollViewer { Content = rows, MaxHeight = 340, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            StackPanel buttons = Row();
            panel.Children.Add(buttons);
            // A fresh key is made for each review dialog. Every save attempt from this dialog
            // passes the same key to SaveBatch, while a new import gets a new key.
            key = Guid.NewGuid().ToString("N");
            buttons.Children.Add(Btn("保存课表", RunSave));
            buttons.Children.Add(SoftAction("返回修改", review.Close));
            // ShowDialog blocks until the review closes, whether through Save or the return
            // button.
            review.ShowDialog();
        }

        async void RunImport()
        {
            await RunForm(termWindow, termPanel, ImportTerm);
        }

        /// <summary>
        /// Opens a modal agenda for the rest of today and for tomorrow, refreshed on first render
        /// and then every 40 seconds.
        /// </summary>
        public async void ShowTodayWindow()
        {
            Window w = new Window();
            w.Title = "今日与明日";
            w.Width = 540;
            w.Height = 600;
            w.MinWidth = 500;
            w.MinHeight = 420;
            w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            w.Owner = this;
            ApplyWindow(w);
            Grid root = new Grid();
            DockPanel bar = new DockPanel { Background = new SolidColorBrush(Color.FromRgb(244, 251, 249)) };
            TextBlock info = Text("正在同步", 13, "#245A57", true);
            info.TextAlignment = TextAlignment.Center;
            bar.Children.Add(info);
            StackPanel body = new StackPanel();
            ScrollViewer scroll = new ScrollViewer { Content = body };
            scroll.Padding = new Thickness(26);
            scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // busy stops a timer tick from starting a second request while one is still awaiting.
            bool busy = false;
            Action refresh = async delegate
            {
                // Skips the fetch when the window is hidden or closed, when cfg.masked is set, or
                // when another account is signed in.
                if (busy || !w.IsVisible || cfg.masked || !CurrentAccount(owner)) return;
                // The finally block clears busy on every exit. That includes the early return
                // after the await and a failed request, whose message replaces the status text.
                busy = true;
                try
                {
                    // The local UTC offset is sent in minutes: UTC+8 gives 480 and UTC−5 gives
                    // −300.
                    Batch b = await owner.Get<Batch>("POST", "/api/planner/today", new { offset = (int)DateTimeOffset.Now.Offset.TotalMinutes });
                    if (!w.IsVisible || !CurrentAccount(owner)) return;
                    info.Text = b.clock + "  ·  今日空档\n" + b.free;
                    body.Children.Clear();
                    // GroupBy keeps the order in which each section first appears in the reply, so
                    // the headings follow the server's ordering.
                    foreach (var group in b.events.GroupBy(x => x.section))
                    {
                        TextBlock head = Text(group.Key, 14, "#526F70", true);
                        head.Margin = new Thickness(0, 14, 0, 4);
                        body.Children.Add(head);
                        foreach (Entry item in group)
                        {
                            DockPanel row = new DockPanel();
                            // The join button is added only when MeetingTarget finds a target for
                            // the entry. It is docked right before the title button is added, so
                            // the title fills the rest of the row.
                            if (MeetingTarget(item) != null)
                            {
                                Button join = Btn("入会", delegate
                                {
                                    JoinMeeting(item);
                                });
                                DockPanel.SetDock(join, Dock.Right);
                                row.Children.Add(join);
                            }
                            Button show = SoftAction(item.TimeLabel + "  " + item.title, delegate
                            {
                                // Choosing an entry closes the agenda and opens the month detail
                                // on that entry's date.
                                w.Close();
                                monthDetailOpen = true;
                                SelectDay(DateTime.Parse(item.date));
                            }, item.title + "\n" + item.notes);
                            show.HorizontalContentAlignment = HorizontalAlignment.Left;
                            row.Children.Add(show);
                            body.Children.Add(row);
                        }
                    }
                    if (b.events.Count == 0) body.Children.Add(Text("今天余下时间和明天暂无待办", 14, "#526F70"));
                }
                catch (Exception error) { info.Text = "未能更新  ·  " + error.Message; }
                finally { busy = false; }
            };
            DockPanel.SetDock(bar, Dock.Top);
            root.Children.Add(scroll);
            root.Children.Add(bar);
            w.Content = root;
            w.Background = Paper;
            CheckBox pin = new CheckBox { Content = "置顶", Foreground = new SolidColorBrush(Color.FromRgb(52, 78, 79)), Margin = new Thickness(18, 13, 0, 11) };
            // One handler serves both Checked and Unchecked, copying the box's state to Topmost.
            RoutedEventHandler pinned = delegate { w.Topmost = pin.IsChecked == true; };
            pin.Checked += pinned;
            pin.Unchecked += pinned;
            bar.Children.Add(pin);
            // The timer starts only after the first render. Closed stops it, so a closed window
            // stops polling.
            DispatcherTimer tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(40) };
            tick.Tick += delegate { refresh(); };
            w.ContentRendered += delegate
            {
                refresh();
                tick.Start();
            };
            w.Closed += delegate { tick.Stop(); };
            w.ShowDialog();
        }

        /// <summary>
        /// Opens a modal dialog for changing the password and for ending sessions or revoking
        /// sign-in records.
        /// </summary>
        public async void ShowSecurity()
        {
            // The requests below go through `owner`, the account signed in now.
            owner = client;
            Window w = new Window();
            w.Title = "密码与登录设备";
            w.Width = 620;
            w.Height = 560;
            w.MinWidth = 560;
            w.MinHeight = 480;
            w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            w.Owner = this;
            ApplyWindow(w);
            StackPanel p = new StackPanel();
            ScrollViewer scroll = new ScrollViewer { Content = p };
            scroll.Padding = new Thickness(30);
            scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            w.Content = scroll;
            w.Background = Paper;
            StackPanel body = new StackPanel();
            // refresh is declared before it is assigned so that the delegates it builds can call
            // it again. Each call posts one request and redraws the whole body from the reply.
            Func<object, Task> refresh = null;
            refresh = async delegate(object request) {
                SecurityInfo info = await owner.Get<SecurityInfo>("POST", "/api/security/change", request);
                // The body, password boxes included, is rebuilt after every action, so typed
                // passwords are cleared whenever any request completes.
                body.Children.Clear();
                Action<string> section = delegate(string label)
                {
                    TextBlock text = Text(label, 15, "#245A57", true);
                    text.Margin = new Thickness(0, 12, 0, 6);
                    body.Children.Add(text);
                };
                Action<SecurityItem, string> addRow = delegate(SecurityItem item, string action)
                {
                    DockPanel row = new DockPanel();
                    row.Margin = new Thickness(0, 4, 0, 4);
                    // The current session gets no button, so this window cannot end the session it
                    // is running in.
                    if (!item.current)
                    {
                        string text = action == "remove" ? "注销" : "撤销";
                        Button remove = SoftAction(text, async delegate
                        {
                            // Nothing is sent unless the user answers Yes.
                            if (MessageBox.Show(w, "确认" + text + " " + item.label + "？", "账户安全", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                            await RunForm(w, p, () => refresh(new { action = action, id = item.id }));
                        });
                        DockPanel.SetDock(remove, Dock.Right);
                        row.Children.Add(remove);
                    }
                    TextBlock line = Text(item.label, 13, "#334E4F");
                    line.TextWrapping = TextWrapping.Wrap;
                    row.Children.Add(line);
                    body.Children.Add(row);
                };
                section("改密码（当前浏览器保持登录）");
                PasswordBox old = new PasswordBox();
                PasswordBox next = new PasswordBox();
                PasswordBox again = new PasswordBox();
                body.Children.Add(Field("当前密码", old));
                body.Children.Add(Field("新密码", next));
                body.Children.Add(Field("确认新密码", again));
                Func<Task> changePassword = async delegate
                {
                    // Both checks run locally before the request, so a four-character password or
                    // a mismatched confirmation never reaches the server.
                    if (next.Password.Length < 5) throw new Exception("新密码不少于 5 位");
                    if (next.Password != again.Password) throw new Exception("两次新密码不一致");
                    await refresh(new {
                        action = "change",
                        first = old.Password,
                        second = next.Password
                    });
                };
                StackPanel changeButtons = Row();
                changeButtons.Children.Add(Btn("保存新密码", async delegate
                {
                    await RunForm(w, p, changePassword);
                }));
                body.Children.Add(changeButtons);
                section("已登录设备");
                // Session rows carry the remove action and history rows carry undo; the action
                // sets both the button label and what is sent.
                foreach (SecurityItem item in info.sessions) addRow(item, "remove");
                section("最近登录记录");
                foreach (SecurityItem item in info.history) addRow(item, "undo");
                StackPanel tools = Row();
                // The list action only fetches, redrawing the same view with current data.
                tools.Children.Add(Btn("刷新", async delegate { await RunForm(w, p, () => refresh(new { action = "list" })); }));
                tools.Children.Add(SoftAction("关闭", w.Close));
                body.Children.Add(tools);
            };
            p.Children.Add(body);
            // The first fetch completes before ShowDialog, so the window opens already filled; a
            // failed one is reported and the window is not opened.
            try { await refresh(new { action = "list" }); } catch (Exception e) { MessageBox.Show(this, e.Message, "账户安全"); return; }
            w.ShowDialog();
        }
    }
}
