/*
 * Quick capture's request body, the today board's completion toggle, and the small builders the
 * work-hours dialog calls, each handing on to the existing helpers.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace Cydalor {
 public partial class CalendarWindow {
  /// <summary>The capture endpoint that parses (and, with confirmReview, saves) quick capture text.</summary>
  const string CapturePath="/api/v1/capture";
  /// <summary>One parse request: the text read against day (the day capture was opened for). A JSON object whose last member is a number, so the confirming save can append members before its closing brace.</summary>
  string CaptureJson(string text,string key,int sequence,int minutes,bool extend,DateTime day){return SmallJson.Stringify(new{text,key,sequence,minutes,extend,today=Key(DateTime.Today),@base=Key(day),offset=(int)DateTimeOffset.Now.Offset.TotalMinutes});}
  readonly Completion completion=new Completion();
  /// <summary>Marks one entry done or not, guarded by the version it was loaded with (as the week view's toggle sends it).</summary>
  public class Completion{public Task<HttpResponseMessage> SetCompletion(CompletionRequest request,bool done){return request.owner.PatchAsync("/api/v1/entries/"+request.item.id,SmallJson.Stringify(new{values=new{done},expectedVersion=request.item.version}));}}
  /// <summary>After a saved change: drops cached replies so the next reads are fresh, as the week view's toggle does.</summary>
  void Prepare(){HttpCache.Reset();}
  /// <summary>For FailureMessage: a refused toggle changed nothing on the board (the box was put back before the request), as the move shortcut's failure also reports.</summary>
  bool AfterChange(){return false;}
  /// <summary>A field caption alone, through the Label helper.</summary>
  UIElement Label(string text){var p=new StackPanel();Label(p,text,null);return p;}
  TextBox Input(string text){return new TextBox{Text=text};}
  static Brush Brush(string hex){return BrushOf(hex);}
  /// <summary>A dialog button: the cancel one answers Esc, the other is accented.</summary>
  UIElement Action(string text,bool isCancel,Action click){var b=Btn(text,click);b.IsCancel=isCancel;if(!isCancel)AccentButton(b);return b;}
 }
}
