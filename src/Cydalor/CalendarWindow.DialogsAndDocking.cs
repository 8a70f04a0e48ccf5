/*
 * Provides the dialogs of the calendar window and the switching between the desktop layer and a
 * normal window. BuildDialog makes every owned dialog and disables the main frame while one is
 * open; sensitive dialogs join privacyUpdates, so masking swaps their content for a card.
 * ReadClock, ParseQuickEntry, ClockFieldValue and ValidateTiming turn typed times into zero-padded
 * HH:mm strings before any entry is sent. The forms commit through client with per-attempt request
 * keys, keep local drafts through TrackDraft, and finish with Save, MaterializeRepeats and
 * LoadRange. InitDesktop creates the DesktopHost and hotkeys, and SetDock, Restore and
 * ShowOnCurrentScreen move the frame between host and window while the switching flag stops
 * geometry from being recorded.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using Rectangle = System.Drawing.Rectangle;
using Forms = System.Windows.Forms;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace Cydalor {
public partial class CalendarWindow : Window {
 /// <summary>
 /// Builds an owned, fixed-size dialog whose height follows its content. composer=true gives
 /// borderless transparent chrome with its own draggable heading and close button; otherwise the
 /// title becomes the first child of body. sensitive=true registers an updater that shows either
 /// the real content or a privacy card, depending on cfg.masked.
 /// </summary>
 Window BuildDialog(string title, StackPanel body, double width, bool sensitive, bool composer) {
  // Height is capped at 780 or the work area minus 40, whichever is smaller; a 720-pixel work area
  // gives 680.
  var w=new Window{Owner=this,Title=title,Width=width,MaxHeight=Math.Min(780,SystemParameters.WorkArea.Height-40),
   SizeToContent=SizeToContent.Height,ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.CenterOwner,
   Background=BrushOf("#F3F7F2"),FontFamily=FontFamily,ShowInTaskbar=false};
  // Shares this window's first merged dictionary, so styles such as ComposerInput, which
  // EntryFields fetches with w.FindResource, resolve inside the dialog.
  w.Resources.MergedDictionaries.Add(Resources.MergedDictionaries[0]);
  // When docked, SetDock has hidden this window and the frame lives in the host, so the dialog
  // centres on the screen rather than on its owner.
  if(Docked) w.WindowStartupLocation=WindowStartupLocation.CenterScreen;
  // The main frame stays disabled from load until close, so the calendar cannot be used behind an
  // open dialog.
  w.Loaded+=delegate{frame.IsEnabled=false;Reveal(body);};
  w.Closed+=delegate{frame.IsEnabled=true;};
  // Default padding; the composer branch below replaces it with tighter margins inside its
  // surface.
  body.Margin=new Thickness(23,18,23,20);
  var scroll=new ScrollViewer{Content=body,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
  UIElement content=scroll;
  if(composer){
   w.WindowStyle=WindowStyle.None;w.AllowsTransparency=true;w.Background=Brushes.Transparent;
   w.Language=System.Windows.Markup.XmlLanguage.GetLanguage("zh-CN");w.UseLayoutRounding=true;
   var root=new Grid();AutoRow(root);FillRow(root);
   var top=new DockPanel{Margin=new Thickness(20,14,14,10),Background=Brushes.Transparent};
   var close=Btn("×",w.Close,"关闭");DockPanel.SetDock(close,Dock.Right);top.Children.Add(close);
   var headingRow=Row();headingRow.Children.Add(AppMark(28));
   var heading=Text(title,22,"#F4FAF6",true);heading.Margin=new Thickness(10,0,0,0);headingRow.Children.Add(heading);
   top.Children.Add(headingRow);
   // With WindowStyle None there is no system title bar, so dragging the heading row is how the
   // dialog is moved.
   headingRow.MouseLeftButtonDown+=delegate(object sender,MouseButtonEventArgs e){w.DragMove();};
   Place(root,top,0,0);
   var surface=Box(scroll,"#F7F8F2",6,0);surface.Margin=new Thickness(12,0,12,12);Place(root,surface,1,0);
   body.Margin=new Thickness(18,12,18,14);
   // The dark rounded panel wraps the header row and the scrolled surface and becomes the window
   // content.
   var panel=Box(root,"#203C37",10,0);panel.BorderBrush=BrushOf("#789C9B");panel.BorderThickness=new Thickness(1);
   content=panel;
  } else {
   var heading=Text(title,22,"#25494D",true);heading.Margin=new Thickness(0,0,0,10);
   // In the plain style the heading scrolls together with the body.
   body.Children.Insert(0,heading);
  }
  w.Content=content;
  if(sensitive){
   var privacy=new StackPanel{Margin=new Thickness(23)};
   privacy.Children.Add(Text("日程内容已隐藏",16,"#315D61",true));
   privacy.Children.Add(Btn("恢复显示",ToggleContents));
   var privacyCard=Box(privacy,"#EFF5EF",10,4);
   // Each call re-reads cfg.masked, so running the actions in privacyUpdates flips every open
   // sensitive dialog between the card and its content.
   Action update=delegate{w.Content=cfg.masked?privacyCard:content;};
   privacyUpdates.Add(update);
   update();
   // Unregistering on close keeps the shared list from holding closed windows.
   w.Closed+=delegate{privacyUpdates.Remove(update);};
  }
  return w;
 }
 void Label(StackPanel body,string title,UIElement input){
  var t=Text(title,12,"#506F70",true);t.Margin=new Thickness(0,9,0,4);body.Children.Add(t);if(input!=null)body.Children.Add(input);
 }
 /// <summary>
 /// Without a token this goes straight to sign-in. The avatar uses StringInfo's first text element,
 /// so a surrogate pair or combining sequence stays whole; a blank name falls back to a fixed
 /// character.
 /// </summary>
 void Account(){
  if(String.IsNullOrEmpty(cfg.Token())) {SignIn(false);return;}
  var body=new StackPanel();var w=BuildDialog("我的账户",body,435,true,true);
  var header=Row();
  var avatarText=Text(String.IsNullOrWhiteSpace(cfg.name)?"时":StringInfo.GetNextTextElement(cfg.name),22,"#FFFFFF",true);
  avatarText.TextAlignment=TextAlignment.Center;
  var avatar=Box(avatarText,"#245A57",14,8);avatar.Width=50;avatar.Height=50;
  header.Children.Add(avatar);
  var id=new StackPanel{Margin=new Thickness(14,0,0,0)};header.Children.Add(id);
  id.Children.Add(Text(cfg.name,23,"#24484A",true));
  // DateTime.MinValue marks that no successful sync has been recorded yet.
  id.Children.Add(Text(lastGoodSync==DateTime.MinValue?"等待同步":"最近同步　"+lastGoodSync.ToString("MM-dd HH:mm"),12,"#526F70",false));
  body.Children.Add(header);
  var storage=new StackPanel();
  var storageBox=Box(storage,"#FFFFFF",10,14);storageBox.Margin=new Thickness(0,16,0,12);body.Children.Add(storageBox);
  storage.Children.Add(Text("日程空间",14,"#24484A",true));
  // Usage is shown only once a positive quota is known, which also avoids dividing by zero; used
  // 51200 and quota 10485760 display as 50 KiB / 10 MiB.
  storage.Children.Add(Text(quotaBytes>0?String.Format("已用 {0:0.#} KiB　/　{1:0.##} MiB",usedBytes/1024.0,quotaBytes/1048576.0):"等待服务器返回用量",13,"#526F70",false));
  // The percentage is capped at 100 so usage over quota still fits the bar's Maximum.
  if(quotaBytes>0) storage.Children.Add(new ProgressBar{Maximum=100,Value=Math.Min(100,100.0*usedBytes/quotaBytes),Height=5,Margin=new Thickness(0,8,0,0),Foreground=BrushOf("#245A57")});
  var buttons=new WrapPanel();body.Children.Add(buttons);
  buttons.Children.Add(SoftAction("账户安全",Security));
  buttons.Children.Add(SoftAction("重新登录",delegate{SignIn(false);}));
  // Only after the user confirms and the revoke call completes does it run the same local sign-out
  // sequence as the button below.
  buttons.Children.Add(SoftAction("撤销外部应用授权",async delegate{if(MessageBox.Show(this,"撤销所有 Bearer 令牌和摘录授权？此操作会退出本机。","撤销外部应用授权",MessageBoxButton.OKCancel)==MessageBoxResult.OK){await client.RevokeExternalAccess();Save();ApplyRemote("{}");Save();w.Close();LoadRange();}}));
  // Saves current state, applies an empty JSON object as the remote snapshot, then saves again so
  // the emptied state is persisted before the range reloads.
  buttons.Children.Add(SoftAction("退出账户",delegate{Save();ApplyRemote("{}");Save();w.Close();LoadRange();}));
  w.ShowDialog();
 }
 static Button SoftAction(string title,Action fn,string tip=null){
  var b=Btn(title,fn,tip); b.Background=BrushOf("#DBEAE3");b.Foreground=BrushOf("#234943");
  b.HorizontalAlignment=HorizontalAlignment.Left;b.Padding=new Thickness(13,7,13,7);return b;
 }
 /// <summary>
 /// One dialog serves both login and invite registration; the switch button opens the other mode as
 /// a nested modal dialog on top of this one.
 /// </summary>
 void SignIn(bool register){
  var body=new StackPanel();var w=BuildDialog(register?"受邀注册":"登录时屿",body,415,false,true);
  var name=new TextBox{Text=register?"":cfg.name};var pass=new PasswordBox();var invite=new TextBox{MaxLength=32};
  Label(body,"用户名",name);Label(body,register?"密码（至少 10 个字符）":"密码",pass);
  if(register)Label(body,"邀请码",invite);
  var actions=Row();actions.Margin=new Thickness(0,16,0,0);body.Children.Add(actions);
  var send=Btn(register?"注册并登录":"登录",async delegate{
   try{
    string token,data;
    // The invite code is trimmed and upper-cased with invariant rules, so " ab12 " is sent as
    // "AB12".
    if(register) await new Client(cfg.server,"").Register(name.Text,pass.Password,invite.Text.Trim().ToUpperInvariant(),out token,out data);
    else await new Client(cfg.server,"").Login(name.Text,pass.Password,out token,out data);
    // A client and the new token are set, ending the preview, before the returned data is applied and
    // saved; any failure leaves the dialog open with the message appended.
    preview=false;client=new Client(cfg.server,token);cfg.name=name.Text.Trim();cfg.SetToken(token);SavePreferences();ApplyRemote(data);Save();w.Close();LoadRange();
   }catch(Exception e){Text(body,e.Message,"#9A4B30");}
  });
  AccentButton(send);send.IsDefault=true;actions.Children.Add(send);
  actions.Children.Add(SoftAction(register?"已有账户":"使用邀请码注册",delegate{SignIn(!register);}));
  w.ShowDialog();
 }
 /// <summary>
 /// In preview or without a client the account dialog opens first; the result is true only if both
 /// conditions are gone after it closes.
 /// </summary>
 bool Ready(){if(preview||client==null)Account();return !preview && client!=null;}
 /// <summary>
 /// Consumes a leading clock from text through ref and returns it zero-padded. FormKC normalisation
 /// turns full-width digits into ASCII before Int32.Parse, so "9:05 x" returns "09:05" and leaves
 /// "x".
 /// </summary>
 static string ReadClock(ref string text) {
  var match = LeadingClock.Match(text);
  if(!match.Success) throw new ArgumentException("请按 9:30 的格式填写时间。");
  int hour = Int32.Parse(match.Groups["h"].Value.Normalize(NormalizationForm.FormKC));
  int minute = Int32.Parse(match.Groups["m"].Value.Normalize(NormalizationForm.FormKC));
  // Hours 0–23 and minutes 0–59 only; a time such as 24:00 is rejected rather than wrapped.
  if(hour>23 || minute>59) throw new ArgumentException("小时应为 0–23，分钟应为 0–59。");
  // The remainder, with leading whitespace removed, goes back to the caller so a second clock or
  // the title can be read next.
  text = text.Substring(match.Length).TrimStart();
  return hour.ToString("00")+":"+minute.ToString("00");
 }
 /// <summary>
 /// Reads an optional leading time or time range from quick-entry text, and the rest becomes the
 /// title. "9:30–11:30 class" gives start 09:30, end 11:30 and title "class".
 /// </summary>
 internal static Entry ParseQuickEntry(string input,DateTime date){
  string text=input.Trim(), start="", end="";
  // A time is attempted only when the text starts with ASCII or full-width digits followed by an
  // ASCII or full-width colon.
  if(Regex.IsMatch(text,@"^[0-9０-９]+\s*[:：]")) {
   start=ReadClock(ref text);
   // Dashes and tildes always start a range, but 至 and 到 do so only when a digit follows, so "9:00
   // 到…" keeps that character as title text.
   if(text.Length>0 && "-–—－~～至到".IndexOf(text[0])>=0 &&
      (("至到".IndexOf(text[0])<0) || Regex.IsMatch(text.Substring(1),@"^\s*[0-9０-９]"))) {
    text=text.Substring(1).TrimStart();
    end=ReadClock(ref text);
    // Zero-padded HH:mm strings sort ordinally in time order, so an end equal to or before the
    // start, such as 10:00–09:00, is rejected and no range can cross midnight.
    if(String.CompareOrdinal(start,end)>=0) throw new ArgumentException("结束时间应晚于当天的开始时间。");
   }
  }
  // The title must be 1–300 characters after the times are removed, so "9:30" alone fails.
  if(text.Length==0 || text.Length>300) throw new ArgumentException("请填写 1 至 300 个字符的日程内容。");
  return new Entry{date=Key(date),title=text,start=start,end=end,color=Colors[0],notes=""};
 }
 /// <summary>
 /// Normalises one time field: blank stays blank, and three or four bare digits get a colon before
 /// the last two, so "930" becomes "09:30" and "0930" becomes "09:30". Any text left after the
 /// clock is an error.
 /// </summary>
 static string ClockFieldValue(string value){
  value=(value??"").Trim().Normalize(NormalizationForm.FormKC);
  if(value.Length==0) return "";
  if(Regex.IsMatch(value,@"^[0-9]{3,4}$")) value=value.Insert(value.Length-2,":");
  string time=ReadClock(ref value);
  if(value.Length>0) throw new ArgumentException("时间栏只填写一个时间，例如 9:30 或 0930。");
  return time;
 }
 /// <summary>
 /// Changes item in place. When both time fields are empty and the title has changed, the title is
 /// re-read as quick entry so a typed leading time moves into start and end. An unchanged title is
 /// never re-parsed, so an existing title that begins with a time stays as it is.
 /// </summary>
 static void ValidateTiming(Entry item,DateTime date,string originalTitle){
  if(item.start.Length==0 && item.end.Length==0 && item.title!=originalTitle) {
   Entry parsed=ParseQuickEntry(item.title,date);
   item.title=parsed.title;item.start=parsed.start;item.end=parsed.end;
  } else {item.start=ClockFieldValue(item.start);item.end=ClockFieldValue(item.end);}
  if(item.title.Length==0 || item.title.Length>300) throw new ArgumentException("请填写 1 至 300 个字符的日程内容。");
  // An end needs a start, an end must be strictly after the start, and a reminder needs a start.
  if(item.end.Length>0 && item.start.Length==0) throw new ArgumentException("填写结束时间前，请先填写开始时间。");
  if(item.end.Length>0 && String.CompareOrdinal(item.start,item.end)>=0) throw new ArgumentException("结束时间应晚于当天的开始时间。");
  if(item.reminder>0 && item.start.Length==0) throw new ArgumentException("设置提醒需要开始时间。");
 }
 void EntryFields(StackPanel p,Window w,Entry item,out TextBox title,out TextBox start,out TextBox end){
  // MaxLength 340 leaves room for a leading time range on top of the 300-character title limit
  // that ValidateTiming checks.
  title=new TextBox{Text=item.title??"",FontSize=18,MaxLength=340,Style=(Style)w.FindResource("ComposerInput")};Label(p,"日程内容",title);
  start=new TextBox{Text=item.start??"",Width=90,ToolTip="开始时间，例如 9:30 或 0930"};
  end=new TextBox{Text=item.end??"",Width=90,ToolTip="结束时间，可留空"};
  var r=Row();r.Children.Add(start);r.Children.Add(Text("   —   ",14,"#49676A",false));r.Children.Add(end);Label(p,"开始时间  /  结束时间",r);
  var help=Text("时间留空为全天，也可在内容开头写 9:30–11:30 课程。",12,"#526F70",false);help.TextWrapping=TextWrapping.Wrap;p.Children.Add(help);
 }
 /// <summary>
 /// With a token the composer opens even without a client, because MakeQuickDialog builds its own;
 /// without one, Ready may show the account dialog and abandons the composer if it still is not
 /// ready.
 /// </summary>
 void QuickAdd(){ if(cfg.Token().Length==0 && !Ready())return; MakeQuickDialog().ShowDialog(); }
 /// <summary>
 /// The new-entry composer uses draft slot 0. A restored draft supplies the entry, the week count
 /// and the request key, so a retry after a restart reuses the same key.
 /// </summary>
 Window MakeQuickDialog(){
  var body=new StackPanel();
  var w=BuildDialog("记日程",body,490,true,true);
  var draft=ReadDraft(0);
  Entry seed=draft==null?new Entry{date=Key(day),color=Colors[0]}:draft.item;
  TextBox input,start,end;
  EntryFields(body,w,seed,out input,out start,out end);
  DateTime selected=DateTime.ParseExact(seed.date,"yyyy-MM-dd",CultureInfo.InvariantCulture);
  String color=seed.color;
  // The request key is kept across failed saves, so each commit key stays
  // "d:"+date+":"+requestKey+":"+i for the same attempt.
  string requestKey=draft==null?Guid.NewGuid().ToString("N"):draft.key;
  ComboBox weeks=WeekField(body,draft==null?1:draft.weeks);
  ComboBox reminder=ReminderField(body,seed.reminder);
  var dateBox=DateField(selected,d=>selected=d);Label(body,"日期",dateBox);
  Label(body,"日程颜色",ColorField(color,c=>color=c));
  var notes=new TextBox{AcceptsReturn=true,Height=60,MaxLength=5000,TextWrapping=TextWrapping.Wrap};
  body.Children.Add(new Expander{Header="添加备注",Content=notes,Foreground=BrushOf("#295957"),Margin=new Thickness(0,12,0,0)});
  var feedback=Text("",13,"#315D61",false);feedback.TextWrapping=TextWrapping.Wrap;feedback.Margin=new Thickness(0,8,0,4);
  body.Children.Add(feedback);
  var actions = Row(); actions.HorizontalAlignment=HorizontalAlignment.Right;
  body.Children.Add(actions);
  notes.Text=seed.notes??"";feedback.Text=draft==null?"输入自动保留在本机，保存后同步。":"已恢复本机草稿 · 待同步";
  // Builds an entry from the fields and validates it. It is rerun for every draft write and every
  // save; with more than one week the series id is the attempt's request key, so an unchanged
  // form gives the same draft.
  Func<Entry> snapshot=delegate{
   var item=new Entry{date=Key(selected),title=input.Text.Trim(),
    start=start.Text.Trim(),end=end.Text.Trim(),notes=notes.Text.Trim(),color=color,reminder=ReminderMinutes(reminder),rev=seed.rev,position=seed.position};
   // When no week field exists the count stays 0, so no series id is set.
   int count=0;if(weeks!=null&&!Int32.TryParse(weeks.Text,out count))throw new ArgumentException("请把重复周数填写为整数。");
   if(count>1)item.series=requestKey;
   ValidateTiming(item,selected,seed.title??"");
   return item;
  };
  // The draft builder calls snapshot, so it throws on invalid input; the stored week count is
  // clamped to 1–53.
  var clearDraft=TrackDraft(w,0,()=>{ var d=snapshot(); return new PlannerDraft{key=requestKey,weeks=weeks==null?1:Math.Max(1,Math.Min(53,Int32.Parse(weeks.Text))),item=d,revision=DraftText(d),step=0};});
  // Falls back to a client built from the saved server and token, which is why QuickAdd only needs
  // a token.
  var accountClient=client ?? new Client(cfg.server,cfg.Token());
  Action<bool> save=async delegate(bool keepOpen){try{
    var item=snapshot();
    // This count is parsed without the 1–53 clamp applied to the draft.
    int count=weeks==null?1:Int32.Parse(weeks.Text);
    // Each of count parts carries the selected date and seriesIndex i under its own commit key.
    // Before each commit the confirmed fingerprint and shown snapshot are captured so
    // ResolveUnknownWrite can judge an interrupted write against them: NotApplied becomes a "draft
    // kept" error, Ambiguous is rethrown as a connection failure, and a revision conflict reloads
    // the server's events.
    RemoteSnapshot updated=null;for(int i=0;i<count;i++){Entry part=new Entry{date=Key(selected),title=item.title,start=item.start,end=item.end,notes=item.notes,color=item.color,reminder=item.reminder,series=item.series,seriesIndex=i,rev=0};string initialData=confirmedFingerprint;RemoteSnapshot shown=mergedSnapshot;try{updated=Apply(accountClient.CommitSpecificWithResolver(MakeCreate(part,"d:"+part.date+":"+requestKey+":"+i)));}catch(WebException unknown){var outcome=await ResolveUnknownWrite(unknown,accountClient,part,null,"d:"+part.date+":"+requestKey+":"+i,initialData,shown);if(outcome.Key==WriteResolution.NotApplied)throw new ArgumentException("连接中断，尚未保存；已保留本机草稿。");updated=outcome.Value.Key;if(outcome.Key==WriteResolution.Ambiguous)throw new WebException(outcome.Value.Value,WebExceptionStatus.ConnectFailure);}catch(RevisionConflictException conflict){updated=Apply(await accountClient.Events(conflict.Server));}}Save();
    clearDraft();
    // "Save and continue" takes a new request key so the next entry gets new commit keys, then
    // clears the inputs, resets weeks to 1 and redraws the view.
    if(keepOpen){requestKey=Guid.NewGuid().ToString("N");input.Text="";start.Text="";end.Text="";if(weeks!=null)weeks.SelectedIndex=0;input.Focus();notes.Text="";feedback.Text="已保存";feedback.Foreground=BrushOf("#315D61");Render();}
    else {w.Close();}
   }catch(Exception e){try{Save();}catch(Exception ex){e=new ArgumentException(e.Message+"（本机草稿保存失败："+ex.Message+"）");}feedback.Text=e.Message;feedback.Foreground=BrushOf("#9A4B30");input.Focus();}};
  actions.Children.Add(Btn("舍弃草稿",delegate{try{clearDraft();input.Text="";notes.Text="";feedback.Text="草稿已舍弃";input.Focus();}catch(Exception ex){feedback.Text=ex.Message;feedback.Foreground=BrushOf("#9A4B30");}}));
  // IsCancel lets Esc trigger this close button.
  var close=Btn("暂存关闭",w.Close);close.IsCancel=true;close.Background=Brushes.Transparent;close.Foreground=BrushOf("#355C58");actions.Children.Add(close);
  actions.Children.Add(Btn("保存并继续",delegate{save(true);}));
  // IsDefault makes Enter save and close.
  var send=Btn("保存",delegate{save(false);},"Enter 保存");send.IsDefault=true;send.MinWidth=78;AccentButton(send);actions.Children.Add(send);
  // Focus and selection wait for the first render so the title box exists on screen.
  w.ContentRendered+=delegate{input.Focus();input.SelectAll();SetCaretToEnd(input);};
  return w;
 }
 void Edit(Entry existing){EditForm(existing,null);}
 /// <summary>
 /// existing null means a new entry from seed or a blank one for the current day; an existing entry
 /// with id 0 or less is ignored. Drafts are keyed by item.id, which is 0 for new entries.
 /// </summary>
 void EditForm(Entry existing,Entry seed){
  if(!Ready())return;if(existing!=null&&existing.id<=0)return;
  var item=existing ?? seed ?? new Entry{date=Key(day),color=Colors[0]};
  var body=new StackPanel();
  var w=BuildDialog(existing==null?"新建日程":"编辑日程",body,490,true,true);
  PlannerDraft draft=ReadDraft(item.id);
  // When a seeded new entry meets an unsynced new-entry draft, the form opens only if the user
  // agrees to load that draft.
  if(seed!=null&&draft!=null&&MessageBox.Show(this,"已有未同步的新建草稿。打开原草稿？取消将保留草稿并返回周视图。","记日程",MessageBoxButton.OKCancel)!=MessageBoxResult.OK)return;
  // When the draft was based on another revision the user must agree; the draft then takes the
  // current rev so the check at save time passes, and it replaces item.
  if(draft!=null){if(draft.item.rev!=item.rev&&MessageBox.Show(this,"其他设备已修改这条日程。要载入本机草稿，核对后再保存吗？","草稿版本有变化",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;draft.item.rev=item.rev;item=draft.item;}
  TextBox title,start,end;EntryFields(body,w,item,out title,out start,out end);
  DateTime selected=DateTime.ParseExact(item.date,"yyyy-MM-dd",CultureInfo.InvariantCulture);
  var dateBox=DateField(selected,d=>selected=d);
  String color=item.color??Colors[0];
  Label(body,"日期",dateBox);Label(body,"条目颜色",ColorField(color,c=>color=c));
  var notes=new TextBox {Text=item.notes??"",AcceptsReturn=true,Height=65,TextWrapping=TextWrapping.Wrap,MaxLength=5000};Label(body,"备注",notes);
  var done=new CheckBox{Content="标记为已完成",IsChecked=item.done,Margin=new Thickness(0,12,0,8)};
  body.Children.Add(done);
  ComboBox reminder=ReminderField(body,item.reminder);
  // The repeat-weeks field appears only for new entries.
  ComboBox weeks=existing==null?WeekField(body,draft==null?1:draft.weeks):null;
  string requestKey=draft==null?Guid.NewGuid().ToString("N"):draft.key;
  // id, rev, position and series come from item, so only the visible fields change.
  Func<Entry> snapshot=delegate{
   var result=new Entry{id=item.id,rev=item.rev,position=item.position,series=item.series,seriesIndex=item.seriesIndex,date=Key(selected),title=title.Text.Trim(),
    start=start.Text.Trim(),end=end.Text.Trim(),notes=notes.Text.Trim(),color=color,done=done.IsChecked==true,reminder=ReminderMinutes(reminder)};
   ValidateTiming(result,selected,item.title??"");
   return result;
  };
  var clearDraft=TrackDraft(w,item.id,()=>new PlannerDraft{key=requestKey,weeks=weeks==null?1:Math.Max(1,Math.Min(53,Int32.Parse(weeks.Text))),item=snapshot(),step=0});
  var following=new CheckBox{Content="从本次起修改，跳过单独调过的后续日程"};
  // The "from this one onward" choice is offered only for members of an existing series.
  if(existing!=null&&!String.IsNullOrEmpty(existing.series))body.Children.Add(following);
  body.Children.Add(Text("输入自动保留为本机草稿",12,"#526F70",false));
  var actions=Row();body.Children.Add(actions);
  actions.Children.Add(Btn("保存",async delegate{try{
    var editedItem=snapshot();
    editedItem.id=item.id;editedItem.rev=item.rev;editedItem.series=item.series;
    // existing is the live entry object; if a sync changed its rev while the form was open, saving
    // stops and the draft is kept.
    if(existing!=null&&existing.rev!=item.rev)throw new ArgumentException("这条日程刚被同步更新。已保留本机草稿；请重新打开并核对修改内容后再保存。");
    // When preserveDraftAttempt is set the update key is left empty; the flag is reset either way,
    // so it affects one attempt only.
    string updateKey=preserveDraftAttempt?"":Guid.NewGuid().ToString("N");
    preserveDraftAttempt=false;
    if(String.IsNullOrEmpty(editedItem.series)){
     Entry confirmed=null;string resentState=null;
     // A single entry, new or existing, is committed against confirmedFingerprint with the first key from
     // randomUpdateKeys; on a revision conflict the server copy is looked up and the exception
     // rethrown.
     try{Apply(client.CommitSpecificWithResolver(MakeUpdate(editedItem,confirmedFingerprint,randomUpdateKeys(editedItem)[0])));}
     catch(RevisionConflictException conflict){confirmed=FindRemote(conflict.Server,existing.id);throw;}
     catch(WebException unknown){if(existing!=null)resentState=await AmbiguousRecorded(client,editedItem,randomUpdateKeys(editedItem),20);if(resentState==null)throw;Entry converged=FindRemote(JsonMap(resentState),existing.id);if(converged!=null&&converged.rev==editedItem.rev+1){confirmed=converged;mergedSnapshot=null;confirmedFingerprint=resentState;}else throw new WebException("写入结果不明且尚未确认。"+unknownWriteSuffix,WebExceptionStatus.ConnectFailure);}
     Save();
     // Repeats are materialised from the confirmed entry, or from the entry found by id in the
     // current fingerprint; a false result becomes the repeat-help error.
     if(!await MaterializeRepeats(confirmed??FindRemote(JsonMap(confirmedFingerprint),(existing??new Entry()).id),false))throw new ArgumentException(RepeatHelpDetail);
     clearDraft();
     w.Close();LoadRange();return;
    }
    int affected=0;
    var seriesTemplate=new Entry{date=editedItem.date,title=editedItem.title,start=editedItem.start,end=editedItem.end,notes=editedItem.notes,color=editedItem.color,reminder=editedItem.reminder,series=editedItem.series,seriesIndex=editedItem.seriesIndex};
    // With "following" checked, each member from EveryRecurrenceMember of the edited entry goes
    // through SeriesMemberFollowing; otherwise a copy without id or rev enumerates the whole
    // series. affected sums what each call reports.
    if(following.IsChecked==true)
     foreach(var child in EveryRecurrenceMember(editedItem))affected+=SeriesMemberFollowing(child,editedItem);
    else foreach(var child in EveryRecurrenceMember(seriesTemplate))
     affected+=child.id==item.id?(await client.SaveEvent(MakeUpdate(editedItem,editedItem.id.ToString(CultureInfo.InvariantCulture),updateKey))).modified:await SeriesMemberAll(child);
    Save();
    if(!await MaterializeRepeats(mergedSnapshot,following.IsChecked==true))throw new ArgumentException(RepeatHelpDetail);
    clearDraft();
    w.Close();LoadRange();
   }catch(Exception e){try{Save();}catch(Exception ex){e=new ArgumentException(e.Message+"（本机草稿保存失败："+ex.Message+"）");}Text(body,e.Message,"#9A4B30");Render();}}));
  actions.Children.Add(Btn("暂存关闭",w.Close));
  actions.Children.Add(Btn("舍弃草稿",delegate{try{clearDraft();Save();w.Close();LoadRange();}catch(Exception e){try{Save();}catch(Exception ex){e=new ArgumentException(e.Message+"（本机草稿保存失败："+ex.Message+"）");}Text(body,e.Message,"#9A4B30");}}));
  if(existing!=null)actions.Children.Add(Btn("删除",async delegate{
   if(MessageBox.Show(this,"删除这条日程？此操作会同步到你的账户。","时光",MessageBoxButton.OKCancel)!=MessageBoxResult.OK)return;
   try{
    // A lone entry is deleted and the returned content applied and saved. A series is deleted
    // member by member inside RunBusy, each with its own key from NextDeleteKey, and a series
    // being edited is then cleared.
    if(String.IsNullOrEmpty(item.series)){var outcome=await client.DeleteEventWithResolver(item.id);ApplyRemote(outcome.Content);Save();}
    else await RunBusy(async()=>{
     foreach(var child in await Individually(async()=>EveryRecurrenceMember(await SeriesFamily(item.series,false))))await OperateSeriesMember(child,null,false,null,null,true,NextDeleteKey(child.id));
     if(EditingSeries)editingSeries="";Save();
    });
    w.Close();LoadRange();
   }catch(Exception e){try{Save();}catch(Exception ex){e=new ArgumentException(e.Message+"（本机缓存保存失败："+ex.Message+"）");}Text(body,e.Message,"#9A4B30");}
  }));
  w.ShowDialog();
 }
 bool Docked { get { return host != null && host.Docked; } }
 /// <summary>
 /// While docked the WPF window itself is hidden, so visibility comes from calendarHidden alone.
 /// </summary>
 bool CalendarVisible { get { return !calendarHidden && (Docked || IsVisible); } }
 void SavePreferences() {
  try { cfg.Save(); }
  catch(Exception e) { status.Text = "设置未保存 · " + e.Message; }
 }
 /// <summary>
 /// Records only normal-state, non-hidden geometry, and only outside a switch, so a maximised or
 /// mid-transition size is never saved; zero sizes are ignored.
 /// </summary>
 void RememberBounds() {
  if(!desktopReady || switching || calendarHidden || WindowState != System.Windows.WindowState.Normal) return;
  var bounds = host.ReadBounds();
  if(bounds.Width <= 0 || bounds.Height <= 0) return;
  cfg.screenX = bounds.X; cfg.screenY = bounds.Y;
  cfg.widthPx = bounds.Width; cfg.heightPx = bounds.Height;
 }
 void QueueGeometry() {
  if(!desktopReady || switching || calendarHidden) return;
  // Restarting the timer debounces a burst of moves or resizes into one save on the next tick.
  geometryTimer.Stop(); geometryTimer.Start();
 }
 /// <summary>
 /// Reads accessible bounds before switching so the calendar keeps its place. Docking detaches the
 /// frame, attaches it to the host and hides the window; if Attach throws the frame is put back and
 /// the error rethrown. Undocking disposes the host and shows the window at the same bounds.
 /// </summary>
 void SetDock(bool requested) {
  if(requested == Docked) return;
  if(WindowState != System.Windows.WindowState.Normal) WindowState = System.Windows.WindowState.Normal;
  var bounds = DesktopHost.Accessible(host.ReadBounds());
  // switching makes RememberBounds and QueueGeometry ignore the size and location events the swap
  // raises; finally resets it even on failure.
  switching = true;
  try {
   if(requested) {
    Content = null;
    try { host.Attach(frame, bounds); }
    catch { Content = frame; throw; }
    Hide();
   } else {
    host.Dispose(); Content = frame; Show(); Topmost = cfg.pinned; host.Place(bounds);
   }
   calendarHidden = false; cfg.docked = requested;
   sizeGrip.Visibility = requested ? Visibility.Visible : Visibility.Collapsed;
  } finally { switching = false; }
 }
 /// <summary>
 /// Needs the window's HWND and runs once, guarded by desktopReady. Saved bounds are placed first,
 /// docking is tried when docked and not pinned, and any failure or a host that cannot present
 /// falls back to a normal window on the current screen.
 /// </summary>
 void InitDesktop() {
  if(desktopReady) return;
  var handle = new WindowInteropHelper(this).Handle;
  host = new DesktopHost(handle);
  messageSource = HwndSource.FromHwnd(handle);
  messageSource.AddHook(DesktopMessage);
  desktopReady = true;
  if(cfg.widthPx > 0 && cfg.heightPx > 0)
   host.Place(DesktopHost.Accessible(new Rectangle(cfg.screenX, cfg.screenY, cfg.widthPx, cfg.heightPx)));
  try {
   if(cfg.docked && !cfg.pinned) {
    SetDock(true);
    if(!host.CanPresent()) ShowOnCurrentScreen(false);
   }
  } catch(Exception) {
   ShowOnCurrentScreen(false);
   // Set here and later extended by hotkey errors, so the status line shows every startup problem
   // at once.
   shellNotice = "桌面层不可用，已切换到普通窗口。";
  }
  try { SetHotkeys(cfg.windowKey, cfg.contentKey); }
  catch(Exception e) { shellNotice += (shellNotice == "" ? "" : "；") + e.Message; }
  try { ConfigureKeys(cfg.windowKey, cfg.contentKey, cfg.quickKey); }
  catch(Exception e) { shellNotice += " 速记：" + e.Message; }
  if(shellNotice != "") status.Text = shellNotice;
  // Geometry events are hooked last, so placing and docking during startup do not queue a save.
  LocationChanged += delegate{QueueGeometry();};
  SizeChanged += delegate{QueueGeometry();};
  // The tick stops the timer first, so it fires once per burst.
  geometryTimer.Tick += delegate { geometryTimer.Stop(); RememberBounds(); SavePreferences(); };
 }
 /// <summary>
 /// Bounds are recorded before desktopReady is cleared, because RememberBounds returns early once
 /// it is false; every registered hotkey id is unregistered on the window handle.
 /// </summary>
 void ReleaseDesktop() {
  geometryTimer.Stop();
  if(!desktopReady) return;
  RememberBounds(); desktopReady = false;
  foreach(var id in registrations.Values) DesktopHost.UnregisterHotKey(messageSource.Handle, id);
  registrations.Clear();
  messageSource.RemoveHook(DesktopMessage);
  host.Dispose();
 }
 /// <summary>
 /// Docked: the host is shown, with a fallback if it cannot present. A host exists but the frame is
 /// not in the window: the window is rebuilt on the current screen. Otherwise the window is shown,
 /// un-minimised and placed at accessible bounds. Hidden dialogs come back in every case.
 /// </summary>
 void Restore() {
  calendarHidden = false;
  if(Docked) {
   host.Show(true);
   if(!host.CanPresent()) ShowOnCurrentScreen(false);
  } else if(host != null && Content != frame) {
   ShowOnCurrentScreen(false);
  } else {
   Show();
   if(WindowState == System.Windows.WindowState.Minimized) WindowState = System.Windows.WindowState.Normal;
   if(host != null) host.Place(DesktopHost.Accessible(host.ReadBounds()));
   Activate();
  }
  RestoreDialogs();
 }

 void RestoreDialogs() {
  // Only dialogs still loaded are shown again, and the list is emptied so none is restored twice.
  foreach(var dialog in temporarilyHiddenDialogs.Where(d=>d.IsLoaded)) {
   DesktopHost.ShowWindow(new WindowInteropHelper(dialog).Handle, 8);
   dialog.Activate();
  }
  temporarilyHiddenDialogs.Clear();
 }
 /// <summary>
 /// Forces a normal window on the monitor under the cursor, sized to 80% of its working area with a
 /// 650×440 minimum, capped at the area and centred; a 1920×1040 area gives 1536×832 at offset
 /// 192,104. With remember false, saved bounds win when a size is known.
 /// </summary>
 void ShowOnCurrentScreen(bool remember) {
  if(host==null) return;
  switching=true;
  try {
   host.Dispose();if(Content!=frame) Content=frame;calendarHidden=false;Topmost=false;WindowState=System.Windows.WindowState.Normal;Show();
   var workArea=Forms.Screen.FromPoint(Forms.Cursor.Position).WorkingArea;
   int width=Math.Min(workArea.Width,Math.Max(650,workArea.Width*4/5)),height=Math.Min(workArea.Height,Math.Max(440,workArea.Height*4/5));
   var bounds=new Rectangle(workArea.Left+(workArea.Width-width)/2,workArea.Top+(workArea.Height-height)/2,width,height);
   if(!remember&&cfg.widthPx>0&&cfg.heightPx>0) bounds=DesktopHost.Accessible(new Rectangle(cfg.screenX,cfg.screenY,cfg.widthPx,cfg.heightPx));
   host.Place(bounds);sizeGrip.Visibility=Visibility.Collapsed;Activate();
  } finally { switching=false; }
  // With remember, the pinned, docked and start-hidden settings are cleared and the new bounds
  // saved; this runs after switching is reset, since RememberBounds skips while it is set.
  if(remember) {
   cfg.pinned=false;cfg.docked=false;cfg.startHidden=false;RememberBounds();SavePreferences();
  }
  RestoreDialogs();
 }
}}
