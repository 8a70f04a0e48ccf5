using System;
using System.Windows.Controls;
namespace Cydalor {
 public partial class CalendarWindow {
  static DateTime Day(DateTime value){throw new NotImplementedException("area I");}
  void Open(DateTime date){throw new NotImplementedException("area I");}
  void Open(long id,bool filter){throw new NotImplementedException("area I");}
  static TextBlock Text(string value){throw new NotImplementedException("area I");}
  void OpenTrash(){throw new NotImplementedException("area I");}
 }
 public class Counts{public int added{get;set;}public int skipped{get;set;}}
}
