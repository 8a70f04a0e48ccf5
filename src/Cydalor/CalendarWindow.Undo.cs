using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
namespace Cydalor {
 public partial class CalendarWindow {
  Task<bool> UndoAction(long id,string serial){throw new NotImplementedException("area F");}
  Task ApplyUndo(){throw new NotImplementedException("area F");}
  void Toast(string text,Action action=null,int ms=4000){throw new NotImplementedException("area F");}
  void FormError(string message,object second){throw new NotImplementedException("area F");}
  string FailureMessage(string text,HttpResponseMessage response,Func<bool> afterChange){throw new NotImplementedException("area F");}
  static bool IsOpen(Window w){throw new NotImplementedException("area F");}
  static void Close(Window w){throw new NotImplementedException("area F");}
  string Prompt(string title,string initial,bool alert){throw new NotImplementedException("area F");}
  WeekLength WeekDuration(Entry item){throw new NotImplementedException("area F");}
  public class WeekLength{public int total{get;set;}}
  void OpenTemplates(){throw new NotImplementedException("area F");}
 }
}
