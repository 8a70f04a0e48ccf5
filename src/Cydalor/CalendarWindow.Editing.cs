using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace Cydalor {
 public partial class CalendarWindow {
  bool preserveDraftAttempt; string unknownWriteSuffix="请同步后核对。"; string RepeatHelpDetail="重复日程未能全部生成，请同步后核对。";
  bool EditingSeries{get{return !string.IsNullOrEmpty(editingSeries);}} string editingSeries="";
  Dictionary<string,object> MakeCreate(Entry part,string key){throw new NotImplementedException("area D");}
  Dictionary<string,object> MakeUpdate(Entry item,string basis,string key){throw new NotImplementedException("area D");}
  Task<KeyValuePair<WriteResolution,KeyValuePair<RemoteSnapshot,string>>> ResolveUnknownWrite(WebException e,Client owner,Entry part,Entry previous,string key,string initialData,RemoteSnapshot shown){throw new NotImplementedException("area D");}
  Task<string> AmbiguousRecorded(Client owner,Entry item,List<string> keys,int attempts){throw new NotImplementedException("area D");}
  Entry FindRemote(RemoteSnapshot map,long id){throw new NotImplementedException("area D");}
  RemoteSnapshot JsonMap(string json){throw new NotImplementedException("area D");}
  Task<bool> MaterializeRepeats(Entry item,bool following){throw new NotImplementedException("area D");}
  Task<bool> MaterializeRepeats(RemoteSnapshot snapshot,bool following){throw new NotImplementedException("area D");}
  IEnumerable<Entry> EveryRecurrenceMember(Entry item){throw new NotImplementedException("area D");}
  int SeriesMemberFollowing(Entry child,Entry edited){throw new NotImplementedException("area D");}
  Task<int> SeriesMemberAll(Entry child){throw new NotImplementedException("area D");}
  Task RunBusy(Func<Task> work){throw new NotImplementedException("area D");}
  Task<IEnumerable<Entry>> Individually(Func<Task<IEnumerable<Entry>>> work){throw new NotImplementedException("area D");}
  Task<Entry> SeriesFamily(string series,bool following){throw new NotImplementedException("area D");}
  Task OperateSeriesMember(Entry child,Entry edited,bool following,string basis,string data,bool delete,string key){throw new NotImplementedException("area D");}
  string NextDeleteKey(long id){throw new NotImplementedException("area D");}
  List<string> randomUpdateKeys(Entry item){throw new NotImplementedException("area D");}
  string DraftText(Entry item){throw new NotImplementedException("area D");}
  int ReminderMinutes(ComboBox box){throw new NotImplementedException("area D");}
  static void SetCaretToEnd(TextBox box){throw new NotImplementedException("area D");}
  static StackPanel ModalPanel(){throw new NotImplementedException("area D");}
  static Window ModalWindow(Window owner,string title,string detail){throw new NotImplementedException("area D");}
  static UIElement SheetLabel(string text){throw new NotImplementedException("area D");}
  static FieldBox Field(string value,string placeholder,bool password,bool multiline=false){throw new NotImplementedException("area D");}
  public class FieldBox:TextBox{public string Password{get{return Text;}}}
  static double dp(double value){throw new NotImplementedException("area D");}
  static Brush rgb(string hex){throw new NotImplementedException("area D");}
  static FontFamily UI{get{throw new NotImplementedException("area D");}}
  UIElement DateButton(DateTime value,Action<DateTime> changed){throw new NotImplementedException("area D");}
  UIElement ColorPicker(string color,Action<string> changed){throw new NotImplementedException("area D");}
  ComboBox LeadCombo(int index){throw new NotImplementedException("area D");}
  TextBlock Help(string text){throw new NotImplementedException("area D");}
  string UndoLabel(){throw new NotImplementedException("area D");}
  void ClearPlannerDraft(){throw new NotImplementedException("area D");}
  UIElement Button(string text,object second,Action click,bool isDefault=false){throw new NotImplementedException("area D");}
  static string Normalize(string color){throw new NotImplementedException("area D");}
  static DateTime ParseKey(string key){throw new NotImplementedException("area D");}
  static List<string> colorful{get{throw new NotImplementedException("area D");}}
 }
}
