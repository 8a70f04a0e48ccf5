/*
 * Runs the calendar's quick actions (copy, move and postpone) and undoes the last one, and checks
 * for, downloads and installs updates. ShortcutDialog creates one request key per dialog and hands
 * it to ApplyShortcut, which saves the change; ApplyUndo then records the server's newest
 * undoable change and its client in undoKey and undoOwner, which Undo posts back. The shortcutBusy
 * flag lets only one undo run at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Cydalor {
 public partial class CalendarWindow : Window {
  async void ShortcutDialog(Entry item,string action){if(cfg.masked||client==null||preview||ActivateExistingDialog())return;var panel=new StackPanel();var title=action=="copy"?"复制到日期":action=="move"?"移到明天":"延后 15 分钟";
  // The key is created once per dialog, so pressing OK again after a failure resends the same key.
  bool series=action!="copy"&&!string.IsNullOrEmpty(item.series);DateTime dest=DateTime.Today.AddDays(1); string key=Guid.NewGuid().ToString("N");
  // A move or postpone of a single entry skips the dialog and always uses tomorrow as the date.
  if(action!="copy"&&!series){await ApplyShortcut(this,item,action,dest,false,key);return;}
  var w=BuildDialog(title,panel,420,true,true);panel.Children.Add(Text(item.title,18,"#24484A",true));panel.Children.Add(Text(item.date+"　"+item.TimeLabel,14,"#526F70",false));
  // The copy date picker writes into the captured dest, which is what the OK handler later sends.
  if(action=="copy")Label(panel,"复制到",DateField(dest,v=>dest=v));if(action=="move")panel.Children.Add(Text("目标日期　"+Key(dest),15,"#315D61",false));
  var scope=new ComboBox{ItemsSource=new[]{"仅这一次","本次及以后（跳过单独调整过的日程）"},SelectedIndex=0};if(series)Label(panel,"应用范围",scope);
  var buttons=Row();panel.Children.Add(buttons);var cancel=Btn("取消",()=>w.Close(),null);cancel.IsCancel=true;buttons.Children.Add(cancel);
  // The dialog closes only when ApplyShortcut reports success. Scope index 1 means "following",
  // and it only counts for series entries.
  var save=Btn("确定",async()=>await RunForm(w,panel,async()=>{if(await ApplyShortcut(w,item,action,dest,series&&scope.SelectedIndex==1,key))w.Close();}),null);save.IsDefault=true;AccentButton(save);buttons.Children.Add(save);w.ShowDialog();}
  /// <summary>
  /// new Version throws on a malformed version string, and that exception ends up in the catch
  /// below as status text.
  /// </summary>
  async void SetupNotifier(Button button,TextBlock info,bool interactive){if(!button.IsEnabled)return;button.IsEnabled=false;try{var meta=await new Client("https://app.example","").Get<ReleaseInfo>("GET","/api/release",null);bool available=new Version(meta.version)>new Version(VersionString);info.Text="本机 "+VersionString+"　/　最新 "+meta.version+(available?"\n• "+string.Join("\n• ",meta.changes):"　已是最新版");button.Content=available?"下载并升级到 "+meta.version:"重新检查更新";
  if(!interactive||!available||System.Windows.MessageBox.Show("保存当前窗口位置并启动 Windows 安装向导？","升级至 "+meta.version,System.Windows.MessageBoxButton.OKCancel)!=System.Windows.MessageBoxResult.OK)return;button.Content="正在下载安装包…";
  var updates=Path.Combine(cfg.Storage,"updates");Directory.CreateDirectory(updates);var file=Path.Combine(updates,"Cydalor-"+new Version(meta.version)+".msi");
  // With redirects off, a 3xx reply is not a success status, so GetByteArrayAsync throws instead
  // of following it.
  var handler=new HttpClientHandler{AllowAutoRedirect=false};
  // The hash is checked in memory, so a mismatching download is never written to disk.
  using(var http=new HttpClient(handler))
  {var data=await http.GetByteArrayAsync("https://app.example/download/latest.msi");using(var hash=SHA256.Create()){if(!string.Equals(BitConverter.ToString(hash.ComputeHash(data)).Replace("-",""),meta.msi,StringComparison.OrdinalIgnoreCase))throw new IOException("安装包校验未通过，请重新检查更新。");}
  File.WriteAllBytes(file,data);}
  // The window bounds and preferences are saved before shutdown because the app exits right after
  // the installer starts.
  RememberBounds();SavePreferences();
  var startInfo=new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"msiexec.exe"),"/i \""+file+"\" CYDALOR_OPEN=1 /norestart");startInfo.UseShellExecute=true;Process.Start(startInfo);quitting=true;System.Windows.Application.Current.Shutdown();
  }catch(Exception ex){info.Text="本机 "+VersionString+"　·　"+ex.Message;button.Content="重试检查更新";}finally{button.IsEnabled=true;}}
  async void Undo(object sender,RoutedEventArgs e){
   // undoKey is cleared only after the call succeeds, so a failed undo leaves the button available
   // to try again.
   if(shortcutBusy||!CurrentAccount(undoOwner)||cfg.masked||undoKey==null)return;shortcutBusy=true;try{await undoOwner.Call("POST","/api/planner/undo",new{requestKey=undoKey},null,null);undoKey=null;undoShortcut.Visibility=System.Windows.Visibility.Collapsed;await Sync(false);}
   catch(Exception ex){System.Windows.MessageBox.Show(this,ex.Message,"撤销");}finally{shortcutBusy=false;}}
 }
}
