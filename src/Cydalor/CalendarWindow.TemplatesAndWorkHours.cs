/*
 * Runs the planner dialogs that talk to the web service: saving an event as a template, listing
 * templates so one can be applied to a day or removed, saving several events with a clash
 * confirmation, and editing class days, periods and week gap. The handlers that run later capture
 * the current client as owner, so their follow-up requests go to the account that began them.
 * Failures are shown to the user instead of propagating.
 */
namespace Cydalor
{
 using System;
 using System.Linq;
 using System.Threading.Tasks;
 using System.Windows;
 using System.Windows.Controls;
 public partial class CalendarWindow : Window
 {
  async Task<bool> SaveBatch(Client owner,Window parent,Entry[] items,string key,TermInfo term)
  {
   // Week counts are raised to at least 1 before sending, so 0 or -2 becomes 1.
   foreach(var item in items) item.weeks=Math.Max(1,item.weeks);
   var res=await owner.Get<PlannerResult>("POST","/api/planner/batch",new{term=term,events=items,requestKey=key});
   if(res.saved) return true;
   // Conflicts are listed one per line; answering No returns false without a second request.
   if(MessageBox.Show(parent,string.Join("\n",res.conflicts??new string[0])+"\n仍然保存选中日程吗？","时间冲突",MessageBoxButton.YesNo)!=MessageBoxResult.Yes) return false;
   // The retry resends the same events and requestKey, adding allowConflict, and the answer's
   // saved flag decides the result.
   res=await owner.Get<PlannerResult>("POST","/api/planner/batch",new{term=term,events=items,requestKey=key,allowConflict=true});
   return res.saved;
  }
  async void PasteTemplates(DateTime date)
  {
   if(!Ready()||cfg.masked) return;
   var owner=client;
   try
   {
    var batch=await owner.Get<Batch>("POST","/api/planner/templates",new{});
    // If the account changed while the template list loaded, no dialog is shown.
    if(!CurrentAccount(owner)) return;
    var panel=new StackPanel();
    var dialog=BuildDialog("日程模板",panel,430,true,true);
    if(batch.events.Count==0) panel.Children.Add(Text("右键已有日程，选择「存为模板」。",14,"#315D61",false));
    foreach(var e in batch.events)
    {
     var line=Row();
     panel.Children.Add(line);
     line.Children.Add(SoftAction(e.TimeLabel+"  "+e.title,delegate{
      dialog.Close();
      // The dialog closes first, then the template gets the chosen day's key and opens in the edit
      // form.
      e.date=Key(date);
      EditForm(null,e);
     },null));
     line.Children.Add(SoftAction("删除",async delegate{
      await RunForm(dialog,panel,async delegate{
       await owner.Call("POST","/api/planner/templates",new{action="remove",name=e.title},null,null);
       // The row is removed only after the remove call succeeds; a failure leaves it in place.
       panel.Children.Remove(line);
      });
     },null));
    }
    dialog.ShowDialog();
   }
   catch(Exception ex){MessageBox.Show(ex.Message,"日程模板");}
  }
  async Task EditWorkHours()
  {
   if(!Ready()||cfg.masked) return;
   var owner=client;
   var body=new StackPanel();var d=BuildDialog("上课时间设置",body,380,true,false);var cur=await client.Get<SlotHours>("GET","/api/planner/work-hours",null);
   var hdr=new Grid();for(int i=0;i<3;i++)hdr.ColumnDefinitions.Add(new ColumnDefinition{Width=new System.Windows.GridLength(1,System.Windows.GridUnitType.Star)});body.Children.Add(hdr);for(int i=0;i<4;i++)hdr.RowDefinitions.Add(new RowDefinition{Height=System.Windows.GridLength.Auto});
   foreach(string d2 in new[]{"一","二","三"}){var head=Text(d2,13,"#765F49",true);Grid.SetColumn(head,hdr.Children.Count);hdr.Children.Add(head);}
   // Checkbox i stands for day number i+1 and starts checked when that digit appears in the saved
   // days.
   var checks="一二三".Select((c,i)=>new CheckBox{Content=c.ToString(),IsChecked=cur.days.Contains((i+1).ToString()),Margin=new Thickness(2,6,2,6)}).ToArray();for(int i=0;i<checks.Length;i++){Grid.SetColumn(checks[i],i);Grid.SetRow(checks[i],1);hdr.Children.Add(checks[i]);}
   var hours=Input(cur.hours);hours.ToolTip="节次用英文逗号分隔";body.Children.Add(Label("上课节次"));body.Children.Add(hours);body.Children.Add(Label("两次课间隔周数"));
   // A saved gap below 1 is shown as 1.
   var gap=new ComboBox();foreach(int i in new[]{1,2,3})gap.Items.Add(i);gap.SelectedItem=Math.Max(1,cur.buffer);body.Children.Add(gap);
   var info=new TextBlock{FontSize=13,Foreground=Brush("#A23A4A"),TextWrapping=TextWrapping.Wrap};body.Children.Add(info);
   async void Save()
   {
    body.IsEnabled=false;
    try
    {
     // Checked boxes concatenate their day numbers, so checking the first and third gives "13".
     string days=string.Concat(checks.Select((c,i)=>c.IsChecked==true?(i+1).ToString():""));
     await owner.Get<SlotHours>("POST","/api/planner/work-hours",new{days=days,hours=hours.Text,buffer=(int)gap.SelectedItem});
     // DialogResult is set only while the dialog is still visible.
     if(d.IsVisible)d.DialogResult=true;
    }catch(Exception ex){info.Text=ex.Message;}
    finally{body.IsEnabled=true;}
   }
   body.Children.Add(Row(Action("保存",false,Save),Action("取消",true,delegate{if(d.IsVisible)d.DialogResult=false;})));
   d.ShowDialog();
  }
 }
}
