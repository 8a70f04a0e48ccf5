/*
 * The window's almanac state and the checks run once the window is first shown. calendars and
 * festivals are Almanac's own dictionaries, so the day marks read what FetchYear and ReadYear load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
namespace Cydalor {
 public partial class CalendarWindow {
  readonly Dictionary<int,Cache.CalendarYear> calendars=Almanac.Calendars;
  readonly Dictionary<int,Cache.FestivalYear> festivals=Almanac.Festivals;
  readonly Dictionary<int,bool> calendarStates=new Dictionary<int,bool>();
  bool showingLeaseState;
  /// <summary>Redraws the view so new terms and holidays show.</summary>
  void Repaint(){Render();}
  /// <summary>"更新历法" and a settings save: fetch the year's calendar and holidays again.</summary>
  Task UpdateCalendar(int year){UpdateCalendarFeeds(year,true);return Task.CompletedTask;}
  /// <summary>The code holds no donation text or address: nothing is shown.</summary>
  void DonationNotice(){}
  /// <summary>A day HolidayNotice announces: a holiday or make-up day whose run begins that day.</summary>
  bool CountdownAlertDay(DateTime day){var name=Almanac.Holiday(day);return name!=""&&name!=Almanac.Holiday(day.AddDays(-1));}
  /// <summary>The day holds an open timed entry with a reminder.</summary>
  bool EventReminderCandidate(DateTime day){return events.Any(e=>e.date==Key(day)&&!e.done&&e.reminder>0&&!string.IsNullOrEmpty(e.start));}
  /// <summary>Runs today's holiday notice and reminder checks now instead of at the next tick.</summary>
  void Reminder(){HolidayNotice();DueReminders();}
  /// <summary>The daily planner: 今日与明日 for the signed-in account.</summary>
  void CheckDailyPlanner(){owner=client;ShowTodayWindow();}
 }
}
