/*
 * Undo as the server keeps it (the newest undoable change at /api/v1/undo), the window's toast,
 * and the small dialog helpers the shortcut, template and capture dialogs share.
 */
using System;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
namespace Cydalor {
 public partial class CalendarWindow {
  Border toast; DispatcherTimer toastTimer;
  /// <summary>Undoes the change the server recorded under id and serial, then reloads; false when the server refuses.</summary>
  async Task<bool> UndoAction(long id,string serial){
   var owner=client;
   var response=await owner.PostAsync("/api/v1/undo/"+id,SmallJson.Stringify(new{serial}));
   if(!CurrentAccount(owner)||!response.IsSuccessStatusCode)return false;
   HttpCache.Reset();await Pull();await ApplyUndo();return true;
  }
  /// <summary>
  /// Reads the newest undoable change from the server: the 撤销 button and Ctrl+Z (undoKey) are
  /// offered while there is one and withdrawn when there is none.
  /// </summary>
  async Task ApplyUndo(){
   var owner=client;
   var response=await owner.GetAsync("/api/v1/undo");
   var action=response.IsSuccessStatusCode?await JsonValue<UndoAction>(response):null;
   if(!CurrentAccount(owner))return;
   undoOwner=owner;undoKey=action?.serial;
   undoShortcut.Content="撤销"+(action?.label??"");undoShortcut.Visibility=action==null?Visibility.Collapsed:Visibility.Visible;
  }
  /// <summary>Shows text at the foot of the window for ms milliseconds, with a 撤销 link that runs action when one is given.</summary>
  void Toast(string text,Action action=null,int ms=4000){
   var shell=(Grid)frame.Child;if(toast!=null){shell.Children.Remove(toast);toastTimer.Stop();}
   var shown=toast=Box(Row(Text(text,13,"#F4FAF6",false)),"#E0203C37",8,10);var clock=toastTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(ms)};
   if(action!=null){var link=SoftAction("撤销",delegate{shell.Children.Remove(shown);clock.Stop();action();});link.Margin=new Thickness(12,0,0,0);((StackPanel)shown.Child).Children.Add(link);}
   shown.HorizontalAlignment=HorizontalAlignment.Center;shown.VerticalAlignment=VerticalAlignment.Bottom;shown.Margin=new Thickness(0,0,0,46);Panel.SetZIndex(shown,50);
   shell.Children.Add(shown);
   clock.Tick+=delegate{shell.Children.Remove(shown);clock.Stop();};clock.Start();
  }
  /// <summary>Shows message over the dialog that is open, or as a toast when none is.</summary>
  void FormError(string message,object second){
   var open=OwnedWindows.Cast<Window>().LastOrDefault(x=>x.IsVisible);
   if(open!=null)MessageBox.Show(open,message,open.Title);else Toast(message);
  }
  /// <summary>text, with what the reply says about the failure: no reply, or an expired sign-in; afterChange tells whether the view was reloaded.</summary>
  string FailureMessage(string text,HttpResponseMessage response,Func<bool> afterChange){
   return text+(response==null?"（网络连接失败）":response.StatusCode==System.Net.HttpStatusCode.Unauthorized?"（登录已过期，请重新登录）":"")+(afterChange()?"，已重新载入":"");
  }
  /// <summary>True while w is shown and not closed.</summary>
  static bool IsOpen(Window w){return w!=null&&PresentationSource.FromVisual(w)!=null;}
  static void Close(Window w){if(IsOpen(w))w.Close();}
  /// <summary>Asks for one line of text, starting from initial; null when cancelled or left blank.</summary>
  string Prompt(string title,string initial,bool alert){
   var body=new StackPanel();var w=BuildDialog(title,body,380);string result=null;
   var box=new TextBox{Text=initial??"",FontSize=15};body.Children.Add(box);
   var ok=Btn("确定",delegate{result=box.Text.Trim();w.Close();});ok.IsDefault=true;AccentButton(ok);
   var cancel=Btn("取消",w.Close);cancel.IsCancel=true;var buttons=Row(cancel,ok);buttons.Margin=new Thickness(0,12,0,0);body.Children.Add(buttons);
   w.ContentRendered+=delegate{box.Focus();box.SelectAll();};
   if(alert)SystemSounds.Exclamation.Play();
   w.ShowDialog();
   return string.IsNullOrEmpty(result)?null:result;
  }
  /// <summary>The entry's length in minutes, across days when it has an end date; 0 without a start or end.</summary>
  WeekLength WeekDuration(Entry item){return new WeekLength{total=item.IsAllDay||string.IsNullOrEmpty(item.end)?0:DaysBetween(item.date,item.endDate)*1440+Minutes(item.end)-Minutes(item.start)};}
  public class WeekLength{public int total{get;set;}}
  void OpenTemplates(){Templates(day);}
 }
}
