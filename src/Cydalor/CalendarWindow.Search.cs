/*
 * The members the search dialog (FindSchedule), the trash action and the import use: jumping to a
 * day or an entry, result rows, and the import counts.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
namespace Cydalor {
 public partial class CalendarWindow {
  static DateTime Day(DateTime value)=>value.Date;
  /// <summary>Shows the date in the day view, as the search dialog's jump does.</summary>
  void Open(DateTime date){fullDay=true;SelectDay(date);}
  /// <summary>Shows the entry's day and opens it for editing (filter is unused; the search dialog's call names it).</summary>
  void Open(long id,bool filter){var e=events.FirstOrDefault(x=>x.id==id);if(e==null)return;Open(DateTime.ParseExact(e.date,"yyyy-MM-dd",CultureInfo.InvariantCulture));Edit(e);}
  static TextBlock Text(string value)=>Text(value,14,"#244847");
  void OpenTrash()=>RecentlyDeleted();
 }
 public class Counts{public int added{get;set;}public int skipped{get;set;}}
}
