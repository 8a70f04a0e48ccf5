using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
namespace Cydalor {
 public partial class CalendarWindow {
  static readonly string[] Priority={"#5F7F7A","#C0392B","#D68910","#2E86C1"};
  static readonly string[] PriorityValues={"general","high","medium","low"};
  TabControl nav; ContentControl bodyHost;
  Task<Entry> ShowItemEditor(string date,TimeSpan start,Window owner,Entry seed,string key){throw new NotImplementedException("area E");}
  MessageBoxResult ShowSegmentChoice(Window owner,Entry item){throw new NotImplementedException("area E");}
  Task<bool> SaveMeetingLocation(Entry item,DateTime date){throw new NotImplementedException("area E");}
  static int DaysBetween(string date,string endDate){throw new NotImplementedException("area E");}
  Border Card(Thickness margin,Thickness padding){throw new NotImplementedException("area E");}
  void NineCustom(Grid grid,int column){throw new NotImplementedException("area E");}
  void WeekMove(int days){throw new NotImplementedException("area E");}
  void EditTask(Entry item){throw new NotImplementedException("area E");}
  static TextBlock Text(string value,double size,string color,bool bold,Thickness margin){throw new NotImplementedException("area E");}
 }
}
