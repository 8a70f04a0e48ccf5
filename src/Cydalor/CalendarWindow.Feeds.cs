using System;
using System.Collections.Generic;
using System.Threading.Tasks;
namespace Cydalor {
 public partial class CalendarWindow {
  readonly Dictionary<int,Cache.CalendarYear> calendars=new Dictionary<int,Cache.CalendarYear>();
  readonly Dictionary<int,Cache.FestivalYear> festivals=new Dictionary<int,Cache.FestivalYear>();
  readonly Dictionary<int,bool> calendarStates=new Dictionary<int,bool>();
  bool showingLeaseState;
  void Repaint(){throw new NotImplementedException("area J");}
  Task UpdateCalendar(int year){throw new NotImplementedException("area J");}
  void DonationNotice(){throw new NotImplementedException("area J");}
  bool CountdownAlertDay(DateTime day){throw new NotImplementedException("area J");}
  bool EventReminderCandidate(DateTime day){throw new NotImplementedException("area J");}
  void Reminder(){throw new NotImplementedException("area J");}
  void CheckDailyPlanner(){throw new NotImplementedException("area J");}
 }
}
