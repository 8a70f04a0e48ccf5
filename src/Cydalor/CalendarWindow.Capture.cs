using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace Cydalor {
 public partial class CalendarWindow {
  string CaptureJson(string text,string key,int sequence,int minutes,bool extend){throw new NotImplementedException("area G");}
  readonly Completion all=new Completion();
  public class Completion{public Task<HttpResponseMessage> SetCompletion(CompletionRequest request,bool done){throw new NotImplementedException("area G");}}
  void Prepare(){throw new NotImplementedException("area G");}
  bool AfterChange(){throw new NotImplementedException("area G");}
  UIElement Label(string text){throw new NotImplementedException("area G");}
  TextBox Input(string text){throw new NotImplementedException("area G");}
  static Brush Brush(string hex){throw new NotImplementedException("area G");}
  UIElement Action(string text,bool isCancel,Action click){throw new NotImplementedException("area G");}
 }
}
