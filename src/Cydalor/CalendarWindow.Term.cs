/*
 * The term timetable's shared state and its local preview parse. School fills the fields below;
 * ImportTerm, SaveTerm, RunSave and RunImport read them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
namespace Cydalor {
 public partial class CalendarWindow {
  Window termWindow, review; StackPanel termPanel, panel; DateTime first; TextBox count, lines; ComboBox reminder; Client owner; Batch plan; List<CheckBox> picks; string key;
  public class CourseRow{public string name{get;set;}public bool error{get;set;}public string[] due{get;set;}}
  /// <summary>
  /// One row per non-empty line «课程 星期 时间 周次 [地点]» (spaces or tabs): the name is every word
  /// before the weekday (周一…周日, 星期一…星期日). Weeks read "2-16双", "1-16", "1-15单", "1,3,5-8";
  /// week 1 starts on the Monday of first's week. A line that does not read so is an error row
  /// with no dates.
  /// </summary>
  List<CourseRow> ParseCourseRows(string text,DateTime first){
   int Weekday(string word){var m=Regex.Match(word,"^(?:周|星期)([一二三四五六日天])$");return m.Success?Math.Min("一二三四五六日天".IndexOf(m.Groups[1].Value[0])+1,7):0;}
   List<int> Weeks(string word){
    var found=new List<int>();
    foreach(var part in word.Split(',','，','、')){
     var m=Regex.Match(part,@"^(\d{1,2})(?:-(\d{1,2}))?([单双]?)$");if(!m.Success)return null;
     int from=int.Parse(m.Groups[1].Value),to=m.Groups[2].Success?int.Parse(m.Groups[2].Value):from;if(from<1||to<from)return null;
     for(int n=from;n<=to;n++)if(m.Groups[3].Value==""||(n%2==1)==(m.Groups[3].Value=="单"))found.Add(n);
    }
    return found.Count==0?null:found;
   }
   var monday=first.Date.AddDays(-(((int)first.DayOfWeek+6)%7));var rows=new List<CourseRow>();
   foreach(var line in (text??"").Split('\n')){
    var words=line.Split(new[]{' ','\t','\r','\u3000'},StringSplitOptions.RemoveEmptyEntries);if(words.Length==0)continue;
    int at=Array.FindIndex(words,x=>Weekday(x)>0);List<int> weeks=null;
    var row=new CourseRow{name=string.Join(" ",words.Take(Math.Max(at,1))),due=new string[0]};rows.Add(row);
    if(at<1||words.Length<at+3||!Regex.IsMatch(words[at+1],@"^\d{1,2}:\d{2}[-–~]\d{1,2}:\d{2}$")||(weeks=Weeks(words[at+2]))==null){row.error=true;continue;}
    row.due=weeks.Select(n=>Key(monday.AddDays(7*(n-1)+Weekday(words[at])-1))).ToArray();
   }
   return rows;
  }
  void PickSemester()=>School();
 }
}
