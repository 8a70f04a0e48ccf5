/*
 * New, edit and delete entries: the request bodies the 记日程 composer and EditForm send, how an
 * interrupted write is resolved, the series helpers, and the small builders of the modal planner
 * and editor (CalendarWindow.ModalDialogs.cs).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
namespace Cydalor {
 public partial class CalendarWindow {
  bool preserveDraftAttempt; string unknownWriteSuffix="请同步后核对。"; string RepeatHelpDetail="重复日程未能全部生成，请同步后核对。";
  bool EditingSeries{get{return !string.IsNullOrEmpty(editingSeries);}} string editingSeries="";
  /// <summary>A new entry: part's request, placed seriesIndex weeks after the date every part of the composer carries.</summary>
  Dictionary<string,object> MakeCreate(Entry part,string key){var request=MakeUpdate(part,null,key);request["date"]=Key(ParseKey(part.date).AddDays(7*part.seriesIndex));return request;}
  /// <summary>
  /// A /api/planner/save request: every field of item, this entry only, under key, saved even over a
  /// time conflict (these editors ask nothing). basis is not sent: item's rev guards the update.
  /// </summary>
  Dictionary<string,object> MakeUpdate(Entry item,string basis,string key){var request=Client.Json.Deserialize<Dictionary<string,object>>(Client.Json.Serialize(item));request["scope"]="one";request["weeks"]=1;request["requestKey"]=key;request["allowConflict"]=true;return request;}
  /// <summary>
  /// Judges a write whose reply was lost. An answer of the server is rethrown; a connection never
  /// made is NotApplied; otherwise the same request is resent under the same key (the server answers
  /// a key it already holds with its first reply): Applied with the state it gives, or Ambiguous with
  /// the shown snapshot while the server stays out of reach.
  /// </summary>
  async Task<KeyValuePair<WriteResolution,KeyValuePair<RemoteSnapshot,string>>> ResolveUnknownWrite(WebException e,Client owner,Entry part,Entry previous,string key,string initialData,RemoteSnapshot shown){
   if(e.Status==WebExceptionStatus.ProtocolError)throw e;
   if(e.Status==WebExceptionStatus.ConnectFailure||e.Status==WebExceptionStatus.NameResolutionFailure)return Resolution(WriteResolution.NotApplied,shown,"");
   string state=await Resend(owner,previous==null?MakeCreate(part,key):MakeUpdate(part,initialData,key),3);
   return state==null?Resolution(WriteResolution.Ambiguous,shown,"连接中断，无法确认是否已保存。"+unknownWriteSuffix):Resolution(WriteResolution.Applied,Apply(state),"");
  }
  static KeyValuePair<WriteResolution,KeyValuePair<RemoteSnapshot,string>> Resolution(WriteResolution outcome,RemoteSnapshot state,string message){return new KeyValuePair<WriteResolution,KeyValuePair<RemoteSnapshot,string>>(outcome,new KeyValuePair<RemoteSnapshot,string>(state,message));}
  /// <summary>Sends request until an attempt reaches the server, half a second apart; its reply, or null when none did.</summary>
  static async Task<string> Resend(Client owner,Dictionary<string,object> request,int attempts){
   for(int i=0;i<attempts;i++){try{return await Task.Run(()=>owner.CommitSpecificWithResolver(request));}catch(WebException e)when(e.Status!=WebExceptionStatus.ProtocolError){await Task.Delay(500);}}
   return null;
  }
  /// <summary>The state after the update of item under keys[0], resent (the server applies a key once); null when the server stayed out of reach.</summary>
  Task<string> AmbiguousRecorded(Client owner,Entry item,List<string> keys,int attempts){return Resend(owner,MakeUpdate(item,confirmedFingerprint,keys[0]),attempts);}
  Entry FindRemote(RemoteSnapshot map,long id){return map==null||map.events==null?null:map.events.Find(x=>x.id==id);}
  RemoteSnapshot JsonMap(string json){return json==null?null:Client.Json.Deserialize<RemoteSnapshot>(json);}
  /// <summary>The server stores every week of a series as an entry of its own, so once a save is applied its repeats exist: nothing is left to make here.</summary>
  Task<bool> MaterializeRepeats(Entry item,bool following){return Task.FromResult(true);}
  Task<bool> MaterializeRepeats(RemoteSnapshot snapshot,bool following){return MaterializeRepeats((Entry)null,following);}
  /// <summary>
  /// Every member of template's series in events, each a copy of template with the member's id, rev,
  /// seriesIndex, position and done, dated as many weeks from template's date as its seriesIndex lies
  /// from template's; an entry without a series is its own only member.
  /// </summary>
  IEnumerable<Entry> EveryRecurrenceMember(Entry template){
   if(template==null)return new Entry[0];
   if(string.IsNullOrEmpty(template.series))return new[]{template};
   return events.Where(x=>x.series==template.series).OrderBy(x=>x.seriesIndex).Select(x=>{var member=Client.Json.Deserialize<Entry>(Client.Json.Serialize(template));member.id=x.id;member.rev=x.rev;member.seriesIndex=x.seriesIndex;member.position=x.position;member.done=x.done;member.date=Key(ParseKey(template.date).AddDays(7*(x.seriesIndex-template.seriesIndex)));return member;}).ToList();
  }
  /// <summary>
  /// Saves the edited entry itself, and a later member carrying the edit when it was never adjusted on
  /// its own (its stored fields and week still match the edited entry's); what the server modified.
  /// The state is applied by the caller afterwards, so events stays the one before the edit.
  /// </summary>
  int SeriesMemberFollowing(Entry child,Entry edited){
   Entry stored=events.Find(x=>x.id==child.id),original=events.Find(x=>x.id==edited.id);
   if(child.seriesIndex<edited.seriesIndex||stored==null||original==null)return 0;
   if(child.id!=edited.id&&(stored.title!=original.title||stored.start!=original.start||stored.end!=original.end||stored.notes!=original.notes||stored.color!=original.color||stored.reminder!=original.reminder||stored.date!=Key(ParseKey(original.date).AddDays(7*(stored.seriesIndex-original.seriesIndex)))))return 0;
   var member=child.id==edited.id?edited:child;
   return Client.Json.Deserialize<SaveOutcome>(client.CommitSpecificWithResolver(MakeUpdate(member,confirmedFingerprint,randomUpdateKeys(member)[0]))).modified;
  }
  async Task<int> SeriesMemberAll(Entry child){return (await client.SaveEvent(MakeUpdate(child,null,randomUpdateKeys(child)[0]))).modified;}
  async Task RunBusy(Func<Task> work){Mouse.OverrideCursor=Cursors.Wait;try{await work();}finally{Mouse.OverrideCursor=null;}}
  /// <summary>The members as a fixed list, so each is handled on its own while the state behind them changes.</summary>
  async Task<IEnumerable<Entry>> Individually(Func<Task<IEnumerable<Entry>>> work){return (await work()).ToList();}
  /// <summary>The first member of the series in events (null when none is left).</summary>
  Task<Entry> SeriesFamily(string series,bool following){return Task.FromResult(events.Where(x=>x.series==series).OrderBy(x=>x.seriesIndex).FirstOrDefault());}
  /// <summary>Deletes child (moved to the trash) or saves it, from it on when following, under key.</summary>
  async Task OperateSeriesMember(Entry child,Entry edited,bool following,string basis,string data,bool delete,string key){
   if(delete){await client.Call("DELETE","/api/events/"+child.id,new{rev=child.rev,requestKey=key});return;}
   var request=MakeUpdate(edited??child,basis,key);if(following)request["scope"]="following";
   Apply(await Task.Run(()=>client.CommitSpecificWithResolver(request)));
  }
  string NextDeleteKey(long id){return "x:"+id+":"+Guid.NewGuid().ToString("N");}
  /// <summary>The update keys of one edit, made once per edited content: a retry of the same edit sends the same key, so the server applies it once.</summary>
  List<string> randomUpdateKeys(Entry item){string edit=Client.Json.Serialize(item);List<string> keys;if(!updateKeys.TryGetValue(edit,out keys))updateKeys[edit]=keys=new List<string>{Guid.NewGuid().ToString("N")};return keys;}
  readonly Dictionary<string,List<string>> updateKeys=new Dictionary<string,List<string>>();
  /// <summary>The rev the draft of item was taken from.</summary>
  string DraftText(Entry item){return item.rev.ToString(CultureInfo.InvariantCulture);}
  /// <summary>The minutes of the lead chosen in a ReminderField.</summary>
  int ReminderMinutes(ComboBox box){return leads[Math.Max(0,box.SelectedIndex)];}
  static void SetCaretToEnd(TextBox box){box.CaretIndex=box.Text.Length;}
  // The modal planner and editor (CalendarWindow.ModalDialogs.cs) and the sign-in form: each makes
  // its panel first and then its window, which shows the panel made last.
  static StackPanel modalPanel;
  static StackPanel ModalPanel(){return modalPanel=new StackPanel();}
  static Window ModalWindow(Window owner,string title,string detail){var w=((CalendarWindow)owner).BuildDialog(title,modalPanel,440);if(!string.IsNullOrEmpty(detail))modalPanel.Children.Add(Help(detail));return w;}
  static UIElement SheetLabel(string text){var label=Text(text,12,"#506F70",true);label.Margin=new Thickness(0,9,0,4);return label;}
  static FieldBox Field(string value,string placeholder,bool password,bool multiline=false){return new FieldBox(value,placeholder,password,multiline);}
  /// <summary>A text field, or a password field that hides what is typed; Text and Password read either.</summary>
  public class FieldBox:Border{
   readonly TextBox box;readonly PasswordBox secret;
   public FieldBox(string value,string placeholder,bool password,bool multiline){
    if(password)Child=secret=new PasswordBox{Password=value??"",ToolTip=placeholder};
    else Child=box=new TextBox{Text=value??"",ToolTip=placeholder,AcceptsReturn=multiline,TextWrapping=multiline?TextWrapping.Wrap:TextWrapping.NoWrap,MinHeight=multiline?64:0};
   }
   public string Text{get{return secret!=null?secret.Password:box.Text;}set{if(secret!=null)secret.Password=value;else box.Text=value;}}
   public string Password{get{return Text;}}
   public void Clear(){Text="";}
   public new bool Focus(){return secret!=null?secret.Focus():box.Focus();}
  }
  /// <summary>WPF sizes are device-independent already.</summary>
  static double dp(double value){return value;}
  static Brush rgb(string hex){return BrushOf(hex);}
  static FontFamily UI{get{return WeekFace;}}
  UIElement DateButton(DateTime value,Action<DateTime> changed){return DateField(value,changed);}
  UIElement ColorPicker(string color,Action<string> changed){return ColorField(color,changed);}
  /// <summary>ReminderField's choices with the lead at index (clamped) selected.</summary>
  ComboBox LeadCombo(int index){var holder=new StackPanel();var combo=ReminderField(holder,leads[Math.Max(0,Math.Min(leads.Length-1,index))]);holder.Children.Clear();return combo;}
  static TextBlock Help(string text){var help=Text(text,12,"#526F70",false);help.TextWrapping=TextWrapping.Wrap;help.Margin=new Thickness(0,8,0,0);return help;}
  string UndoLabel(){return "按 Ctrl+Z 可撤销上一次修改。";}
  /// <summary>Deletes the new-entry draft (slot 0).</summary>
  void ClearPlannerDraft(){var path=DraftPath(0);if(File.Exists(path))File.Delete(path);}
  UIElement Button(string text,object second,Action click,bool isDefault=false){var button=Btn(text,click);button.IsDefault=isDefault;if(isDefault)AccentButton(button);return button;}
  /// <summary>color when it is one of Colors, else the first.</summary>
  static string Normalize(string color){return Colors.Contains(color)?color:Colors[0];}
  static DateTime ParseKey(string key){return DateTime.ParseExact(key,"yyyy-MM-dd",CultureInfo.InvariantCulture);}
  static List<string> colorful{get{return Colors.ToList();}}
 }
}
