/*
 * Holds part of the calendar window: the entry search dialog, the yearly almanac refresh and the
 * account dialog. The search dialog keeps its filter state in a helper object. Every filter change
 * resets the page size and reruns the search, which reads the owner's entries. Almanac fetches are
 * tracked per year, so concurrent requests share one running task and a fresh result blocks
 * refetching for six hours. Account actions run through RunForm, which disables the dialog body
 * until the action finishes.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Windows; using System.Windows.Controls; using System.Windows.Input; using System.Threading.Tasks;
namespace Cydalor{
public partial class CalendarWindow:Window{
 private sealed class DueScope{
  public DateTime now;
  /// <summary>
  /// The due check is inclusive and the stale check is strict, so a value exactly equal to now
  /// counts as due but not as stale.
  /// </summary>
  public bool IsDue(KeyValuePair<long,DateTime> p){
  return p.Value<=now;
  }
  public bool IsStale(KeyValuePair<string,DateTime> p){
  return p.Value<now;
  }
 }
 private sealed class LaterScope{
  public DueScope scope;
  public KeyValuePair<long,DateTime> later;
  /// <summary>
  /// True only for the entry whose id equals the key of later and which is not done.
  /// </summary>
  public bool IsPending(Entry e){
  return e.id==later.Key&&!e.done;
  }
 }
 private sealed class SearchDialog{
  public Window w;
  public DateTime chosen;
  public TextBox input;
  public ComboBox period;
  public WrapPanel dates;
  public DateTime from;
  public DateTime until;
  public ListBox list;
  public List<Entry> matches;
  /// <summary>
  /// Number of matches shown. Any filter change resets it to 50, and ShowMore raises it by 50.
  /// </summary>
  public int limit;
  public Action search;
  public Button more;
  public TextBlock status;
  public Action open;
  public CalendarWindow owner;
  public void Pick(DateTime d){
  chosen=d;
  }
  public void GoToChosen(){
  w.Close();
  owner.fullDay=true;
  owner.SelectDay(chosen);
  }
  public void ShowMore(){
   limit+=50;
   search();
  }
  public void Search(){
   matches.Clear();
   list.Items.Clear();
   more.Visibility=Visibility.Collapsed;
   var q=input.Text.Trim();
   var r=period.SelectedIndex;
   // Period indexes: 0 is any time and needs a keyword, 1 is from today on, 2 is up to yesterday,
   // 3 is the custom range. An empty keyword matches every entry, because IndexOf with an empty
   // string returns 0, so a range alone lists all entries in it.
   if(r==0&&q.Length==0){status.Text="输入关键词，或选择时间范围";return;}
   if(r==3&&from>until){status.Text="开始日期应早于或等于结束日期";return;}
   var start=r==3?from:r==1?DateTime.Today:DateTime.MinValue;
   var end=r==3?until:r==2?DateTime.Today.AddDays(-1):DateTime.MaxValue;
   // Closest to today sorts first and ties go to the earlier date. With today the 10th, an entry
   // on the 9th precedes one on the 11th. One entry beyond the limit is taken only to tell whether
   // more exist.
   var found=owner.events.Where(e=>(!owner.cfg.hideCompleted||!e.done)&&((e.title??"").IndexOf(q,StringComparison.CurrentCultureIgnoreCase)>=0||(e.notes??"").IndexOf(q,StringComparison.CurrentCultureIgnoreCase)>=0)).Select(e=>new{item=e,date=DateTime.ParseExact(e.date,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture)}).Where(v=>v.date>=start&&v.date<=end).OrderBy(v=>Math.Abs((v.date-DateTime.Today).Days)).ThenBy(v=>v.date).ThenBy(v=>v.item.start).Select(v=>v.item).Take(limit+1).ToList();
   matches.AddRange(found.Take(limit));
   foreach(var e in matches)list.Items.Add(e.date+"  "+e.TimeLabel+"  "+e.title);
   status.Text=matches.Count==0?"未找到匹配日程":"已显示 "+matches.Count+" 条";
   if(found.Count>limit)more.Visibility=Visibility.Visible;
   if(matches.Count>0)list.SelectedIndex=0;
  }
  public void SetFrom(DateTime d){
   from=d;limit=50;search();
  }
  public void SetUntil(DateTime d){
   until=d;limit=50;search();
  }
  public void PeriodChanged(object s,SelectionChangedEventArgs e){
   dates.Visibility=period.SelectedIndex==3?Visibility.Visible:Visibility.Collapsed;
   limit=50;search();
  }
  public void OpenSelected(){
   if(list.SelectedIndex<0)return;var e=matches[list.SelectedIndex];
   // Jumps to the entry's day in full-day view, then opens the entry for editing.
   w.Close();owner.fullDay=true;owner.SelectDay(DateTime.ParseExact(e.date,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture));owner.Edit(e);
  }
  public void InputChanged(object s,TextChangedEventArgs e){
   limit=50;search();
  }
  public void ListDoubleClick(object s,MouseButtonEventArgs e){
   open();
  }
  public void ListKeyDown(object s,KeyEventArgs e){
   if(e.Key==System.Windows.Input.Key.Return){e.Handled=true;open();}
  }
  public void DialogLoaded(object s,RoutedEventArgs e){
   input.Focus();
  }
 }
 private async void UpdateAlmanac(int year,bool force){
  await FetchYear(year,force);
  // In January the previous year is also fetched, and in December the next one. For example, a day
  // in 2024-12 fetches 2025. That second fetch is never forced.
  if(day.Year==year&&(day.Month==1||day.Month==12))await FetchYear(year+(day.Month==12?1:-1));
 }
 private async Task RunForm(Window w,StackPanel body,Func<Task> task){
  // IsEnabled doubles as a busy flag, so a second click during a run returns at once. Errors are
  // shown to the user, and finally re-enables the body.
  if(!body.IsEnabled)return;
  body.IsEnabled=false;
  try{
   try{await task();}
   catch(Exception ex){MessageBox.Show(w,ex.Message,"时屿日历");}
  }finally{
   body.IsEnabled=true;
  }
 }
 private sealed class AccountDialog{
  public StackPanel p;
  public Window w;
  public CalendarWindow owner;
  public void OpenSecurity(){
  w.Close();
  owner.SecurityCenter();
  }
  public void SwitchToSignIn(){
  w.Close();
  owner.SignIn(false);
  }
  public async void RevokeClicked(){
  await owner.RunForm(w,p,Revoke);
  }
  public async void LogoutClicked(){
  await owner.RunForm(w,p,Logout);
  }
  public async Task Revoke(){
   if(MessageBox.Show(w,"撤销后，所有已连接的外部应用都需要重新授权。","外部应用授权",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;
   await new Client(owner.cfg.server,owner.cfg.Token()).Call("POST","/api/mcp/revoke",new EmptyBody(),null,null);
   MessageBox.Show(w,"已撤销外部应用授权。","我的账户");
  }
  public async Task Logout(){
   if(MessageBox.Show(w,"退出这台电脑上的日历账户？","我的账户",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;
   try{
    await new Client(owner.cfg.server,owner.cfg.Token()).Call("POST","/api/logout",new EmptyBody(),null,null);
   }catch(Exception ex){
    if(MessageBox.Show(w,"服务未确认注销。仍要清除此设备上的登录信息吗？\n"+ex.Message,"退出账户",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;
   }
   // Clears the local agenda, sync and revision markers, token, client, quota and undo state, then
   // runs Demo, closes the dialog and re-renders.
   owner.ClearLocalAgenda();
   owner.lastGoodSync=DateTime.MinValue;
   owner.cfg.SetToken("");
   owner.cfg.Save();
   owner.client=null;
   owner.lastRevision=-1L;
   owner.usedBytes=owner.quotaBytes=0L;
   owner.undoKey=null;
   owner.undoShortcut.Visibility=Visibility.Collapsed;
   owner.Demo();
   w.Close();
   owner.Render();
  }
 }
 private sealed partial class CredentialsDialog{
  public StackPanel p;
  public Window w;
  public TextBox name;
  public PasswordBox password;
  public TextBox invite;
  public CalendarWindow owner;
  public bool register;
  public void SwitchMode(){
  w.Close();
  // Passes the negation of register to SignIn.
  owner.SignIn(!register);
  }
 }
}
}
