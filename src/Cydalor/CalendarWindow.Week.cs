/*
 * The week view's own helpers: the priority colours of the week blocks, the editor a blank slot
 * opens, the series choice and the meeting step of a drag, and the small builders Week() uses.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
namespace Cydalor {
 public partial class CalendarWindow {
  /// <summary>Block colours by priority; PriorityValues holds every priority the server lets an entry carry.</summary>
  static readonly string[] PriorityColors={"#D5E8DF","#F3D2CC","#F5E3C0","#D6E4F0"};
  static readonly string[] PriorityValues={"general","high","medium","low"};
  TabControl nav=new TabControl(); ContentControl bodyHost=new ContentControl();
  /// <summary>
  /// Asks for a new entry on date at start (seed fills the fields when given). The entry is returned
  /// unsaved; null when the editor is closed without saving.
  /// </summary>
  Task<Entry> ShowItemEditor(string date,TimeSpan start,Window owner,Entry seed,string key){
   var body=new StackPanel();var w=BuildDialog("新建日程",body,460);w.Owner=owner;Entry result=null;
   var item=seed??new Entry{date=date,start=ClockText((int)start.TotalMinutes),color=Colors[0]};
   TextBox title,from,until;EntryFields(body,w,item,out title,out from,out until);
   var info=Text("",13,"#9A4B30",false);info.TextWrapping=TextWrapping.Wrap;body.Children.Add(info);
   var save=Btn("保存",delegate{
    try{var made=new Entry{date=date,title=title.Text.Trim(),start=from.Text.Trim(),end=until.Text.Trim(),color=item.color??Colors[0],notes=""};
     ValidateTiming(made,DateTime.ParseExact(date,"yyyy-MM-dd",CultureInfo.InvariantCulture),"");result=made;w.Close();}
    catch(ArgumentException e){info.Text=e.Message;}
   });save.IsDefault=true;AccentButton(save);
   var cancel=Btn("取消",w.Close);cancel.IsCancel=true;body.Children.Add(Row(cancel,save));
   w.ContentRendered+=delegate{title.Focus();};
   w.ShowDialog();
   return Task.FromResult(result);
  }
  /// <summary>For a repeating entry: Yes moves the whole series, No only this occurrence, Cancel nothing.</summary>
  MessageBoxResult ShowSegmentChoice(Window owner,Entry item){return MessageBox.Show(owner,"「"+item.title+"」是重复日程。\n是：移动整个系列\n否：只移动这一次","移动重复日程",MessageBoxButton.YesNoCancel);}
  /// <summary>
  /// Confirms a move of an entry that has no meeting entry yet, and saves a meeting link or number
  /// typed for it. False when cancelled or when the meeting cannot be saved.
  /// </summary>
  async Task<bool> SaveMeetingLocation(Entry item,DateTime date){
   var body=new StackPanel();var w=BuildDialog("移到 "+date.ToString("M月d日"),body,400);var ok=false;
   body.Children.Add(Text(item.title+"  "+item.TimeLabel,14,"#24484A",true));
   var place=new TextBox();Label(body,"会议链接或会议号（可留空）",place);
   var save=Btn("移动",delegate{ok=true;w.Close();});save.IsDefault=true;AccentButton(save);
   var cancel=Btn("取消",w.Close);cancel.IsCancel=true;body.Children.Add(Row(cancel,save));
   w.ShowDialog();
   var text=place.Text.Trim();if(!ok||text.Length==0)return ok;
   var owner=client;var number=MeetingTarget(new Entry{meetingNumber=text})!=null;
   var response=await owner.PatchAsync("/api/v1/entries/"+item.id,SmallJson.Stringify(new{values=number?(object)new{meetingNumber=text}:new{meetingUrl=text},expectedVersion=item.version}));
   if(!Ready(owner))return false;
   if(!response.IsSuccessStatusCode){Toast(await ApiClient.CurrentError(response)??"会议信息未能保存");return false;}
   if(number)item.meetingNumber=text;else item.meetingUrl=text;item.version++;return true;
  }
  /// <summary>Whole days from date to endDate ("yyyy-MM-dd"); 0 without an end date.</summary>
  static int DaysBetween(string date,string endDate){return string.IsNullOrEmpty(endDate)?0:(DateTime.ParseExact(endDate,"yyyy-MM-dd",CultureInfo.InvariantCulture)-DateTime.ParseExact(date,"yyyy-MM-dd",CultureInfo.InvariantCulture)).Days;}
  Border Card(Thickness margin,Thickness padding){return new Border{Margin=margin,Padding=padding,Background=BrushOf("#F7F8F2"),CornerRadius=new CornerRadius(10)};}
  /// <summary>Adds a column to the week page's nine parts: the task list (0) takes two, the seven days (7) seven.</summary>
  void AddWeekColumn(Grid grid,int column){grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(column==0?2:7,GridUnitType.Star)});}
  /// <summary>Moves the shown week by days; 999999 goes back to this week.</summary>
  void WeekMove(int days){SelectDay(days==999999?DateTime.Today:day.AddDays(days));}
  /// <summary>Opens an entry in the editor, or the composer for a new one.</summary>
  void EditTask(Entry item){if(item==null)QuickAdd();else EditForm(item,null);}
  static TextBlock Text(string value,double size,string color,bool bold,Thickness margin){var text=Text(value,size,color,bold);text.Margin=margin;return text;}
 }
}
