using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
namespace Cydalor {
 public partial class CalendarWindow {
  Window w, review; StackPanel p, panel; DateTime first; TextBox count, lines; ComboBox reminder; Client owner; Batch plan; List<CheckBox> picks; string key;
  public class CourseRow{public string name{get;set;}public bool error{get;set;}public string[] due{get;set;}}
  List<CourseRow> ParseCourseRows(string text,DateTime first){throw new NotImplementedException("area H");}
  void PickSemester(){throw new NotImplementedException("area H");}
 }
}
