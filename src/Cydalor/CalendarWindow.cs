/*
 * Holds the state of the main calendar window and the small static builders it uses to make its
 * WPF controls in code. BrushOf feeds colours to Text and Box, and Btn underlies ToolbarAction.
 * Key produces the date strings used as preference values. DayInfo joins the optional day
 * annotations into one line. HolidayNotice shows a tray balloon once per holiday and saves
 * preferences so the balloon is not repeated.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace Cydalor {
  public partial class CalendarWindow : Window {
    const double HourHeight = 48, Axis = 48;
    public const string VersionString = "1.22.0";
    Settings cfg; Client client; List<Entry> events = new List<Entry>(); DateTime day = DateTime.Today; bool quitting;
    Icon trayIcon; Grid surface = new Grid(), layout = new Grid(), monthGrid = new Grid(); StackPanel agenda = new StackPanel();
    TextBlock monthTitle, monthSub, dayTitle, daySub, status; Button account, mode;
    ColumnDefinition side;
    Border calendarArea, detailArea;
    bool fullDay, loading, pendingSync, preview;
    DateTime lastCellDate, displayedMonth; bool monthDetailOpen; Button closeDayDetails;
    readonly DispatcherTimer monthLayoutTimer = new DispatcherTimer();
    DispatcherTimer timer = new DispatcherTimer(); Forms.NotifyIcon tray;
    long lastRevision; long usedBytes, quotaBytes;
    readonly List<TextBlock> monthLabels = new List<TextBlock>();
    DateTime clockDate; ProgressBar monthClock; Grid timeMarker;
    TermInfo semester; string lastWarning;
    Window captureWindow; Button undoShortcut; Client undoOwner; string undoKey;
    bool shortcutBusy;
    bool weekView; double weekScroll; DateTime weekFirst;
    Border weekClock; DateTime lastGoodSync;
    readonly Dictionary<string, DateTime> delivered = new Dictionary<string, DateTime>();
    static int currentTheme;
    ResourceDictionary palette;
    readonly Dictionary<int, DateTime> lastFeed = new Dictionary<int, DateTime>();
    readonly Dictionary<int, string> feedState = new Dictionary<int, string>();
    readonly Dictionary<int, System.Threading.Tasks.Task> updatingYears = new Dictionary<int, System.Threading.Tasks.Task>();
    DesktopHost host; System.Windows.Interop.HwndSource messageSource;
    Border frame; System.Windows.Controls.Primitives.Thumb sizeGrip;
    bool calendarHidden, switching, desktopReady;
    string shellNotice = "";
    readonly List<Window> temporarilyHiddenDialogs = new List<Window>();
    readonly List<Action> privacyUpdates = new List<Action>();
    readonly Dictionary<string,int> registrations=new Dictionary<string,int>();
    readonly DispatcherTimer geometryTimer = new DispatcherTimer();
    bool showingSnapshot, loginExpired; string syncLabel;
    readonly Dictionary<long, DateTime> snoozed=new Dictionary<long, DateTime>();
    readonly Dictionary<long,string> snoozeSchedule=new Dictionary<long,string>();
    Window reminderWindow;readonly List<long> displayedReminders=new List<long>();
    /// <summary>
    /// Brushes are cached per hex string; a missing or frozen cached brush is replaced with a new
    /// one, so callers always get an unfrozen brush that later lookups share.
    /// </summary>
    static System.Windows.Media.Brush BrushOf(string hex) {
      System.Windows.Media.SolidColorBrush b; if(!themeBrushes.TryGetValue (hex,out b) || b.IsFrozen) { themeBrushes[hex]=b=new System.Windows.Media.SolidColorBrush (ThemeColor (hex)); } return b;
    }
    /// <summary>
    /// The bold flag maps to SemiBold rather than Bold, and text is always vertically centred.
    /// </summary>
    static TextBlock Text(string value, double size, string color, bool bold=false) => new TextBlock { Text = value, FontSize = size, Foreground = BrushOf(color), FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center };
    static StackPanel Row() => new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// When no tip is given, the tooltip repeats the button text; the click handler ignores sender
    /// and event arguments and just runs the action.
    /// </summary>
    static Button Btn(string text, Action fn, string tip=null) {
      var b = new Button { Content = text, ToolTip = tip ?? text };
      b.Click += (s,e)=>fn(); return b;
    }
    /// <summary>
    /// Builds on Btn and only overrides the background and padding, so tooltip and click behaviour
    /// are the same as Btn.
    /// </summary>
    static Button ToolbarAction(string label, Action action, string hint=null) {
      var button = Btn (label, action, hint);
      button.Background = System.Windows.Media.Brushes.Transparent;
      button.Padding = new Thickness (8,5,8,5);
      return button;
    }
    static Border Box(UIElement child, string color, double radius, double pad) => new Border { Child=child, Background=BrushOf(color), CornerRadius = new CornerRadius(radius), Padding = new Thickness(pad) };
    /// <summary>
    /// The row and column are set before the child is added, so it never appears in the wrong cell.
    /// </summary>
    static void Place(Grid g, UIElement child, int r, int c) { Grid.SetRow(child,r); Grid.SetColumn(child,c); g.Children.Add(child); }
    static void AutoRow(Grid g) => g.RowDefinitions.Add(new RowDefinition{Height = GridLength.Auto});
    static void FillRow(Grid g) => g.RowDefinitions.Add(new RowDefinition());
    /// <summary>
    /// The invariant culture keeps the digits and hyphens the same whatever the user's locale, so
    /// stored keys such as the last holiday notice compare correctly.
    /// </summary>
    static string Key(DateTime d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    static DateTime MonthStart(DateTime d) => new DateTime(d.Year, d.Month, 1);
    /// <summary>
    /// IndexOf returns -1 for a colour not in Colors, and Math.Max turns that into 0, so unknown
    /// colours fall back to the first slot.
    /// </summary>
    static int ColorIndex(Entry e) => Math.Max(0, Array.IndexOf(Colors, e.color));
    /// <summary>
    /// Disabled options and any empty annotation produce "", and these are filtered out before
    /// joining. If only the weekday and the lunar date remain, the result has exactly one separator
    /// between them.
    /// </summary>
    string DayInfo(DateTime date) {
      string sep="  ·  ";
      string[] parts={date.ToString("dddd",Chinese),TeachingWeek(date),
        cfg.showLunar? "农历"+Almanac.Lunar(date,true):"",cfg.showTerms?Almanac.Term(date):"",
        cfg.showHolidays?Almanac.Holiday(date):""};
      return string.Join(sep,parts.Where(x=>x.Length>0));
    }
    void HolidayNotice() {
      var today=DateTime.Today;
      // Exits when notices are off, no tray icon exists, or today's key is already recorded.
      if(!cfg.notifyHoliday || tray==null || cfg.lastHolidayNotice==Key(today)) return;
      // Notifies only when today has a holiday and yesterday's holiday name differs, so a
      // multi-day holiday raises a single balloon on its first day.
      var current=Almanac.Holiday(today); if(current=="" || current==Almanac.Holiday(today.AddDays(-1))) return;
      tray.ShowBalloonTip(6500,"时屿日历",today.ToString("M月d日")+"  ·  "+current,Forms.ToolTipIcon.Info);
      // Recording the key and saving at once stops a restart later the same day from showing the
      // balloon again.
      cfg.lastHolidayNotice=Key(today);SavePreferences();
    }
    /// <summary>
    /// Loads settings from storage and passes them to the two-argument constructor.
    /// </summary>
    public CalendarWindow(bool renderOnly) : this(renderOnly, Settings.Load()) { }
  }
}
