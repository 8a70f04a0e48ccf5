/*
 * Builds the main calendar window in code: a rounded, transparent frame holding a title band, a
 * navigation toolbar, a calendar area beside a day detail pane, and a status row. The constructor
 * restores size, position, theme and pin state from the settings object, then either loads demo
 * data or the stored agenda and renders once. In render-only mode it stops there. Otherwise it
 * adds a tray icon and menu, identity and reminder checks after first render, a 15-second poll,
 * and close handling that can hide to the tray instead of exiting.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace Cydalor {
public partial class CalendarWindow : Window {
 /// <summary>
 /// When renderOnly is true, construction ends right after the first Render, so no tray icon,
 /// timers, reminders or close handling are set up.
 /// </summary>
 internal CalendarWindow(bool renderOnly,Settings settings) {
  cfg=settings;SelectTheme(cfg.theme);Icon=MarkSource;Title="时屿日历";
  FontFamily=new FontFamily("SimSun, Songti SC, Microsoft YaHei UI");UseLayoutRounding=true;TextOptions.SetTextFormattingMode(this,TextFormattingMode.Display);
  WindowStyle=WindowStyle.None;AllowsTransparency=true;Background=Brushes.Transparent;ResizeMode=ResizeMode.CanResizeWithGrip;MinWidth=650;MinHeight=440;
  // Saved size is clamped between the minimums and the work area; for example a saved width of 300
  // becomes 650, and 5000 on a 1920-wide work area becomes 1920.
  Width=Math.Min(Math.Max(cfg.w,MinWidth),SystemParameters.WorkArea.Width);Height=Math.Min(Math.Max(cfg.h,MinHeight),SystemParameters.WorkArea.Height);WindowStartupLocation=WindowStartupLocation.CenterScreen;
  // The saved position is used only if x is not -1 and the top-left corner lies inside the virtual
  // screen, at least 80 px from its right edge and 60 px from its bottom; otherwise the window
  // stays centered.
  if(cfg.x>=SystemParameters.VirtualScreenLeft&&cfg.y>=SystemParameters.VirtualScreenTop&&cfg.x<SystemParameters.VirtualScreenLeft+SystemParameters.VirtualScreenWidth-80&&cfg.y<SystemParameters.VirtualScreenTop+SystemParameters.VirtualScreenHeight-60&&cfg.x!=-1){WindowStartupLocation=WindowStartupLocation.Manual;Left=cfg.x;Top=cfg.y;}
  // The theme is selected again here because the palette it reads is only assigned on this line.
  ResourceDictionary theme=(ResourceDictionary)System.Windows.Markup.XamlReader.Load(Assembly.GetExecutingAssembly().GetManifestResourceStream("Theme.xaml"));Resources.MergedDictionaries.Add(theme);palette=theme;SelectTheme(cfg.theme);Topmost=cfg.pinned;
  // The theme is merged into the frame as well, and Backdrop runs last because it paints the frame
  // assigned above.
  frame=new Border{CornerRadius=new CornerRadius(16),BorderThickness=new Thickness(1),BorderBrush=BrushOf("#6689B9BE")};frame.Resources.MergedDictionaries.Add(theme);frame.SetValue(TextElement.FontFamilyProperty,FontFamily);Grid shell=new Grid();frame.Child=shell;shell.Children.Add(surface);frame.UseLayoutRounding=true;Content=frame;Backdrop();
  // The four surface rows are, in order, the title band, the toolbar strip, the calendar layout
  // and the status row.
  surface.Margin=new Thickness(22,13,22,12);AutoRow(surface);AutoRow(surface);FillRow(surface);AutoRow(surface);
  DockPanel band=new DockPanel();StackPanel actions=Row();DockPanel.SetDock(actions,Dock.Right);actions.Children.Add(ToolbarAction("设置",OpenSettings));account=ToolbarAction("登录 / 注册",Account);actions.Children.Add(account);actions.Children.Add(ToolbarAction("—",HideCalendar,"隐藏到托盘"));actions.Children.Add(ToolbarAction("×",Close,"关闭窗口"));band.Children.Add(actions);StackPanel brand=Row();brand.Children.Add(AppMark(28));TextBlock title=Text("时屿日历",16,"#F1FBF6",true);title.Margin=new Thickness(10,0,0,0);brand.Children.Add(title);
  // Double-clicking the title toggles maximized; a single press starts a drag. Both are skipped
  // while Docked.
  brand.Background=Brushes.Transparent;brand.Cursor=Cursors.SizeAll;brand.ToolTip="拖动调整位置";WireDrag(brand,false);brand.MouseLeftButtonDown+=(s,e)=>{if(!Docked){if(e.ClickCount==2){WindowState=WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized;return;}DragMove();}};band.Children.Add(brand);Place(surface,band,0,0);
  // Ctrl+Z is consumed only when an undo is pending and contents are not masked; key repeats are
  // swallowed without undoing again.
  DockPanel strip=new DockPanel{Margin=new Thickness(0,12,0,12)};StackPanel controls=Row();DockPanel.SetDock(controls,Dock.Right);this.PreviewKeyDown+=(s,e)=>{if(e.Key==System.Windows.Input.Key.Z&&Keyboard.Modifiers==ModifierKeys.Control&&undoKey!=null&&!cfg.masked){e.Handled=true;if(!e.IsRepeat)UndoShortcut();}};StackPanel tools=Row();tools.Children.Add(ToolbarAction("‹",delegate{Move(-1);},"上一页"));tools.Children.Add(ToolbarAction("今天",delegate{SelectDay(DateTime.Today);}));tools.Children.Add(ToolbarAction("›",delegate{Move(1);},"下一页"));Border period=Box(tools,"#314D635B",6,0);period.VerticalAlignment=VerticalAlignment.Center;controls.Children.Add(period);
  // Each click moves one step through the views: month (both flags false), then week, then full
  // day, then back to month.
  mode=ToolbarAction("周视图",delegate{if(weekView){weekView=false;fullDay=true;}else if(fullDay){fullDay=false;}else weekView=true;Render();Reveal(layout);});controls.Children.Add(mode);controls.Children.Add(ToolbarAction("工作台",TodayBoard,"今日工作台 · 空档与明日安排"));controls.Children.Add(ToolbarAction("搜索",FindSchedule,"搜索日程或跳到指定日期"));controls.Children.Add(ToolbarAction("速记",delegate{CaptureLine(day);},"一句话记日程，可设置全局快捷键"));Button add=Btn("＋ 记日程",QuickAdd);AccentButton(add);controls.Children.Add(add);strip.Children.Add(controls);
  StackPanel titles=new StackPanel();monthTitle=Text("",33,"#F4FAF6",true);titles.Children.Add(monthTitle);monthSub=Text("",12,"#BFDFDB",false);titles.Children.Add(monthSub);strip.Children.Add(titles);Place(surface,strip,1,0);
  // The second column is the fixed 270 px side pane that holds the day details.
  layout.ColumnDefinitions.Add(new ColumnDefinition());side=new ColumnDefinition{Width=new GridLength(270)};layout.ColumnDefinitions.Add(side);Place(surface,layout,2,0);
  calendarArea=Box(monthGrid,"#182A606A",10,0);calendarArea.Margin=new Thickness(0,0,12,0);Place(layout,calendarArea,0,0);
  Grid dayPane=new Grid();AutoRow(dayPane);AutoRow(dayPane);FillRow(dayPane);dayTitle=Text("",24,"#1E4348",true);daySub=Text("",12,"#526F70",false);daySub.Margin=new Thickness(0,4,0,14);DockPanel dayHead=new DockPanel();closeDayDetails=Btn("收起",delegate{monthDetailOpen=false;ApplyDayLayout();},"收起每日详情");DockPanel.SetDock(closeDayDetails,Dock.Right);dayHead.Children.Add(closeDayDetails);dayHead.Children.Add(dayTitle);Place(dayPane,dayHead,0,0);Place(dayPane,daySub,1,0);Place(dayPane,new ScrollViewer{Style=(Style)FindResource("CalendarScroll"),Content=agenda,VerticalScrollBarVisibility=ScrollBarVisibility.Auto},2,0);
  // The interval is one millisecond longer than the system double-click time, so a pending
  // single-click layout change fires only after a double click can no longer arrive.
  monthLayoutTimer.Interval=TimeSpan.FromMilliseconds(WinForms.SystemInformation.DoubleClickTime+1);
  monthLayoutTimer.Tick+=(s,e)=>{monthLayoutTimer.Stop();
    // Render rebuilds the month labels, so the focused entry's label is found again by matching
    // its Tag and refocused. Calendar feeds are refreshed for the new year only once desktopReady
    // is set.
    if(displayedMonth!=MonthStart(day)){TextBlock preserved=Keyboard.FocusedElement as TextBlock;Entry target=monthLabels.Contains(preserved)?preserved.Tag as Entry:null;Render();if(target!=null){TextBlock replacement=monthLabels.FirstOrDefault(t=>t.Tag==target);if(replacement!=null)replacement.Focus();}if(desktopReady)UpdateCalendarFeeds(day.Year,false);}
    else ApplyDayLayout();
  };Closed+=(s,e)=>monthLayoutTimer.Stop();
  detailArea=Box(dayPane,"#F2EFF5ED",12,18);Place(layout,detailArea,0,1);
  // Clicking the status text starts sign-in only when the login has expired and no existing dialog
  // could be brought forward.
  DockPanel statusRow=new DockPanel{Margin=new Thickness(0,10,0,0)};undoShortcut=Btn("撤销改期",UndoShortcut);undoShortcut.Visibility=Visibility.Collapsed;DockPanel.SetDock(undoShortcut,Dock.Right);statusRow.Children.Add(undoShortcut);status=Text("",12,"#CCE2DF",false);status.MouseLeftButtonUp+=(s,e)=>{if(loginExpired&&!ActivateExistingDialog())SignIn(false);};statusRow.Children.Add(status);Place(surface,statusRow,3,0);
  // The custom resize grip starts collapsed.
  sizeGrip=new System.Windows.Controls.Primitives.Thumb{Width=20,Height=20,HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Bottom,Cursor=Cursors.SizeNWSE,ToolTip="拖动调整大小",Visibility=Visibility.Collapsed};
  FrameworkElementFactory gripMark=new FrameworkElementFactory(typeof(TextBlock));gripMark.SetValue(TextBlock.TextProperty,"◢");gripMark.SetValue(TextBlock.ForegroundProperty,BrushOf("#BDD9D4"));gripMark.SetValue(TextBlock.TextAlignmentProperty,TextAlignment.Right);sizeGrip.Template=new ControlTemplate(typeof(System.Windows.Controls.Primitives.Thumb)){VisualTree=gripMark};shell.Children.Add(sizeGrip);WireDrag(sizeGrip,true);
  if(renderOnly)Demo();else LoadAgenda();Render();
  if(renderOnly)return;
  Loaded+=(s,e)=>Reveal(surface);
  Loaded+=WindowShown;
  // The tray icon is taken from the running executable and is disposed when the window closes.
  trayIcon=System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
  tray=new WinForms.NotifyIcon{Text="时屿日历 "+VersionString,Icon=trayIcon,Visible=true};
  WinForms.ContextMenuStrip trayMenu=new WinForms.ContextMenuStrip();
  trayMenu.Items.Add("显示日历",null,delegate{Restore();});
  trayMenu.Items.Add("找回日历到当前屏幕",null,delegate{ShowOnCurrentScreen(true);});
  trayMenu.Items.Add("隐藏日历",null,delegate{HideCalendar();});
  trayMenu.Items.Add("显示 / 隐藏日程内容",null,delegate{ToggleContents();});
  trayMenu.Items.Add("设置…",null,delegate{OpenSettings();});
  trayMenu.Items.Add("关于与帮助",null,delegate{ShowHelp();});
  // Setting quitting first makes the Closing handler let the window close even when close-to-tray
  // is on.
  trayMenu.Items.Add("退出时屿日历",null,delegate{quitting=true;Close();});
  tray.ContextMenuStrip=trayMenu;tray.MouseClick+=(s,e)=>{if(e.Button==WinForms.MouseButtons.Left)Restore();};
  // Minimizing hides the window to the tray instead of leaving it on the taskbar.
  StateChanged+=(s,e)=>{if(WindowState==WindowState.Minimized)HideCalendar();};
  // Reminders and the daily planner run only after the identity check succeeds. A countdown or
  // event reminder for today replaces the planner check.
  ContentRendered+=async(s,e)=>{if(await EnsureIdentity(false)){DonationNotice();if(CountdownAlertDay(DateTime.Today)||EventReminderCandidate(DateTime.Today))Reminder();else CheckDailyPlanner();}};
  timer.Interval=TimeSpan.FromSeconds(15);timer.Tick+=async(s,e)=>await PollAsync();timer.Start();
  // Ending the Windows session sets quitting so a close-to-tray setting cannot block shutdown.
  Application.Current.SessionEnding+=(s,e)=>quitting=true;
  // Closed releases the tray icon and reminder windows and saves preferences. Closing only stops
  // polling and releases the desktop when the close is not redirected to the tray.
  Closing+=(s,e)=>{if(cfg.closeToTray&&!quitting){e.Cancel=true;HideCalendar();}else{timer.Stop();ReleaseDesktop();}};Closed+=(s,e)=>{CancelReminderWindows();tray.Visible=false;tray.Dispose();trayIcon.Dispose();SavePreferences();};
 }
 /// <summary>
 /// The backdrop opacity is clamped to between 0.45 and 1, so a setting of 0.2 renders at 0.45.
 /// </summary>
 void Backdrop() {SolidColorBrush fill=new SolidColorBrush(ColorOf("#203C37"));fill.Opacity=Math.Max(.45,Math.Min(1,cfg.opacity));frame.Background=fill;}
 static System.Windows.Media.Color ColorOf(string x) {return ThemeColor(x);}
}
}
