/*
 * Drives the security panel and the quick-capture dialog of the calendar window. The security view
 * posts a request to /api/security and rebuilds its body from the reply: devices, MCP
 * authorisations, recent history and a password form. Sign-out and password actions send action
 * objects to refresh, each started through RunForm. The capture dialog sends typed text to the
 * planner capture endpoint after a debounce timer fires. A sequence counter, raised by every edit
 * and every booking, makes late replies get dropped. Replies come as a single event, a batch of
 * checkboxes or free slots with booking buttons.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Cydalor
{
    public partial class CalendarWindow : Window
    {
        private sealed partial class SecurityView
        {
            internal sealed partial class SecurityForm
            {
                internal sealed partial class SecurityRow
                {
                    internal async void Remove()
                    {
                        await view.my.RunForm(view.w, view.p, ConfirmAndSend);
                    }
                }

                /// <summary>
                /// Cancelling the confirmation returns before any request, so nothing is sent to
                /// refresh.
                /// </summary>
                internal async Task LogoutOthers()
                {
                    if (MessageBox.Show(view.w, "其他设备需重新登录，未同步的内容请先同步。", "注销其他设备", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
                    await view.refresh(new { action = "others" });
                }

                /// <summary>
                /// Async void lets this serve as a plain Action for the button while the real work
                /// runs as a Task passed to RunForm; LogoutOthersClicked follows the same pattern.
                /// </summary>
                internal async void ChangePasswordClicked()
                {
                    await view.my.RunForm(view.w, view.p, ChangePassword);
                }

                internal async Task ChangePassword()
                {
                    // Validation runs before the confirmation prompt. A mismatch or a new password
                    // under 10 characters throws out to RunForm without asking the user anything.
                    if (next.Password != again.Password || next.Password.Length < 10) throw new Exception("请确认新密码长度及两次输入一致");
                    // The prompt warns that other devices are signed out and all MCP
                    // authorisations revoked. Any answer but Yes returns and keeps the typed
                    // passwords.
                    if (MessageBox.Show(view.w, "将注销其他设备并撤销所有 MCP 授权。继续吗？", "修改密码", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                    await view.refresh(new { action = "password", current = old.Password, password = next.Password });
                    // The boxes are cleared only after refresh completes without throwing, so a
                    // failed request leaves the input in place for another try.
                    old.Clear();
                    next.Clear();
                    again.Clear();
                    MessageBox.Show(view.w, "已修改密码。");
                }

                internal async void LogoutOthersClicked()
                {
                    await view.my.RunForm(view.w, view.p, LogoutOthers);
                }
            }

            internal async Task ShowSecurity(object request)
            {
                // The form is built first and given this view (form.view), so its handlers can
                // reach the window and refresh later.
                SecurityForm form = new SecurityForm();
                form.view = this;
                SecurityList list = await owner.Get<SecurityList>("POST", "/api/security", request);
                // Checked after the await: if the window was hidden or the account changed while
                // the request ran, the old body is left as it was.
                if (!w.IsVisible || !my.CurrentAccount(owner)) return;
                // The body is cleared only once a reply has arrived, so a failed request keeps the
                // previous content on screen.
                body.Children.Clear();
                my.lastWarning = "";
                Action<string> label = form.AddSection;
                Action<SecurityItem, string> device = form.AddRow;
                label("登录设备  ·  北京时间");
                // Devices get the "remove" action string, while authorised apps below get
                // "revoke"; both rows are built by the same AddRow callback.
                foreach (SecurityItem i in list.devices) device(i, "remove");
                body.Children.Add(CalendarWindow.SoftAction("注销其他所有设备", form.LogoutOthersClicked, null));
                label("MCP 授权");
                foreach (SecurityItem i in list.apps) device(i, "revoke");
                // Only the authorisation list has an empty-state placeholder; an empty device or
                // history list adds nothing under its heading.
                if (list.apps.Length == 0) body.Children.Add(CalendarWindow.Text("暂无授权", 13, "#526F70", false));
                label("最近安全记录");
                foreach (string h in list.history) body.Children.Add(CalendarWindow.Text(h, 13, "#526F70", false));
                label("修改密码");
                // Each rebuild creates new password boxes, so text typed before a reload is not
                // carried over.
                form.old = new PasswordBox();
                form.next = new PasswordBox();
                form.again = new PasswordBox();
                my.Label(body, "当前密码", form.old);
                my.Label(body, "新密码（至少 10 个字符）", form.next);
                my.Label(body, "再次输入新密码", form.again);
                body.Children.Add(CalendarWindow.Btn("修改密码", form.ChangePasswordClicked, null));
            }

            internal async void Open()
            {
                await my.RunForm(w, p, LoadList);
            }
        }

        private sealed partial class CaptureDialog
        {
            public Client owner;
            public StackPanel p;
            public Window w;
            public TextBox input;
            public TextBlock previewText;
            public StackPanel options;
            /// <summary>
            /// Sent as requestKey when a slot is booked.
            /// </summary>
            public string key;
            /// <summary>
            /// Requested meeting length; 0 means not chosen yet, which makes ShowResult offer 30,
            /// 60 and 90 minutes.
            /// </summary>
            public int minutes;
            /// <summary>
            /// Raised by Schedule and by Book. OnDebounce compares its captured copy against it to
            /// drop stale replies.
            /// </summary>
            public int sequence;
            public bool extend;
            public Func<string, Task<CaptureResult>> parse;
            public Button save;
            public Action reload;
            /// <summary>
            /// Prefixed to the slot summary; Book sets it when a slot was taken, and editing the
            /// text clears it.
            /// </summary>
            public string notice;
            public List<CheckBox> picks;
            /// <summary>
            /// Holds the input text a batch preview was built from, and is null in every other
            /// state.
            /// </summary>
            public string reviewed;
            public Action<CaptureResult> display;
            public System.Windows.Threading.DispatcherTimer debounce;
            public CalendarWindow pw;
            public DateTime baseDate;

            internal Task<CaptureResult> ParseInput(string s)
            {
                // offset is the local UTC offset in minutes, for example 480 at UTC+8, sent
                // alongside today's key and the base date's key.
                return owner.Get<CaptureResult>("POST", "/api/planner/capture", new { smart = true, text = s, today = CalendarWindow.Key(DateTime.Today), @base = CalendarWindow.Key(baseDate), minutes, extend, offset = (int)DateTimeOffset.Now.Offset.TotalMinutes });
            }

            internal void ShowResult(CaptureResult r)
            {
                CaptureReview review = new CaptureReview();
                review.dialog = this;
                review.result = r;
                picks.Clear();
                reviewed = null;
                options.Children.Clear();
                // In slots mode the save button is hidden because each slot has its own booking
                // button.
                bool b = review.result.mode == "slots";
                save.Visibility = b ? Visibility.Collapsed : Visibility.Visible;
                if (review.result.mode == "batch")
                {
                    // picks is filled in the same order as events, so IsPicked(entry, i) reads the
                    // checkbox at index i.
                    reviewed = input.Text;
                    previewText.Text = "选择要保存的日程 · 修改上方原文可重新预览";
                    foreach (Entry e in review.result.events)
                    {
                        CheckBox box = new CheckBox { IsChecked = true, Content = CalendarWindow.CaptureLabel(e), Margin = new Thickness(0, 5, 0, 5) };
                        picks.Add(box);
                        options.Children.Add(box);
                    }

                    return;
                }

                if (!b)
                {
                    previewText.Text = CalendarWindow.CaptureLabel(review.result.@event);
                    return;
                }

                // For example, after a failed booking the text is the notice, a newline, the
                // summary, and then the message on its own line if there is one.
                previewText.Text = (notice.Length > 0 ? notice + "\n" : "") + review.result.summary + (string.IsNullOrEmpty(review.result.message) ? "" : "\n" + review.result.message);
                // A reply with minutes 0 gets length buttons; each one sets minutes and calls
                // reload.
                if (review.result.minutes == 0)
                {
                    StackPanel lengths = CalendarWindow.Row();
                    options.Children.Add(lengths);
                    foreach (int n in new[] { 30, 60, 90 })
                    {
                        LengthChoice choice = new LengthChoice();
                        choice.review = review;
                        choice.dialog = this;
                        choice.length = n;
                        lengths.Children.Add(CalendarWindow.SoftAction(n + " 分钟", choice.Choose, null));
                    }
                }

                foreach (SlotChoice s in review.result.slots)
                {
                    SlotBooking booking = new SlotBooking();
                    booking.review = review;
                    booking.dialog = this;
                    booking.slot = s;
                    options.Children.Add(CalendarWindow.Btn(booking.slot.date + "　" + booking.slot.start + "–" + booking.slot.end + "　排入日历", booking.Book, null));
                    TextBlock t = CalendarWindow.Text(booking.slot.reason, 12, "#526F70", false);
                    t.TextWrapping = TextWrapping.Wrap;
                    options.Children.Add(t);
                }

                StackPanel actions = CalendarWindow.Row();
                options.Children.Add(actions);
                // Next week is offered only when no slot fits, a length is known and the search is
                // not already extended.
                if (review.result.slots.Length == 0 && review.result.minutes > 0 && !extend) actions.Children.Add(CalendarWindow.SoftAction("延到下周", review.ExtendToNextWeek, null));
                actions.Children.Add(CalendarWindow.SoftAction("调整作息", review.EditHours, null));
            }

            internal async void OnDebounce(object s, EventArgs e)
            {
                // Stopping the timer makes it fire once per pause in typing rather than on every
                // interval.
                debounce.Stop();
                string text = input.Text;
                // Captured before the await. If the user types "a" and then "ab", the first reply
                // returns with current 1 against sequence 2 and is ignored.
                int current = sequence;
                // Blank input shows usage examples and makes no request.
                if (text.Trim().Length == 0)
                {
                    previewText.Text = "例如：每天9点站会，共5次；每月15日对账，共6次\n也可输入「这周找 90 分钟看论文」";
                    return;
                }

                try
                {
                    CaptureResult result = await parse(text);
                    // Replies are also dropped while the panel is disabled, which is when a
                    // booking is running.
                    if (w.IsVisible && current == sequence && p.IsEnabled) display(result);
                }
                catch (Exception ex)
                {
                    if (w.IsVisible && current == sequence && p.IsEnabled) previewText.Text = ex.Message;
                }
            }

            internal void Schedule()
            {
                reviewed = null;
                // Raising the counter invalidates any request already in flight.
                sequence++;
                options.Children.Clear();
                save.Visibility = Visibility.Visible;
                debounce.Stop();
                // Restarting the timer pushes the tick back, so only a pause of the full interval
                // triggers a parse.
                debounce.Start();
            }

            internal void OnInputChanged(object s, TextChangedEventArgs e)
            {
                // Editing the text clears the chosen length, the extension and the notice, so the
                // new text is previewed with defaults.
                minutes = 0;
                extend = false;
                notice = "";
                reload();
            }

            internal void OnKeyDown(object s, KeyEventArgs e)
            {
                // Only plain Enter is caught; with Shift or Ctrl held the key passes through.
                if (e.Key == System.Windows.Input.Key.Return && Keyboard.Modifiers == ModifierKeys.None)
                {
                    e.Handled = true;
                    // Key repeats are ignored, and the click is raised only when the panel is
                    // enabled and save is visible, so slots mode never saves this way.
                    if (!e.IsRepeat && p.IsEnabled && save.IsVisible) save.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                }
            }

            internal void FocusInput(object s, EventArgs e)
            {
                w.Activate();
                input.Focus();
            }

            internal void OnClosed(object s, EventArgs e)
            {
                // Stopping the timer keeps a pending tick from parsing after the window has
                // closed.
                debounce.Stop();
                pw.captureWindow = null;
            }

            internal bool IsPicked(Entry entry, int i)
            {
                // An unchecked or indeterminate (null) box counts as not picked.
                return picks[i].IsChecked == true;
            }

            internal sealed class CaptureReview
            {
                public CaptureDialog dialog;
                public CaptureResult result;

                internal void ExtendToNextWeek()
                {
                    dialog.extend = true;
                    dialog.reload();
                }

                internal void EditHours()
                {
                    // The preview reloads only when EditSlotHours returns true.
                    if (dialog.pw.EditSlotHours(dialog.w, dialog.owner, result.prefs)) dialog.reload();
                }
            }

            internal sealed class LengthChoice
            {
                public CaptureReview review;
                public CaptureDialog dialog;
                public int length;

                internal void Choose()
                {
                    dialog.minutes = length;
                    dialog.reload();
                }
            }

            internal sealed class SlotBooking
            {
                public CaptureReview review;
                public CaptureDialog dialog;
                public SlotChoice slot;

                internal async void Book()
                {
                    // The enabled flag doubles as a busy guard, so a second click during a booking
                    // returns at once.
                    if (!dialog.p.IsEnabled) return;
                    dialog.p.IsEnabled = false;
                    // Raising sequence discards any preview request still pending from earlier
                    // typing.
                    dialog.sequence++;
                    dialog.notice = "";
                    try
                    {
                        try
                        {
                            PlannerResult result = await dialog.owner.Get<PlannerResult>("POST", "/api/planner/book-slot", new { date = slot.date, start = slot.start, end = slot.end, title = review.result.title, requestKey = dialog.key, offset = (int)DateTimeOffset.Now.Offset.TotalMinutes });
                            if (result.saved)
                            {
                                // The calendar moves to the booked date and the dialog closes
                                // before the calendar is synced.
                                dialog.pw.day = DateTime.Parse(slot.date);
                                dialog.w.Close();
                                await dialog.pw.Sync(false);
                            }
                            else
                            {
                                // The slot was no longer free, so the notice is set and reload
                                // searches again; the notice then shows above the new summary.
                                dialog.notice = "原时段已不可用，已重新查找。";
                                dialog.reload();
                            }
                        }
                        catch (Exception ex)
                        {
                            dialog.previewText.Text = ex.Message;
                        }
                    }
                    finally
                    {
                        // The panel is re-enabled even after a failure or after the window has
                        // closed.
                        dialog.p.IsEnabled = true;
                    }
                }
            }
        }
    }
}
