/*
 * Reminder popups, window chrome handlers, tray and timer hooks, style tables and JSON shapes for
 * the calendar window. ShowReminders merges newly due entries into displayedReminders, throws away
 * any open popup and builds one fresh popup listing every still-open entry. Each popup button acts
 * and then calls ShowReminders with an empty list, so the popup is rebuilt without that entry.
 * WindowShown does first-run setup, TimerTick then drives the clock, reminders, feeds and sync,
 * and closing either hides to the tray or tears down the timer, tray icon and desktop hooks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Forms = System.Windows.Forms;

namespace Cydalor
{
	public partial class CalendarWindow : Window
	{
		static readonly System.Globalization.CultureInfo Chinese = System.Globalization.CultureInfo.GetCultureInfo("zh-CN");
		/// <summary>
		/// Colors, Ink, Dark and EventPapers each hold four entries in matching order; keep their
		/// lengths equal when adding one.
		/// </summary>
		static readonly string[] Colors = { "湖蓝", "薄荷", "琥珀", "藤紫" };
		static readonly string[] Ink = { "#8AD4F6", "#9AE0BD", "#FFD09B", "#D1B7F6" };
		static readonly string[] Dark = { "#256A8C", "#357754", "#926027", "#74598B" };
		static readonly System.Windows.Media.FontFamily WeekFace = new System.Windows.Media.FontFamily("Segoe UI, Microsoft YaHei UI, Microsoft YaHei");
		static readonly string[] EventPapers = { "#DCEBF2", "#DDECE2", "#F4E7CE", "#E9E1F0" };
		static readonly int[] leads = { 0, 5, 15, 30 };
		void ShowReminders(IEnumerable<Entry> due)
		{
			// Ids already shown are skipped, so each id appears at most once in the set.
			foreach (var e in due) if (!displayedReminders.Contains(e.id)) displayedReminders.Add(e.id);
			// The field is cleared before Close so the old popup's Closed handler sees a different
			// window and leaves displayedReminders intact.
			if (reminderWindow != null) { var old = reminderWindow; reminderWindow = null; old.Close(); }
			// Ids whose entry is missing or done drop out of the popup here but stay in the set
			// until it is cleared.
			var items = displayedReminders.Select(id => events.Find(e => e.id == id && !e.done)).Where(e => e != null).ToList();
			// With nothing left to show, no popup is built and the set is reset.
			if (items.Count == 0) { displayedReminders.Clear(); return; }
			// Captured so every button can check that the same account is still signed in.
			var owner = client;
			var area = SystemParameters.WorkArea;
			var panel = new StackPanel { Margin = new Thickness(14) };
			// Size is capped at 380 by 460 or the work area if smaller; it is not activated so it
			// does not take focus from other windows.
			var popup = new Window { Title = "时屿日历 · 日程提醒", Width = Math.Min(380, area.Width), MaxHeight = Math.Min(460, area.Height), SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, ShowActivated = false, Topmost = true, ShowInTaskbar=false, Background = BrushOf("#F3F7F2"), Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
			// Assumes the main window has at least one merged dictionary; the popup reuses it for
			// its styles.
			popup.Resources.MergedDictionaries.Add(Resources.MergedDictionaries[0]);
			reminderWindow = popup;
			// Re-anchored on every resize because SizeToContent changes the height; e.g. work area
			// right 1920 and width 380 gives Left 1532.
			popup.SizeChanged += (s, e) => { popup.Left = area.Right - popup.ActualWidth - 8; popup.Top = area.Bottom - popup.ActualHeight - 8; };
			// Only a user-closed current popup clears the set, so dismissed reminders are not
			// shown again on the next rebuild.
			popup.Closed += (s, e) => { if (reminderWindow == popup) { reminderWindow = null; displayedReminders.Clear(); } };
			foreach (var entry in items)
			{
				// Copied so each closure keeps its own entry's id.
				long id = entry.id;
				var buttons = new WrapPanel();
				// In masked mode the heading hides both the time and the title.
				var title = Text(cfg.masked ? "即将有一项日程" : entry.TimeLabel + "  " + entry.title, 15, "#24484A", true);
				title.TextWrapping = TextWrapping.Wrap; panel.Children.Add(title);
				panel.Children.Add(buttons);
				Action<string> act = delegate(string action)
				{
					// If another account is now active, all reminder windows are cancelled instead
					// of acting.
					if (!CurrentAccount(owner)) { CancelReminderWindows(); return; }
					// Looked up again because the entry may have been completed or removed since
					// the popup was built.
					var current = events.Find(e => e.id == id && !e.done);
					// Rebuilds the popup without this id; if it was the last one, the popup simply
					// closes.
					displayedReminders.Remove(id); ShowReminders(new Entry[0]);
					if (current == null) { MessageBox.Show("这条日程已完成或删除。", "时屿日历"); return; }
					// Snooze is ten minutes from the click, e.g. 9:03 gives 9:13, stored with the
					// entry's current schedule and persisted.
					if (action == "later") { snoozed[id] = DateTime.Now.AddMinutes(10); snoozeSchedule[id] = Schedule(current); SaveReminderState(); return; }
					// Join falls through to viewing when masked or when no meeting target exists.
					if (action == "join" && !cfg.masked && MeetingTarget(current) != null) { JoinMeeting(current); return; }
					// The date must be exactly yyyy-MM-dd; any other format throws here.
					Restore(); weekView = false; monthDetailOpen = true; SelectDay(DateTime.ParseExact(current.date, "yyyy-MM-dd", null));
					// UpdateLayout runs first so the matching agenda card exists in layout before
					// it is focused and scrolled to.
					foreach (var box in agenda.Children.OfType<Border>()) if (box.Tag is Entry && ((Entry)box.Tag).id == id) { box.UpdateLayout(); box.Focus(); box.BringIntoView(); break; }
				};

				title.Cursor = Cursors.Hand; title.MouseLeftButtonUp += (s, e) => act("view");
				buttons.Children.Add(SoftAction("查看日程", () => act("view"), null));
				if (!cfg.masked && MeetingTarget(entry) != null) buttons.Children.Add(SoftAction("加入会议", () => act("join"), null));
				buttons.Children.Add(SoftAction("10 分钟后提醒", () => act("later"), null));
			}
			popup.Show();
		}
		/// <summary>
		/// When docked, the header ignores clicks; otherwise a double click toggles maximize and a
		/// single press drags.
		/// </summary>
		void HeaderMouseDown(object s, MouseButtonEventArgs e) { if (!Docked) { if (e.ClickCount == 2) WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; else DragMove(); } }
		/// <summary>
		/// Ctrl alone is required; held-key repeats are swallowed but only the first press undoes.
		/// </summary>
		void WindowKeyDown(object s, KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Z && Keyboard.Modifiers == ModifierKeys.Control && undoKey != null && !cfg.masked) { e.Handled = true; if (!e.IsRepeat) UndoShortcut(); } }
		void PreviousPeriod() { Move(-1); }
		void GoToday() { SelectDay(DateTime.Today); }
		void NextPeriod() { Move(1); }
		/// <summary>
		/// The flags cycle weekView → fullDay → neither → weekView.
		/// </summary>
		void CycleView() { if (weekView) { weekView = false; fullDay = true; } else if (fullDay) fullDay = false; else weekView = true; Render(); Reveal(layout); }
		void CaptureForDay() { CaptureLine(day); }
		void CloseMonthDetail() { monthDetailOpen = false; ApplyDayLayout(); }
		/// <summary>
		/// If the month changed, re-render and restore focus to the label for the same entry; feeds
		/// refresh only once the desktop is ready, otherwise only the day layout is reapplied.
		/// </summary>
		void MonthLayoutTick(object s, EventArgs e) { monthLayoutTimer.Stop(); if (displayedMonth != MonthStart(day)) { var focused = Keyboard.FocusedElement as TextBlock; Entry target = monthLabels.Contains(focused) ? focused.Tag as Entry : null; Render(); if (target != null) { var restored = monthLabels.FirstOrDefault(t => t.Tag == target); if (restored != null) restored.Focus(); } if (desktopReady) UpdateCalendarFeeds(day.Year, false); } else ApplyDayLayout(); }
		void StopMonthLayoutTimer(object s, EventArgs e) { monthLayoutTimer.Stop(); }
		void StatusClicked(object s, MouseButtonEventArgs e) { if (loginExpired && !ActivateExistingDialog()) SignIn(false); }
		void RevealSurface(object s, RoutedEventArgs e) { Reveal(surface); }
		void TrayOpen(object s, EventArgs e) { Restore(); }
		void TrayShowHere(object s, EventArgs e) { ShowOnCurrentScreen(true); }
		void TrayHide(object s, EventArgs e) { HideCalendar(); }
		void TrayToggleContents(object s, EventArgs e) { ToggleContents(); }
		void TraySettings(object s, EventArgs e) { OpenSettings(); }
		void TrayHelp(object s, EventArgs e) { ShowHelp(); }
		/// <summary>
		/// Setting quitting first stops WindowClosing from cancelling into the tray.
		/// </summary>
		void TrayQuit(object s, EventArgs e) { quitting = true; Close(); }
		void TrayMouseClick(object s, Forms.MouseEventArgs e) { if (e.Button == Forms.MouseButtons.Left) Restore(); }
		void WindowStateChangedToTray(object s, EventArgs e) { if (WindowState == WindowState.Minimized) HideCalendar(); }
		/// <summary>
		/// Runs setup only while desktopReady is false; --show-updated overrides startHidden, and
		/// sync runs only with a stored token.
		/// </summary>
		async void WindowShown(object s, EventArgs e) { if (!desktopReady) { InitDesktop(); if (cfg.startHidden && !Environment.GetCommandLineArgs().Contains("--show-updated")) HideCalendar(); UpdateCalendarFeeds(day.Year, false); if (cfg.Token().Length > 0) await Sync(!cfg.startHidden); } }
		/// <summary>
		/// Each tick syncs only when a token is stored.
		/// </summary>
		async void TimerTick(object s, EventArgs e) { UpdateClock(DateTime.Now); DueReminders(); HolidayNotice(); UpdateCalendarFeeds(day.Year, false); if (!string.IsNullOrEmpty(cfg.Token())) await Sync(false); }
		/// <summary>
		/// Marks quitting so a session end closes instead of hiding to the tray.
		/// </summary>
		void SessionEnding(object s, SessionEndingCancelEventArgs e) { quitting = true; }
		/// <summary>
		/// Hiding cancels the close; a real close stops the timer and releases the desktop hooks.
		/// </summary>
		void WindowClosing(object s, System.ComponentModel.CancelEventArgs e) { if (cfg.closeToTray && !quitting) { e.Cancel = true; HideCalendar(); } else { timer.Stop(); ReleaseDesktop(); } }
		/// <summary>
		/// The tray icon is hidden before disposal, and preferences are saved last.
		/// </summary>
		void WindowClosed(object s, EventArgs e) { CancelReminderWindows(); tray.Visible = false; tray.Dispose(); trayIcon.Dispose(); SavePreferences(); }
		static string KeyOf(KeyValuePair<string, DateTime> p) { return p.Key; }
		static readonly System.Windows.Media.Imaging.BitmapImage MarkSource = LoadMark();
		/// <summary>
		/// Matches a leading time with ASCII or full-width digits and colon; e.g. "9：30 standup"
		/// gives h=9, m=30, while "9:305" fails the lookahead.
		/// </summary>
		static readonly System.Text.RegularExpressions.Regex LeadingClock = new System.Text.RegularExpressions.Regex("^(?<h>[0-9０-９]{1,2})\\s*[:：]\\s*(?<m>[0-9０-９]{1,2})(?![0-9０-９:：])");
		internal static readonly int ShowCalendarMessage = DesktopHost.RegisterWindowMessage("Cydalor.ShowCalendar.v1");
		/// <summary>
		/// Raised by the shell when the taskbar is recreated.
		/// </summary>
		static readonly int ShellRestarted = DesktopHost.RegisterWindowMessage("TaskbarCreated");
		/// <summary>
		/// ThemeHues and ThemeNames each hold four entries in matching order.
		/// </summary>
		static readonly double[] ThemeHues = { 0, 218, 267, 19 };
		static readonly string[] ThemeNames = new[] { "墨绿", "深海蓝", "暮紫", "赤陶" };
		/// <summary>
		/// Static, so the cache is shared by every window instance.
		/// </summary>
		static readonly Dictionary<string, SolidColorBrush> themeBrushes = new Dictionary<string, SolidColorBrush>();
		public class SlotChoice { public string date { get; set; } public string start { get; set; } public string end { get; set; } public string reason { get; set; } }
		public class SlotHours { public int buffer { get; set; } public string days { get; set; } public string hours { get; set; } public string dates { get; set; } }
		public class CaptureResult { public Entry[] events { get; set; } public string mode { get; set; } public Entry @event { get; set; } public string title { get; set; } public int minutes { get; set; } public string summary { get; set; } public string message { get; set; } public SlotChoice[] slots { get; set; } public SlotHours prefs { get; set; } public string[] warnings { get; set; } public Entry[] reviewItems { get; set; } public Entry[] entries { get; set; } public Entry[] series { get; set; } public ConflictPair[] conflicts { get; set; } public CaptureDigest digest { get; set; } public string serial { get; set; } public int expectedCount { get; set; } public bool? cross { get; set; } public int reminder { get; set; } public int? remind { get; set; } public string action { get; set; } public string key { get; set; } public long movedId { get; set; } public string target { get; set; } public long moveId { get; set; } public int moveVersion { get; set; } public bool moveFollowing { get; set; } public Entry item { get; set; } public bool following { get; set; } }
		public class ReleaseInfo { public string version { get; set; } public string[] changes { get; set; } public string msi { get; set; } }
		public sealed class ReleaseNote { public string version { get; set; } public string[] changes { get; set; } }
		/// <summary>
		/// Both maps are keyed by string with a timestamp value.
		/// </summary>
		public class ReminderState { public Dictionary<string, DateTime> sent { get; set; } public Dictionary<string, DateTime> later { get; set; } }
	}
}
