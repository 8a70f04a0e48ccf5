/*
 * Imports and exports calendar events for the window's current account. Import reads a chosen file
 * of at most 16 MB and posts its bytes for a server preview. It shows the recognised events and
 * skipped issues, and only on confirmation posts the events back to be stored, then resyncs.
 * Export fetches the events once and either saves the reply as is, reformats it into a day-grouped
 * text list, or decodes an Excel file from it. Any failure ends in a message box, and the trailing
 * classes are property-only records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Web.Script.Serialization;
using System.Windows.Threading;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;
namespace Cydalor
{
 public partial class CalendarWindow:Window
 {
  async void Import()
  {
   if(!Ready())return;
   var dialog=new OpenFileDialog{Title="导入日历清单或时屿备份",Filter="日历文件|*.txt;*.csv;*.tsv;*.xlsx;*.db;*.sqlite;*.dcal;*.json|所有文件|*.*"};
   if(dialog.ShowDialog(this)!=true)return;
   try
   {
    if(new FileInfo(dialog.FileName).Length>16777216L)throw new Exception("单个文件上限为 16 MB");
    // Capture the client before awaiting, so a client swapped during the upload can be detected
    // afterwards.
    var owner=client;
    byte[] bytes=File.ReadAllBytes(dialog.FileName);
    string json=await owner.Call("POST","/api/import/preview",null,bytes,Path.GetFileName(dialog.FileName));
    // If the window's client changed while the preview was pending, drop the result rather than
    // show it against another account.
    if(client!=owner)return;
    var batch=Client.Json.Deserialize<Batch>(json);
    var p=new StackPanel();
    var w=Dialog("导入预览",p,590,true);
    p.Children.Add(Text("识别到 "+batch.events.Count+" 条日程  ·  "+batch.issues.Count+" 处需检查",15,"#315D61",true));
    var lines=batch.events.Select(e=>e.date+"    "+e.TimeLabel+"    "+e.title);
    var list=new TextBox{Text=string.Join("\r\n",lines),IsReadOnly=true,Height=220,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,Margin=new Thickness(0,10,0,8)};
    p.Children.Add(list);
    if(batch.issues.Count>0)Label(p,"以下内容将跳过",new TextBox{Text=string.Join("\r\n",batch.issues),IsReadOnly=true,Height=95,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
    var row=Row();
    p.Children.Add(row);
    var ok=Btn("导入已识别的日程",async()=>await RunForm(w,p,async()=>
    {
     // Uses the captured client and the previewed events, not the original file, so only
     // recognised events are sent.
     var counts=await owner.Get<Counts>("POST","/api/import",new{events=batch.events});
     w.Close();
     await Sync(true);
     MessageBox.Show(this,"新增 "+counts.added+" 条，跳过重复 "+counts.skipped+" 条。","导入完成");
    }),null);
    // With zero recognised events the confirm button stays disabled and only cancel remains.
    ok.IsEnabled=batch.events.Count>0;
    row.Children.Add(ok);
    row.Children.Add(Btn("取消",w.Close,null));
    w.ShowDialog();
   }
   catch(Exception ex){MessageBox.Show(this,ex.Message,"导入日历");}
  }
  async void Export()
  {
   if(!Ready())return;
   var dialog=new SaveFileDialog{Title="导出当前账户的全部日程",Filter="时屿完整备份|*.json|日程文本|*.txt|Excel 日程表|*.xlsx",FileName="时屿日历-"+Key(DateTime.Today),AddExtension=true};
   if(dialog.ShowDialog(this)!=true)return;
   try
   {
    string json=await client.Call("GET",dialog.FilterIndex==3?"/api/export.xlsx":"/api/export",null,null,null);
    string text=json;
    if(dialog.FilterIndex==2)
    {
     var batch=Client.Json.Deserialize<Batch>(json);
     // Days run newest first, and events within a day are ordered by start string. For example, a
     // finished 09:00 event becomes "[x] 09:00-10:00 Title", while an untimed one is just its
     // title, all under "[date]" and an 80-dash rule.
     text=string.Join("\r\n\r\n\r\n",batch.events.GroupBy(e=>e.date).OrderByDescending(g=>g.Key).Select(g=>"["+g.Key+"]\r\n"+new string('-',80)+"\r\n"+string.Join("\r\n",g.OrderBy(e=>e.start).Select(e=>(e.done?"[x] ":"")+(e.start==""?"":e.TimeLabel.Replace('–','-')+" ")+e.title))));
    }
    // The temporary file sits beside the target, so an existing file is only replaced once the new
    // content is fully written.
    string temp=dialog.FileName+"."+Guid.NewGuid().ToString("N")+".tmp";
    try
    {
     // The Excel reply is JSON whose "file" entry holds the workbook as base64.
     if(dialog.FilterIndex==3)File.WriteAllBytes(temp,Convert.FromBase64String(Client.Json.Deserialize<Dictionary<string,string>>(json)["file"]));
     else File.WriteAllText(temp,text,new UTF8Encoding(true));
     // File.Replace requires an existing destination, so a new name is moved into place instead.
     if(File.Exists(dialog.FileName))File.Replace(temp,dialog.FileName,null);
     else File.Move(temp,dialog.FileName);
    }
    finally{if(File.Exists(temp))File.Delete(temp);}
    status.Text="已导出  ·  "+Path.GetFileName(dialog.FileName);
   }
   catch(Exception ex){MessageBox.Show(this,ex.Message,"导出日历");}
  }
 }
 /// <summary>
 /// These records hold only auto-properties, with no logic or validation.
 /// </summary>
 public class TermInfo{public string start{get;set;}public int weeks{get;set;}}
 public class SecurityItem{public string id{get;set;}public string label{get;set;}public bool current{get;set;}}
 public class SecurityList{public SecurityItem[] devices{get;set;}public SecurityItem[] apps{get;set;}public string[] history{get;set;}}

 public class PlannerDraft{public Entry item{get;set;}public int weeks{get;set;}public string key{get;set;}public string revision{get;set;}public int step{get;set;}}
 public class PlannerResult{public bool saved{get;set;}public string[] conflicts{get;set;}}
}
