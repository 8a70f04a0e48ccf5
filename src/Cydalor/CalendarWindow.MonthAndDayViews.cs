/*
 * Builds and drives the calendar's month and day views, the meeting-join links, the live clock
 * markers and the program entry point. Render rebuilds the month grid and the agenda from the
 * shared events list, cfg flags and the selected day; clicks on month cells change the selection
 * in place, and UpdateClock keeps the progress bar and timeline marker current between renders.
 * Main either renders a preview PNG off-screen or enforces one running instance, adjusts the
 * stored server setting and runs the window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using Forms = System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
namespace Cydalor {
public partial class CalendarWindow : Window {
    /// <summary>
    /// Fills preview data: twenty entries spread over the current month by (i*7+i/4) modulo its day
    /// count, so i=5 in a 30-day month gives (35+0)%30=5, the 6th; today is skipped, then three
    /// fixed entries are added for today.
    /// </summary>
    private void Demo(){preview=true;semester=null;events.Clear();var titles=new[]{"准备项目周会","核对设计稿","整理阅读笔记","课程讨论","午后散步","制作课件","整理本周计划"};var first=MonthStart(DateTime.Today);for(int i=0;i<20;i++){var date=first.AddDays((i*7+i/4)%DateTime.DaysInMonth(first.Year,first.Month));if(date==DateTime.Today)continue;events.Add(new Entry{date=Key(date),title=titles[i%7],start=i%2==0?"09:30":"14:00",end=i%2==0?"11:00":"15:00",color=Colors[i%4]});}for(int i=0;i<3;i++)events.Add(new Entry{date=Key(DateTime.Today),title=new[]{"制作数据结构课件","课程进度讨论","回顾今日笔记"}[i],start=new[]{"09:30","14:00","19:00"}[i],end=new[]{"11:30","15:00","19:45"}[i],color=Colors[i]});}
    /// <summary>
    /// Week view steps by 7 days, day view by 1, month view by whole months;
    /// ArgumentOutOfRangeException at the DateTime limits is swallowed so the view stays where it
    /// was.
    /// </summary>
    private void Move(int delta){try{SelectDay(weekView?day.AddDays(7*delta):fullDay?day.AddDays(delta):day.AddMonths(delta));}catch(ArgumentOutOfRangeException){}}
    /// <summary>
    /// Fades content in from 0.66 to full opacity over 155 ms; FillBehavior.Stop drops the animated
    /// value afterwards, and nothing runs when the system turns off client-area animation or the
    /// element is hidden.
    /// </summary>
    private static void Reveal(UIElement content){if(!SystemParameters.ClientAreaAnimation||!content.IsVisible)return;var fade=new DoubleAnimation(.66,1,TimeSpan.FromMilliseconds(155)){FillBehavior=FillBehavior.Stop,EasingFunction=new QuadraticEase{EasingMode=EasingMode.EaseOut}};content.BeginAnimation(OpacityProperty,fade);}
    /// <summary>
    /// Dates outside 1901–2099 are ignored. The fade runs only when the month changes or the day
    /// view is leaving, and feeds refresh only once desktopReady is set.
    /// </summary>
    private void SelectDay(DateTime value){if(value.Year<1901||value.Year>2099)return;bool month=fullDay||value.Month!=day.Month||value.Year!=day.Year;day=value;Render();if(month)Reveal(layout);if(desktopReady)UpdateCalendarFeeds(day.Year,false);}
    /// <summary>
    /// In wide-month mode the detail pane stays collapsed (side width 0) until a cell opens it; the
    /// day view gives the side column all remaining width.
    /// </summary>
    private void ApplyDayLayout(){bool hideDetail=cfg.wideMonth&&!fullDay&&!monthDetailOpen;closeDayDetails.Visibility=cfg.wideMonth&&!fullDay?Visibility.Visible:Visibility.Collapsed;detailArea.Visibility=hideDetail?Visibility.Collapsed:Visibility.Visible;side.Width=fullDay?new GridLength(1,GridUnitType.Star):new GridLength(hideDetail?0:270);}
    /// <summary>
    /// Cell Tag must hold a DateTime; selection takes priority over the weekend shade and also
    /// thickens the border to 1.6.
    /// </summary>
    private static void MarkMonthCell(Border cell,bool selected){var value=(DateTime)cell.Tag;bool weekend=value.DayOfWeek==DayOfWeek.Saturday||value.DayOfWeek==DayOfWeek.Sunday;cell.Background=BrushOf(selected?"#D53F6558":weekend?"#30263B36":"#4D536B62");cell.BorderBrush=BrushOf(selected?"#C8E7BB":"#48768A7F");cell.BorderThickness=new Thickness(selected?1.6:1);}
    /// <summary>
    /// Stops the pending layout timer and clears monthLabels because both refer to cells about to
    /// be discarded; week view hands off to RenderWeek unless the day view is active.
    /// </summary>
    private void Render(){monthLayoutTimer.Stop();monthLabels.Clear();if(weekView&&!fullDay){RenderWeek();return;}weekView=false;monthSub.ToolTip=null;calendarArea.Child=monthGrid;
        // The month count matches every event whose date key starts with yyyy-MM, including
        // completed ones that hideCompleted leaves out of the grid.
        monthTitle.Text=fullDay?day.ToString("M月d日",Chinese):day.ToString("yyyy年M月",Chinese);int monthCount=events.Count(e=>e.date.StartsWith(day.ToString("yyyy-MM")));monthSub.Text=cfg.masked?"日程内容已隐藏":fullDay?day.ToString("dddd",Chinese)+" · 日程时间轴":"本月 "+monthCount+" 项日程";if(TeachingWeek(day)!="")monthSub.Text+=" · "+TeachingWeek(day);mode.Content=fullDay?"月视图":"周视图";
        calendarArea.Visibility=fullDay?Visibility.Collapsed:Visibility.Visible;layout.ColumnDefinitions[0].Width=fullDay?new GridLength(0):new GridLength(1,GridUnitType.Star);ApplyDayLayout();
        account.Content=preview?"登录 / 注册":cfg.name;status.Text=SyncCaption();
        // The clock references are reset here so UpdateClock only touches controls created by this
        // pass.
        monthGrid.Children.Clear();monthGrid.ColumnDefinitions.Clear();monthGrid.RowDefinitions.Clear();var now=DateTime.Now;clockDate=now.Date;monthClock=null;timeMarker=null;
        // lead counts days before the 1st with Monday as 0; total rounds up to whole weeks, e.g. a
        // 31-day month starting on Sunday has lead 6 and (6+31+6)/7=6 rows.
        var first=MonthStart(day);displayedMonth=first;int lead=((int)first.DayOfWeek+6)%7,total=(lead+DateTime.DaysInMonth(day.Year,day.Month)+6)/7;
        // Row 0 holds the weekday headers, which is why cells are placed at row i/7+1.
        AutoRow(monthGrid);for(int r=0;r<total;r++)FillRow(monthGrid);
        for(int c=0;c<7;c++){monthGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());var head=Text("周"+"一二三四五六日"[c],12,"#D7EEEA",true);head.Margin=new Thickness(9,5,0,8);Place(monthGrid,head,0,c);}
        // start is the Monday on or before the 1st; the lookup already excludes completed entries
        // when hideCompleted is set, so counts and lists agree.
        var start=first.AddDays(-lead);var byDate=events.Where(e=>!cfg.hideCompleted||!e.done).ToLookup(e=>e.date);
        // Start times are zero-padded HH:mm strings, so ordinal ordering is chronological; id
        // breaks ties. Masking yields empty lists so no titles or counts leak.
        for(int i=0;i<total*7;i++){var date=start.AddDays(i);var entries=cfg.masked?new List<Entry>():byDate[Key(date)].OrderBy(e=>e.start).ThenBy(e=>e.id).ToList();
            // Each cell grid uses row 0 for the date line, row 1 for badges, row 2 (star) for the
            // entry list and an optional row 3 for today's clock.
            var cellGrid=new Grid{ClipToBounds=true};AutoRow(cellGrid);AutoRow(cellGrid);FillRow(cellGrid);var line=Row();bool isToday=date==DateTime.Today;var n=Text(date.Day.ToString(),16,isToday?"#163B3D":"#F7FBFA",true);line.Children.Add(isToday?Box(n,"#BDECD7",4,2):(UIElement)n);if(cfg.showLunar){var lunar=Text(Almanac.Lunar(date,false),11,"#D8EFEB",false);lunar.Margin=new Thickness(5,0,0,0);line.Children.Add(lunar);}
            // The busy suffix uses 1–2 entries as light, 3–5 as busy and 6 or more as dense.
            if(entries.Count>0){var count=Text(entries.Count+" 项"+(cfg.showBusy?(entries.Count>=6?" · 密集":entries.Count>=3?" · 较忙":" · 轻量"):""),10,"#C3E4E3",false);count.Margin=new Thickness(6,0,0,0);line.Children.Add(count);}
            Place(cellGrid,line,0,0);
            // The teaching-week badge appears only on Mondays; markers ending in 补班 get the warm
            // colour, and an empty badge panel is never placed.
            var badge=new WrapPanel();foreach(var marker in new[]{date.DayOfWeek==DayOfWeek.Monday?TeachingWeek(date):"",cfg.showTerms?Almanac.Term(date):"",cfg.showHolidays?Almanac.Holiday(date):""})if(marker!=""){var badgeText=Text(marker,11,marker.EndsWith("补班")?"#FFD09B":"#BDECD7",true);badgeText.Margin=new Thickness(0,0,6,1);badge.Children.Add(badgeText);}if(badge.Children.Count>0)Place(cellGrid,badge,1,0);
            var list=new StackPanel();foreach(var item in entries){var label=Text("",12,"#F8FCFB",false);label.Margin=new Thickness(0,1,0,1);label.Inlines.Add(new Run(item.TimeLabel+" "){Foreground=BrushOf(Ink[ColorIndex(item)]),FontWeight=FontWeights.SemiBold});label.Inlines.Add(new Run((item.done?"✓ ":"")+item.title));label.TextTrimming=TextTrimming.CharacterEllipsis;label.ToolTip=item.TimeLabel+"  "+item.title;if(item.done)label.Opacity=.65;BindEntryActions(label,item,true);list.Children.Add(label);monthLabels.Add(label);}
            Place(cellGrid,new ScrollViewer{Style=(Style)FindResource("CalendarScroll"),Content=list,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Focusable=false},2,0);
            // The bar's range is minutes in a day (0–1440), so its value is the elapsed minutes of
            // today.
            if(isToday&&cfg.showClock){AutoRow(cellGrid);monthClock=new ProgressBar{Minimum=0,Maximum=24*60,Value=now.TimeOfDay.TotalMinutes,Height=4,BorderThickness=new Thickness(0),Background=BrushOf("#446FA09A"),Foreground=BrushOf("#BDECD7"),Margin=new Thickness(0,2,0,0)};monthClock.ToolTip="今天已到 "+now.ToString("HH:mm");Place(cellGrid,monthClock,3,0);}
            // Each menu handler captures this cell's date, not the selected day, so it acts on the
            // right-clicked cell.
            var cell=Box(cellGrid,"Transparent",3,4);cell.Tag=date;cell.ContextMenu=new ContextMenu();var quick=new MenuItem{Header="在这一天速记"};quick.Click+=delegate{CaptureLine(date);};cell.ContextMenu.Items.Add(quick);var fromTemplate=new MenuItem{Header="从模板新建"};fromTemplate.Click+=delegate{Templates(date);};cell.ContextMenu.Items.Add(fromTemplate);var schedule=new MenuItem{Header="学期课表"};schedule.Click+=delegate{SelectDay(date);School();};cell.ContextMenu.Items.Add(schedule);
            // The handler walks up from the clicked element to the cell: a tagged Entry marks an
            // entry click and a scrollbar click is ignored. A new selection repaints only the old
            // and new cells and the agenda instead of re-rendering. The layout timer restarts when
            // the detail pane is hidden, the date lies in a neighbouring month or a restart is
            // already pending. A double-click adds an entry only when both clicks hit the same
            // empty cell area, because entry clicks reset lastCellDate.
            cell.Opacity=date.Month==day.Month?1:.42;cell.Margin=new Thickness(.5);cell.ClipToBounds=true;MarkMonthCell(cell,date==day);cell.Cursor=Cursors.Hand;cell.PreviewMouseLeftButtonDown+=delegate(object s,MouseButtonEventArgs e){bool onEntry=false;for(var origin=e.OriginalSource as DependencyObject;origin!=null&&!ReferenceEquals(origin,cell);origin=origin is Visual?VisualTreeHelper.GetParent(origin):LogicalTreeHelper.GetParent(origin)){if(origin is FrameworkElement&&((FrameworkElement)origin).Tag is Entry)onEntry=true;if(origin is System.Windows.Controls.Primitives.ScrollBar)return;}if(date.Year<1901||date.Year>2099)return;if(date!=day){foreach(var old in monthGrid.Children.OfType<Border>().Where(b=>day.Equals(b.Tag)))MarkMonthCell(old,false);day=date;MarkMonthCell(cell,true);RenderAgenda(entries);}monthDetailOpen=cfg.wideMonth;if(detailArea.Visibility!=Visibility.Visible||MonthStart(date)!=first||monthLayoutTimer.IsEnabled){monthLayoutTimer.Stop();monthLayoutTimer.Start();}if(onEntry){lastCellDate=DateTime.MinValue;return;}bool secondClick=e.ClickCount==2&&date==lastCellDate;lastCellDate=date;if(secondClick){lastCellDate=DateTime.MinValue;QuickAdd();}};cell.ToolTip=Key(date)+"  ·  "+DayInfo(date)+"  ·  双击新建日程";Place(monthGrid,cell,i/7+1,i%7);}
        // The agenda for the selected day uses the same filtered lookup as the grid.
        RenderAgenda(byDate[Key(day)].OrderBy(e=>e.start).ThenBy(e=>e.id).ToList());
    }
    /// <summary>
    /// When masked, only the day info and a button to reveal contents are shown, and the method
    /// returns before any entry is drawn.
    /// </summary>
    private void RenderAgenda(List<Entry> list){dayTitle.Text=day.ToString("M月d日",Chinese);daySub.Text=DayInfo(day)+"  ·  "+list.Count+" 项";daySub.TextWrapping=TextWrapping.Wrap;agenda.Children.Clear();if(cfg.masked){daySub.Text=DayInfo(day);agenda.Children.Add(Text("日程内容已隐藏",14,"#657D7C",false));agenda.Children.Add(Btn("显示日程内容",ToggleContents));return;}
        // In the day view the timeline is drawn before the cards so it sits at the top of the
        // agenda.
        if(list.Count==0){var empty=Text("当天还没有日程",14,"#657D7C",false);empty.Margin=new Thickness(0,18,0,12);agenda.Children.Add(empty);agenda.Children.Add(Btn("＋ 记日程",QuickAdd));}if(fullDay)DrawTimeline(list);foreach(var item in list){var ci=ColorIndex(item);var inner=new StackPanel();inner.Children.Add(Text(item.TimeLabel,13,Dark[ci],true));var title=Text((item.done?"✓  ":"")+item.title,16,"#24484A",true);title.TextWrapping=TextWrapping.Wrap;title.Margin=new Thickness(0,5,0,2);inner.Children.Add(title);AddMeetingDetails(inner,item);
            var card=Box(inner,"#FBFCF8",2,10);card.BorderBrush=BrushOf("#D4DED5");card.BorderThickness=new Thickness(0,0,0,1);card.Margin=new Thickness(0,0,0,2);BindEntryActions(card,item,true);agenda.Children.Add(card);}}
    /// <summary>
    /// A web link is accepted only over https on the default port, without user info and on one of
    /// two fixed hosts; otherwise a 9–11 digit meeting number becomes an app-scheme URI, and
    /// anything else returns null. A null meetingNumber counts as empty.
    /// </summary>
    private static string MeetingTarget(Entry item){Uri web;if(Uri.TryCreate(item.meetingUrl,UriKind.Absolute,out web)&&web.Scheme=="https"&&web.IsDefaultPort&&web.UserInfo==""&&(web.Host=="meeting.tencent.com"||web.Host=="wemeet.qq.com"))return web.AbsoluteUri;return Regex.IsMatch(item.meetingNumber??"",@"\A[0-9]{9,11}\z")?"wemeet://page/inmeeting?meeting_code="+item.meetingNumber:null;}
    /// <summary>
    /// If the shell cannot open the target, the user may copy the meeting number; if the clipboard
    /// is busy, the number is shown in a message box instead.
    /// </summary>
    private void JoinMeeting(Entry item){var target=MeetingTarget(item);if(target==null)return;try{Process.Start(new ProcessStartInfo(target){UseShellExecute=true});}catch(Win32Exception){if(string.IsNullOrEmpty(item.meetingNumber))MessageBox.Show(this,"请确认已安装默认浏览器。","打开入会入口失败");else if(MessageBox.Show(this,"请确认已安装腾讯会议或默认浏览器。\n复制会议号 "+item.meetingNumber+"？","打开入会入口失败",MessageBoxButton.YesNo)==MessageBoxResult.Yes)try{Clipboard.SetText(item.meetingNumber);}catch(ExternalException){MessageBox.Show(this,"会议号："+item.meetingNumber,"剪贴板暂不可用");}}}
    /// <summary>
    /// Adds nothing when there is neither a join target nor notes; notes start collapsed and the
    /// button toggles them while switching its caption.
    /// </summary>
    private void AddMeetingDetails(StackPanel inner,Entry item){bool joinable=MeetingTarget(item)!=null,noted=!string.IsNullOrWhiteSpace(item.notes);if(!joinable&&!noted)return;var bar=new WrapPanel();inner.Children.Add(bar);if(joinable)bar.Children.Add(SoftAction("加入会议",()=>JoinMeeting(item)));if(!noted)return;var note=Text(item.notes,12,"#566F6F",false);note.TextWrapping=TextWrapping.Wrap;note.Visibility=Visibility.Collapsed;inner.Children.Add(note);var more=new Button{Content="详情",Foreground=BrushOf("#49655C"),Background=Brushes.Transparent};bar.Children.Add(more);more.Click+=delegate{bool show=note.Visibility!=Visibility.Visible;note.Visibility=show?Visibility.Visible:Visibility.Collapsed;more.Content=show?"收起":"详情";};}
    /// <summary>
    /// A date change means a full Render. Otherwise the marker's two star columns split 24 hours,
    /// so 13:30 gives 13.5* before the line and 10.5* after it.
    /// </summary>
    private void UpdateClock(DateTime now){if(now.Date!=clockDate){Render();return;}if(weekView){PositionWeekClock(now);return;}if(monthClock!=null){monthClock.Value=now.TimeOfDay.TotalMinutes;monthClock.ToolTip="今天已到 "+now.ToString("HH:mm");}if(timeMarker!=null){double hour=now.TimeOfDay.TotalHours;timeMarker.ColumnDefinitions[0].Width=new GridLength(hour,GridUnitType.Star);timeMarker.ColumnDefinitions[1].Width=new GridLength(24-hour,GridUnitType.Star);timeMarker.ToolTip="现在 "+now.ToString("HH:mm");}}
    /// <summary>
    /// Only entries with a start time are drawn. With no live clock the axis spans at least 8–20
    /// and stretches to whole hours, e.g. entries 07:30–09:00 and 19:00–21:15 give 7–22; an entry
    /// without an end lasts 0.25 h. The ternaries keep Min and Max off an empty list, which can
    /// only occur with the live clock. Each track splits into before, duration and after star
    /// columns, with the end clamped to the axis.
    /// </summary>
    private void DrawTimeline(List<Entry> entries){var timed=entries.Where(e=>!string.IsNullOrEmpty(e.start)).ToList();bool liveClock=cfg.showClock&&day.Date==DateTime.Today;if(timed.Count==0&&!liveClock)return;Func<string,double> hour=s=>TimeSpan.Parse(s,CultureInfo.InvariantCulture).TotalHours;double from=liveClock?0:Math.Floor(Math.Min(8,timed.Min(e=>hour(e.start)))),to=liveClock?24:Math.Ceiling(Math.Max(20,timed.Max(e=>string.IsNullOrEmpty(e.end)?hour(e.start)+.25:hour(e.end))));var axis=new Grid{Margin=new Thickness(0,3,0,14)};for(int c=(int)from;c<(int)to;c++)axis.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());AutoRow(axis);for(int c=(int)from;c<to;c+=2)Place(axis,Text(c.ToString("00")+"时",10,"#537371",false),0,c-(int)from);int row=1;foreach(var item in timed){AutoRow(axis);var track=new Grid{Height=21,Margin=new Thickness(0,2,0,2),Background=BrushOf("#DDE9E3")};double start=hour(item.start)-from,end=Math.Min(to-from,string.IsNullOrEmpty(item.end)?start+.25:hour(item.end)-from);foreach(var span in new[]{start,end-start,Math.Max(0,to-from-end)})track.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition{Width=new GridLength(span,GridUnitType.Star)});var chip=Box(new Grid(),Dark[ColorIndex(item)],3,0);BindEntryActions(chip,item,true);Place(track,chip,0,1);Grid.SetColumnSpan(track,(int)(to-from));Place(axis,track,row++,0);}
        // The marker overlays every row across all 24 hour columns, with hit testing off so chips
        // stay clickable; its line sits at the left edge of column 1, which UpdateClock sizes.
        if(liveClock){AutoRow(axis);Place(axis,new Border{Height=12},row,0);timeMarker=new Grid{IsHitTestVisible=false};timeMarker.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());timeMarker.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());Place(timeMarker,new Border{Width=2,Background=BrushOf("#348475"),HorizontalAlignment=System.Windows.HorizontalAlignment.Left},0,1);Grid.SetColumnSpan(timeMarker,24);Grid.SetRowSpan(timeMarker,row+1);Place(axis,timeMarker,0,0);UpdateClock(DateTime.Now);}
        agenda.Children.Add(axis);}
    /// <summary>
    /// WPF requires the entry thread to be STA.
    /// </summary>
    [STAThread]public static void Main(string[] args){var app=new Application();
        // Preview mode needs a mode flag plus an output path. The window is never shown, so
        // Measure, Arrange and UpdateLayout lay it out at 1440×900 before it is rendered to a PNG
        // and Main returns without running the app. Week previews seed five entries from Monday
        // onward and scroll the timeline before capture.
        if(args.Length==2&&(args[0]=="--preview"||args[0]=="--preview-day"||args[0]=="--preview-week")){var win=new CalendarWindow(true,new Settings());win.Width=1440;win.Height=900;if(args[0]=="--preview-day"){win.fullDay=true;win.Render();}if(args[0]=="--preview-week"){win.weekView=true;win.events.Clear();DateTime today=DateTime.Today;var names=new[]{"数据结构课程（机房）","制作数据结构 PPT","知识图谱会议","修改用户建模文章","李华沟通"};for(int i=0;i<5;i++)win.events.Add(new Entry{date=Key(today.AddDays(i-(((int)today.DayOfWeek+6)%7))),title=names[i],start=i==4?"10:30":"09:00",end=i==4?"11:00":"11:30",color=Colors[i%4],notes=""});win.Render();}FrameworkElement root=(FrameworkElement)win.Content;root.Measure(new System.Windows.Size(1440,900));root.Arrange(new Rect(0,0,1440,900));root.UpdateLayout();if(win.weekView){var weekLayout=(Grid)win.calendarArea.Child;((ScrollViewer)weekLayout.Children[1]).ScrollToVerticalOffset(384);root.UpdateLayout();}var image=new RenderTargetBitmap(1440,900,96,96,PixelFormats.Pbgra32);image.Render(root);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(image));using(var file=File.Create(args[1]))encoder.Save(file);return;}
        // The named mutex is held for the app's lifetime; createdNew is false when another
        // instance already owns it.
        bool createdNew;var singleInstance=new Mutex(true,@"Local\CydalorCalendarDesktop",out createdNew);try{
            // A second launch asks the running instance to show itself, except for autostart,
            // which exits quietly.
            if(!createdNew){if(!args.Contains("--autostart"))DesktopHost.PostMessage((IntPtr)0xffff,ShowCalendarMessage,IntPtr.Zero,IntPtr.Zero);return;}
            // Changing servers clears the token and name, except when moving to the default server
            // from either of two listed addresses, which keeps the login.
            var cfg=Settings.Load();string server=args.Contains("--local")?"http://127.0.0.1:8765":"https://calendar.example";string old=(cfg.server??"").TrimEnd('/');if(old!=server){if(!(server=="https://calendar.example"&&(old=="http://203.0.113.10:8780"||old=="https://legacy.example:8781"))){cfg.SetToken("");cfg.name="";}}cfg.server=server;
            // Run blocks until the window closes, and only then does the finally block release the
            // mutex.
            app.Run(new CalendarWindow(false,cfg));
        }finally{if(singleInstance!=null)singleInstance.Dispose();}}
}}
